/*
 * Runs the tray application context against an Installation and reads its state back through the
 * notify icon. Icon and Item reach the private trayIcon field and pick menu entries by text
 * prefix. StartTray and Refresh wait for the icon's placeholder text to change, which is how the
 * tests know a sync has finished. Status strips the host prefix so each test compares only the
 * sync status text.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static TrayApp.Tests.Installation;

namespace TrayApp.Tests
{
    public class TrayTests
    {
        internal static NotifyIcon Icon(TrayApplicationContext tray)
        {
            return (NotifyIcon)typeof(TrayApplicationContext).GetField("trayIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tray);
        }

        internal static ToolStripItem Item(TrayApplicationContext tray, string text)
        {
            // Prefix matching is needed because entries carry values, for example "Assigned User:
            // alice"; Single fails if two entries share a prefix.
            return Icon(tray).ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text.StartsWith(text));
        }

        /// <summary>Starts the tray as Program.Main does and waits for its first sync.</summary>
        internal static async Task<TrayApplicationContext> StartTray()
        {
            var tray = new TrayApplicationContext();
            // The icon reads "Loading..." until the first sync ends, whether it succeeds or fails.
            await Ui.Until(() => Icon(tray).Text != "Loading...");
            return tray;
        }

        internal static async Task Refresh(TrayApplicationContext tray)
        {
            Item(tray, "Refresh").PerformClick();
            // Same wait as StartTray, on the text the icon shows during a refresh.
            await Ui.Until(() => Icon(tray).Text != "Refreshing...");
        }

        private static string Status(TrayApplicationContext tray)
        {
            string prefix = $"Host: {Environment.MachineName}; Status: ";
            // Every status shares the host prefix; for "Host: PC1; Status: User: alice" this
            // returns "User: alice".
            Assert.StartsWith(prefix, Icon(tray).Text);
            return Icon(tray).Text.Substring(prefix.Length);
        }

        [Fact]
        public void TrayStartShowsAndWritesTheAssignedUser()
        {
            using (var installation = new Installation())
            {
                // Started at logon, the working directory is not the application folder.
                string folder = Environment.CurrentDirectory;
                // The tray must still start and sync with the working directory set to a folder
                // other than the application's.
                Environment.CurrentDirectory = installation.Data;
                try
                {
                    Ui.Run(async () =>
                    {
                        using (var tray = await StartTray())
                        {
                            Assert.Equal("User: alice", Status(tray));
                            Assert.Equal("Assigned User: alice", Item(tray, "Assigned User").Text);
                            Assert.Equal($"Hostname: {Environment.MachineName}", Item(tray, "Hostname").Text);
                            Assert.Equal("alice", Owner);
                        }
                    });
                }
                finally
                {
                    // Restored in finally because the working directory is process-wide and would
                    // otherwise leak into other tests.
                    Environment.CurrentDirectory = folder;
                }
            }
        }

        [Fact]
        public void RefreshPicksUpTheServersNewUser()
        {
            using (var installation = new Installation())
            {
                Ui.Run(async () =>
                {
                    using (var tray = await StartTray())
                    {
                        // Only the file changes here; the tray shows dave only after Refresh
                        // fetches again.
                        installation.WriteTenant(Machine(Environment.MachineName, "this-pc.local", "dave"));
                        await Refresh(tray);
                        Assert.Equal("User: dave", Status(tray));
                        Assert.Equal("Assigned User: dave", Item(tray, "Assigned User").Text);
                        Assert.Equal("dave", Owner);
                    }
                });
            }
        }

        [Fact]
        public void SyncStatusTellsWhyNoUserIsAssigned()
        {
            using (var installation = new Installation())
            {
                Ui.Run(async () =>
                {
                    // Removed before the tray starts, so the very first sync already runs without
                    // a tenant id.
                    SetRegistry("tenant_uuid", null);
                    using (var tray = await StartTray())
                    {
                        Assert.Equal("No tenant UUID found.", Status(tray));

                        SetRegistry("tenant_uuid", installation.Tenant);
                        installation.WriteTenant(Machine("OTHER-PC", "other-pc.local", "bob"));
                        await Refresh(tray);
                        Assert.Equal("Hostname not recognized.", Status(tray));

                        installation.WriteTenant(Machine(Environment.MachineName, "this-pc.local"));
                        await Refresh(tray);
                        Assert.Equal("No user assigned to this machine.", Status(tray));

                        File.WriteAllText(installation.TenantFile, "{ \"tenantName\": \"Test tenant\" }");
                        await Refresh(tray);
                        // A tenant lacking machines ends as the generic sync error, not one of the
                        // specific reasons above.
                        Assert.Equal("Error during sync.", Status(tray));
                        // The fetcher hands such a tenant back without machines; the tray's own check fails.
                        Assert.Null((await DeviceInfoFetcher.FetchDeviceInfo(installation.Tenant)).machines);

                        // A tenant that was never fetched has no cache to fall back on.
                        installation.StopServer();
                        // A new random id with the server stopped leaves the fetcher nothing to
                        // return, and the assigned-user item falls back to Not Assigned.
                        SetRegistry("tenant_uuid", Guid.NewGuid().ToString());
                        await Refresh(tray);
                        Assert.Equal("Unable to retrieve tenant info.", Status(tray));
                        Assert.Equal("Assigned User: Not Assigned", Item(tray, "Assigned User").Text);
                    }
                });
            }
        }

        [Fact]
        public void ViewLatestLogFileOpensTodaysLogInNotepad()
        {
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
            string recent = Path.GetTempFileName();
            string path = Environment.GetEnvironmentVariable("PATH");
            // The stubs folder goes first on PATH so its notepad is launched; the test expects
            // that stub to write the opened path into the NOTEPAD_RECENT file.
            Environment.SetEnvironmentVariable("PATH", stubs + ":" + path);
            Environment.SetEnvironmentVariable("NOTEPAD_RECENT", recent);
            try
            {
                Ui.Run(async () =>
                {
                    using (var tray = await StartTray())
                    {
                        Item(tray, "View Latest Log File").PerformClick();
                        await Ui.Until(() => File.ReadAllText(recent).Length > 0);
                        Assert.Equal(Logger.GetLatestLogFilePath(), File.ReadAllText(recent).Trim());
                        // No message means opening the log raised no error.
                        Assert.Empty(Ui.Messages);
                    }
                });
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Environment.SetEnvironmentVariable("NOTEPAD_RECENT", null);
                File.Delete(recent);
            }
        }

        [Fact]
        public void ExitHidesTheIconAndEndsTheThread()
        {
            Ui.Run(async () =>
            {
                // No using block here, because Exit itself tears the tray down.
                var tray = await StartTray();
                var icon = Icon(tray);
                bool exited = false;
                tray.ThreadExit += (s, e) => exited = true;

                var items = icon.ContextMenuStrip.Items;
                Assert.Equal("Exit", items[items.Count - 1].Text);
                Item(tray, "Exit").PerformClick();

                // Both checks run straight after the click, so hiding the icon and raising
                // ThreadExit must both happen within it.
                Assert.False(icon.Visible);
                Assert.True(exited);
            });
        }
    }
}
