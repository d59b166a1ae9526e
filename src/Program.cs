/*
 * Starts the Windows Forms application on an STA thread and runs MainForm until it closes.
 */
using System;
using System.Windows.Forms;

namespace OBSAFEN
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
