/*
 * Checks that the demo window fills the Drives card with the three demo drives, titled by label
 * and letter, in order.
 */
using System.Linq;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.Space.Tests
{
    public class WindowTests
    {
        [Fact]
        public void DemoWindowListsTheThreeDemoDrives()
        {
            using (MainWindow w = Helpers.Open("--demo"))
            {
                var drives = Helpers.Card<ItemsCard>(w, "Drives").Items.Select(i => i.Title).ToList();
                Assert.Equal(new[] { "Local Disk (C:)", "Data (D:)", "USB drive (E:)" }, drives);
            }
        }
    }
}
