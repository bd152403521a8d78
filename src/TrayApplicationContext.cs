/*
 * Runs a system tray icon whose menu shows this computer's hostname and the user assigned to it.
 * At startup and on Refresh, InitializeAsync reads a tenant id from HKEY_LOCAL_MACHINE, fetches
 * that tenant's device list, finds the entry matching the machine name and writes its first
 * assigned user to a registry value under HKEY_USERS. The outcome string becomes part of the
 * tooltip. The hostname and assignedUser fields carry the fetch results into the tooltip and the
 * menu labels. Other menu items open the newest log in Notepad, open a website, show an assignment
 * dialog, or hide the icon and end the message loop.
 */
using System;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Microsoft.Win32;

namespace TrayApp
{
    /// <summary>
    /// As an ApplicationContext, it keeps the Windows Forms message loop running with no main form
    /// until ExitThread is called.
    /// </summary>
    public class TrayApplicationContext : ApplicationContext
    {
        private NotifyIcon trayIcon;
        private string hostname;
        /// <summary>
        /// Holds the first assigned user from the last sync, or null when the sync found none or
        /// failed; the menu label shows null as "Not Assigned".
        /// </summary>
        private string assignedUser;
        /// <summary>
        /// The two info items are kept as fields so InitializeAsync can rewrite their text after
        /// each sync.
        /// </summary>
        private ToolStripMenuItem assignedUserMenuItem;
        private ToolStripMenuItem hostnameMenuItem;

        /// <summary>
        /// The icon file is loaded from the application folder, whatever the working directory.
        /// </summary>
        public TrayApplicationContext()
        {
            // If favicon.ico is missing or unreadable, the Icon constructor throws and the context
            // is never created.
            trayIcon = new NotifyIcon()
            {
                Icon = new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "favicon.ico")),
                Visible = true,
                Text = "Loading..."
            };

            // The order matters: the menu needs trayIcon to exist, and InitializeAsync writes into
            // the menu items this creates.
            BuildContextMenu();

