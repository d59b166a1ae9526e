/*
 * Starts the real main window twice. The first run checks that the navigation buttons exist. The
 * second runs under a message loop to check that a recovery snapshot in the local application data
 * folder is offered, survives several autosave ticks while the prompt stays open, and is loaded
 * once Yes is clicked.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Serialization;
using Xunit;

namespace OBSAFEN.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainWindowIsCreatedWithItsNavigation()
        {
            // Not shown: Shown would ask the modal recovery question when a snapshot exists.
            using (var form = new MainForm())
            {
                var labels = Descendants(form).OfType<Button>().Select(b => b.Text.Trim()).ToList();
                Assert.Contains("Dashboard", labels);
                Assert.Contains("Transactions", labels);
                Assert.Contains("Form 8949 Summary", labels);
                Assert.Contains("Generate PDF", labels);
            }
        }

        [Fact]
        public void RecoverySnapshotOutlivesAnUnansweredPromptAndIsRestored()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANRERIA", "Form8949Manager", "Recovery.xml");
            // Any snapshot already on this machine is kept here and put back in finally.
            string kept = File.Exists(path) ? File.ReadAllText(path) : null;
            var snapshot = new ProjectFile { TaxpayerName = "Pat Example" };
            snapshot.Transactions.Add(TestFiles.Trade("2025-01-02", "2025-03-04", 10m, 5m));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var f = File.Create(path)) new XmlSerializer(typeof(ProjectFile)).Serialize(f, snapshot);
            try
            {
                // This WinForms timer ticks on the UI thread and keeps ticking while the modal
                // prompt runs its own message loop.
                using (var form = new MainForm())
                using (var answer = new Timer { Interval = 300 })
                {
                    // The snapshot timer ticks every 50 ms instead of every minute, and the prompt is
                    // answered on the second look, after several ticks.
                    ((Timer)typeof(MainForm).GetField("saveTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Interval = 50;
                    int rows = -1, looks = 0, waits = 0;
                    // The first sight of another form only counts a look; the next sight clicks
                    // Yes. Until a prompt is seen, up to ten ticks (about three seconds) are
                    // allowed. After that, or once the prompt has gone, the grid's row count is
                    // read and the window is closed, which ends Application.Run.
                    answer.Tick += delegate
                    {
                        var prompt = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
                        if (prompt != null) { if (looks++ > 0) Descendants(prompt).OfType<Button>().First(b => b.Text == "Yes").PerformClick(); return; }
                        if (looks == 0 && ++waits < 10) return;
                        answer.Stop(); rows = Descendants(form).OfType<DataGridView>().First().RowCount; form.Close();
                    };
                    answer.Start();
                    Application.Run(form);
                    // One row means the snapshot's single trade was restored.
                    Assert.Equal(1, rows);
                }
            }
            finally
            {
                // Puts back the earlier snapshot, or removes the one this test wrote.
                if (kept != null) File.WriteAllText(path, kept); else File.Delete(path);
            }
        }

        /// <summary>
        /// Yields every control below c, depth first, each before its own children.
        /// </summary>
        static System.Collections.Generic.IEnumerable<Control> Descendants(Control c)
        {
            foreach (Control child in c.Controls)
            {
                yield return child;
                foreach (var d in Descendants(child)) yield return d;
            }
        }
    }
}
