using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace TrayApp.Tests
{
    public class TrayTests
    {
        private static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        private static ToolStripItem MenuItem(TrayApplicationContext tray, string text)
        {
            return Field<NotifyIcon>(tray, "trayIcon").ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == text);
        }

        [Fact]
        public void ExitHidesTheIconAndEndsTheThread()
        {
            Ui.Run(async () =>
            {
                var tray = new TrayApplicationContext();
                var icon = Field<NotifyIcon>(tray, "trayIcon");
                bool exited = false;
                tray.ThreadExit += (s, e) => exited = true;

                var items = icon.ContextMenuStrip.Items;
                Assert.Equal("Exit", items[items.Count - 1].Text);
                MenuItem(tray, "Exit").PerformClick();

                Assert.False(icon.Visible);
                Assert.True(exited);
                await System.Threading.Tasks.Task.CompletedTask;
            });
        }
    }
}
