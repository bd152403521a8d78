/*
 * Exercises the agent's parts outside the tray against an Installation: the background service
 * writing the owner, the device-info fetcher's lookup and cache, and the logger's daily file and
 * pruning. Reflection reaches the service's private timer and the logger's private cleanup, so
 * renaming either breaks these tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;
using static TrayApp.Tests.Installation;

namespace TrayApp.Tests
{
    public class SyncTests
    {
        [Fact]
        public void BackgroundStartWritesTheOwnerFromTheServer()
        {
            using (var installation = new Installation())
            {
                installation.WriteTenant(Machine(Environment.MachineName, "this-pc.local", "erin"));
                var service = new BackgroundService();
                // Start runs the sync on the service's own timer, so the test can only poll Owner
                // until it changes.
                service.Start();
                // The finally disposes the service's private timer so it stops syncing before the
                // installation is torn down.
                try
                {
                    Ui.Run(() => Ui.Until(() => Owner == "erin"));
                    Assert.Equal("erin", Owner);
                }
                finally
                {
                    ((IDisposable)typeof(BackgroundService).GetField("timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service)).Dispose();
                }
            }
        }

        [Fact]
        public void FetcherFindsTheTenantThroughTheDeviceAndFallsBackToTheCache()
        {
            using (var installation = new Installation())
            {
                Ui.Run(async () =>
                {
                    // With no tenant id for the fetcher to read, the device file names the tenant.
                    string device = Guid.NewGuid().ToString();
                    string deviceFile = Path.Combine(installation.Data, "device", device + ".json");
                    Directory.CreateDirectory(Path.GetDirectoryName(deviceFile));
                    // The device file carries only tenantUUID, which is all the fetcher needs from
                    // it.
                    File.WriteAllText(deviceFile, $"{{ \"tenantUUID\": \"{installation.Tenant}\" }}");
                    SetRegistry("tenant_uuid", null);
                    var viaDevice = await DeviceInfoFetcher.FetchDeviceInfo(device);
                    Assert.Equal(new[] { Environment.MachineName, "OTHER-PC" }, viaDevice.machines.Select(m => m.machineName));

                    // A tenant id with path segments is cached under its last one, in the cache folder.
                    File.WriteAllText(deviceFile, $"{{ \"tenantUUID\": \"x/../{installation.Tenant}\" }}");
                    // Deleting the cache first means the only cache for this tenant afterwards is
                    // the one this fetch writes.
                    File.Delete(@"C:\ProgramData\Melviren\Cache\" + installation.Tenant + ".json");
                    await DeviceInfoFetcher.FetchDeviceInfo(device);

                    // That fetch was cached; with the server down the cache serves.
                    installation.StopServer();
                    SetRegistry("tenant_uuid", installation.Tenant);
                    // With the server stopped, this result can only come from that cache, which
                    // still holds alice from the seeded tenant.
                    var cached = await DeviceInfoFetcher.FetchDeviceInfo(installation.Tenant);
                    Assert.Equal(new[] { "alice" }, cached.machines[0].assignedUsers);
                });
            }
        }

        [Fact]
        public void LogWritesTodaysFileAndPrunesFilesOlderThan30Days()
        {
            string message = "Test message " + Guid.NewGuid();
            Logger.Log(message);
            string today = Logger.GetLatestLogFilePath();
            Assert.EndsWith($"BrokerAgent_{DateTime.Now:yyyy-MM-dd}.log", today);
            Assert.Contains(message, File.ReadAllText(today));

            string old = Path.Combine(Path.GetDirectoryName(today), "BrokerAgent_test-old.log");
            string recent = Path.Combine(Path.GetDirectoryName(today), "BrokerAgent_test-recent.log");
            // 31 days is past the 30-day limit and 29 within it, so the two files bracket the
            // cutoff.
            foreach (var (file, age) in new[] { (old, 31), (recent, 29) })
            {
                File.WriteAllText(file, "");
                // Mono reports the oldest of a file's times as its creation time.
                File.SetCreationTime(file, DateTime.Now.AddDays(-age));
                File.SetLastWriteTime(file, DateTime.Now.AddDays(-age));
            }
            // CleanOldLogs is private and static, hence the reflection call with a null target.
            typeof(Logger).GetMethod("CleanOldLogs", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
            Assert.True(File.Exists(today));
            // The recent file survives cleanup, so the test removes it itself.
            File.Delete(recent);
        }
    }
}
