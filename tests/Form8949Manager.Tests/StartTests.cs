using System.Linq;
using System.Windows.Forms;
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