            // Perform startup tasks asynchronously
            InitializeAsync();
        }

        private void BuildContextMenu()
        {
            ContextMenuStrip contextMenu = new ContextMenuStrip();

            // Add "Melviren Agent" at the top
            contextMenu.Items.Add(new ToolStripMenuItem("Melviren Agent") { Enabled = false });
            contextMenu.Items.Add(new ToolStripSeparator());

            // Add non-clickable info items for "Hostname" and "Assigned User"
            hostnameMenuItem = new ToolStripMenuItem("Hostname: Loading...") { Enabled = false };
            contextMenu.Items.Add(hostnameMenuItem);
            assignedUserMenuItem = new ToolStripMenuItem("Assigned User: Loading...") { Enabled = false };
            contextMenu.Items.Add(assignedUserMenuItem);
            contextMenu.Items.Add(new ToolStripSeparator());

            // Add other options
            contextMenu.Items.Add("View Latest Log File", null, OnViewLogFileClick);
            contextMenu.Items.Add("Refresh", null, OnRefreshClick);
            contextMenu.Items.Add("Visit Melviren", null, OnVisitMelvirenClick);
            contextMenu.Items.Add(new ToolStripSeparator());

            contextMenu.Items.Add("Modify Assignment", null, OnModifyAssignmentClick);
            contextMenu.Items.Add("Exit", null, OnExitClick);

            trayIcon.ContextMenuStrip = contextMenu;
        }

        private async void OnModifyAssignmentClick(object sender, EventArgs e)
        {
            // Retrieve the tenant UUID
            string tenantUuid = GetTenantUuidFromRegistry();
            // The tenant id is looked up in the same way as at startup; without one, no dialog is
            // shown.
            if (string.IsNullOrEmpty(tenantUuid))
            {
                MessageBox.Show("Tenant UUID not found."); // Handle null case
                return;
            }
            ModifyAssignmentForm modifyAssignmentForm = new ModifyAssignmentForm(tenantUuid);
            // Loading is awaited before ShowDialog, so the modal dialog only opens once the data
            // is in; the UI thread stays responsive while it waits.
            await modifyAssignmentForm.LoadJsonAsync();
            modifyAssignmentForm.ShowDialog(); // Show the dialog
            modifyAssignmentForm.Dispose(); // ShowDialog does not dispose the form on close
        }

        private async Task InitializeAsync()
        {
            try
            {
                // Fetch hostname
                hostname = Environment.MachineName;
                Logger.Log("Hostname detected: " + hostname);

                // Set owner and get assigned user
                string syncStatus = await FetchAndSetOwnerAsync();

                // Update tooltip and menu with the new status
                string tooltipText = $"Host: {hostname}; Status: {syncStatus}";
                // Long tooltips are cut to 63 characters; for example, a 15-character hostname
                // with the status "No user assigned to this machine." gives 6 + 15 + 10 + 33 = 64
                // characters, so the final period is dropped.
                if (tooltipText.Length > 63)
                {
                    tooltipText = tooltipText.Substring(0, 63);
                }
                trayIcon.Text = tooltipText;

                // Update the context menu items with non-null checks
                if (hostnameMenuItem != null)
                {
                    hostnameMenuItem.Text = $"Hostname: {hostname}";
                }
                if (assignedUserMenuItem != null)
                {
                    assignedUserMenuItem.Text = $"Assigned User: {assignedUser ?? "Not Assigned"}";
                }
            }
            catch (Exception ex)
            {
                // Handle any unforeseen exceptions
                Logger.Log("Error in InitializeAsync: " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Returns a short status for the tooltip. Every branch that finds no user, including the
        /// catch, resets assignedUser to null, so a user from an earlier refresh is not shown after
        /// a failed one.
        /// </summary>
        private async Task<string> FetchAndSetOwnerAsync()
        {
            try
            {
                // Retrieve the tenant UUID from the registry
                string tenantUuid = GetTenantUuidFromRegistry();
                Logger.Log("Tenant UUID fetched: " + tenantUuid);

                if (string.IsNullOrEmpty(tenantUuid))
                {
                    Logger.Log("No tenant UUID found.");
                    assignedUser = null;
                    return "No tenant UUID found.";
                }

                // Fetch device info using the tenant UUID
                var deviceDetails = await DeviceInfoFetcher.FetchDeviceInfo(tenantUuid);
                if (deviceDetails == null)
                {
                    Logger.Log("Device info not found or API fetch failed.");
                    assignedUser = null;
                    return "Unable to retrieve tenant info.";
                }

                // Log names of machines fetched
                string machineNames = string.Join(", ", deviceDetails.machines.Select(m => m.machineName));
                Logger.Log("Machines in tenant info: " + machineNames);

                // Find the machine that matches the current hostname
                var matchingMachine = deviceDetails.machines.FirstOrDefault(
                    m => m.machineName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                );

                if (matchingMachine != null)
                {
                    Logger.Log("Matching machine found: " + matchingMachine.machineName);
                    // Update the assigned user variable
                    var foundAssignedUser = matchingMachine.assignedUsers.FirstOrDefault();
                    if (!string.IsNullOrEmpty(foundAssignedUser))
                    {
                        assignedUser = foundAssignedUser;
                        // The registry is written only on this path; every other outcome leaves
                        // any existing owner value as it was.
                        SetOwnerInRegistry(foundAssignedUser);
                        Logger.Log("Assigned user found: " + foundAssignedUser);
                        return $"User: {foundAssignedUser}";
                    }
                    else
                    {
                        Logger.Log("No assigned user found for this machine.");
                        assignedUser = null;
                        return "No user assigned to this machine.";
                    }
                }
                else
                {
                    Logger.Log("Hostname '" + Environment.MachineName + "' not found in the tenant's machine list.");
                    assignedUser = null;
                    return "Hostname not recognized.";
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Error during sync: " + ex.Message + "\n" + ex.StackTrace);
                assignedUser = null;
                return "Error during sync.";
            }
        }

        /// <summary>
        /// Returns null when the key or value is absent, when the value is not a string (the as
        /// cast yields null, for example for a DWORD), or when reading throws. Callers treat null
        /// and empty in the same way.
        /// </summary>
        private string GetTenantUuidFromRegistry()
        {
            string tenantUuid = null; // Default to null
            try
            {
                // Open the Melviren registry key in HKEY_LOCAL_MACHINE
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Melviren"))
                {
                    if (key != null)
                    {
                        // Read the tenant_uuid value
                        tenantUuid = key.GetValue("tenant_uuid") as string;
                        Logger.Log("Tenant UUID read from registry.");
                        Logger.Log("Checking registry for tenant_uuid. Found value: " + tenantUuid);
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
                // Define the exact registry path
                string registryPath = @"S-1-5-18\Software\GSettings\com\nicesoftware\dcv\session-management\automatic-console-session";
                Logger.Log("Attempting to write to registry path: " + registryPath);

                // Create the necessary keys if they do not exist
                using (RegistryKey sid = Registry.Users.OpenSubKey("S-1-5-18", true))
                {
                    if (sid == null)
                    {
                        Logger.Log("Failed to open HKEY_USERS\\S-1-5-18. Ensure the application is running with administrative privileges.");
                        return;
                    }

                    // CreateSubKey creates each missing level of the path, or opens the key if it
                    // already exists.
                    using (RegistryKey key = sid.CreateSubKey(@"Software\GSettings\com\nicesoftware\dcv\session-management\automatic-console-session"))
                    {
                        if (key != null)
                        {
                            // Log the owner value before setting it
                            Logger.Log("Writing owner to registry: " + owner);

                            // Set the owner value
                            key.SetValue("owner", owner, RegistryValueKind.String);
                            Logger.Log("Registry value 'owner' set successfully.");
                        }
                        else
                        {
                            Logger.Log("Failed to create or open registry path: " + registryPath);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Error writing to registry: " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Refresh reuses the startup sync. The "Refreshing..." text stays until InitializeAsync
        /// sets the new status, and it remains if InitializeAsync hits an exception before that
        /// point.
        /// </summary>
        private async void OnRefreshClick(object sender, EventArgs e)
        {
            try
            {
                // Set the status to "Refreshing..." to indicate activity
                trayIcon.Text = "Refreshing...";

                // Re-run the synchronization logic
                await InitializeAsync();
            }
            catch (Exception ex)
            {
                Logger.Log("Error during refresh: " + ex.Message + "\n" + ex.StackTrace);
                MessageBox.Show("An error occurred during refresh.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnViewLogFileClick(object sender, EventArgs e)
        {
            try
            {
                string latestLogFilePath = Logger.GetLatestLogFilePath();
                // File.Exists returns false for a null or empty path, so a missing log path also
                // leads to the message box.
                if (File.Exists(latestLogFilePath))
                {
                    Process.Start("notepad.exe", latestLogFilePath);
                }
                else
                {
                    MessageBox.Show("Log file not found.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Error opening log file: " + ex.Message + "\n" + ex.StackTrace);
                MessageBox.Show("Failed to open log file.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnVisitMelvirenClick(object sender, EventArgs e)
        {
            try
            {
                // Open the Melviren website in the default browser
                Process.Start("https://melviren.com");
            }
            catch (Exception ex)
            {
                // Any failure to launch the browser is logged and reported, and the tray app keeps
                // running.
                Logger.Log("Error opening website: " + ex.Message + "\n" + ex.StackTrace);
                MessageBox.Show("Failed to open website.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnExitClick(object sender, EventArgs e)
        {
            // Cleanup before exiting
            trayIcon.Visible = false;
            trayIcon.Dispose();
            // ExitThread ends the message loop that this context keeps alive.
            ExitThread();
        }

        protected override void Dispose(bool disposing)
        {
            // trayIcon is set to null after disposal, so a repeated Dispose call skips it.
            if (disposing && trayIcon != null)
            {
                trayIcon.Dispose();
                trayIcon = null;
            }
            base.Dispose(disposing);
        }
    }
}
