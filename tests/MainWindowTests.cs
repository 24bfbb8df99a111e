using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace NR2003SeasonBuilder.Tests
{
    public class MainWindowTests
    {
        [Fact]
        public void MainWindowOpensWithItsThreeTabs()
        {
            UiTest.Run(form =>
            {
                TabControl tabs = form.Controls.OfType<TabControl>().Single();
                Assert.Equal(new[] { "Season Generator", "Track Manager", "Season Library" }, tabs.TabPages.Cast<TabPage>().Select(page => page.Text).ToArray());
                Assert.Single(form.Controls.OfType<StatusStrip>());
            });
        }
    }
}
