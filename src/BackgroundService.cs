/*
 * Runs a once-a-minute job that looks up this machine's tenant and fetches the tenant's machine
 * list. It then writes the first assigned user of the entry whose name matches the local hostname
 * as the 'owner' string value under the LocalSystem hive, HKEY_USERS\S-1-5-18. Start triggers one
 * run at once and then one per timer tick. Each run reads the tenant UUID from HKLM, hands it to
 * DeviceInfoFetcher, matches the hostname and calls SetOwnerInRegistry. Every stage logs and
 * swallows its own errors, so a failed run leaves only log lines.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Timer = System.Timers.Timer;


namespace TrayApp
{
    public class BackgroundService
    {
        private Timer timer;

        public void Start()
        {
            // The first run starts on the thread pool without being awaited, so Start returns at
            // once; discarding the task loses nothing because DoWork logs its own exceptions.
            _ = Task.Run(() => DoWork()); // Immediate execution at launch

            // Set timer for subsequent executions every minute
            timer = new Timer(60000); // 60 seconds
            // With the default AutoReset, Elapsed fires on a thread-pool thread every 60 s, and
            // nothing here waits for the previous run to finish first.
            timer.Elapsed += async (sender, e) => await DoWork();
            timer.Start();
        }

        private async Task DoWork()
        {
            try
            {
                Logger.Log("BackgroundService: Starting work.");
                await FetchAndSetOwnerAsync();

                Logger.Log("BackgroundService: Work completed.");
            }
            catch (Exception ex)
            {
                Logger.Log("BackgroundService: Error during work: " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        private async Task FetchAndSetOwnerAsync()
        {
            try
            {
                // Fetch tenant UUID
                var tenantUuid = GetTenantUuidFromRegistry();
                Logger.Log("Tenant UUID fetched: " + tenantUuid);

                // A missing or empty UUID ends the run before any network call.
                if (string.IsNullOrEmpty(tenantUuid))
                {
                    Logger.Log("No tenant UUID found.");
                    return;
                }

                // Fetch device info
                var deviceInfo = await DeviceInfoFetcher.FetchDeviceInfo(tenantUuid);
                if (deviceInfo == null)
                {
                    Logger.Log("Device info not found or API fetch failed.");
                    return;
                }

                Logger.Log("Machines in tenant info: " + string.Join(", ", deviceInfo.machines.Select(m => m.machineName)));

                // Match with the current machine's hostname
                var machine = deviceInfo.machines.FirstOrDefault(m => m.machineName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase));
                if (machine != null)
                {
                    Logger.Log("Matching machine found: " + machine.machineName);

                    // Set the owner in the registry based on assigned users
                    string assignedUser = machine.assignedUsers.FirstOrDefault();
                    if (!string.IsNullOrEmpty(assignedUser))
                    {
                        SetOwnerInRegistry(assignedUser);
                        Logger.Log("Assigned user found: " + assignedUser);
                    }
                    else
                    {
                        Logger.Log("No assigned user found for this machine.");
                    }
                }
                else
                {
                    Logger.Log("Hostname '" + Environment.MachineName + "' not found in the tenant's machine list.");
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Error during FetchAndSetOwnerAsync: " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Reads through the process's default registry view, not the explicit 64-bit view
        /// DeviceInfoFetcher uses. Returns null when the key or value is missing, when the value
        /// isn't a string, or when reading throws.
        /// </summary>
        private string GetTenantUuidFromRegistry()
        {
            string tenantUuid = null;
            try
            {
                using (var hklm = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Melviren"))
                {
                    if (hklm != null)
                    {
                        tenantUuid = hklm.GetValue("tenant_uuid") as string;
                        Logger.Log("Tenant UUID read from registry.");
                    }
                    else
                    {
                        Logger.Log("Melviren registry key not found in HKEY_LOCAL_MACHINE.");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Error reading registry: " + ex.Message + "\n" + ex.StackTrace);
            }
            return tenantUuid;
        }

        private void SetOwnerInRegistry(string owner)
        {
            try
            {
                // Target path with system privileges
                var targetPath = @"S-1-5-18\Software\GSettings\com\nicesoftware\dcv\session-management\automatic-console-session";
                Logger.Log("Attempting to write to registry path: " + targetPath);

                // Opening this hive for writing needs elevated rights, and a denial throws into
                // the catch below; null means the SID key itself is absent.
                using (var hkusSystem = Registry.Users.OpenSubKey(@"S-1-5-18", writable: true))
                {
                    if (hkusSystem == null)
                    {
                        Logger.Log("Failed to open HKEY_USERS\\S-1-5-18. Ensure the application is running with administrative privileges.");
                        return;
                    }

                    // CreateSubKey opens the key if it exists and otherwise creates it along with
                    // any missing parents.
                    using (var targetKey = hkusSystem.CreateSubKey(@"Software\GSettings\com\nicesoftware\dcv\session-management\automatic-console-session"))
                    {
                        if (targetKey != null)
                        {
                            Logger.Log("Writing owner to registry: " + owner);
                            // Stored as REG_SZ, replacing any earlier owner on each run.
                            targetKey.SetValue("owner", owner, RegistryValueKind.String);
                            Logger.Log("Registry value 'owner' set successfully.");
                        }
                        else
                        {
                            Logger.Log("Failed to create or open registry path: " + targetPath);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Error writing to registry: " + ex.Message + "\n" + ex.StackTrace);
            }
        }
    }
}
