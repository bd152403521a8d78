/*
 * Prepares the machine for one test and undoes it on Dispose. The constructor first records every
 * registry key and value it will touch. It then writes the tenant id and API credentials the agent
 * reads, clears the owner value the agent writes, seeds a tenant file with two machines and starts
 * the stub server over the Data folder. Tests change the server's data by rewriting TenantFile and
 * read results back through ServerMachines, since saves land in that same file. Dispose stops the
 * server before deleting Data and then replays the saved registry state.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace TrayApp.Tests
{
    /// <summary>
    /// What the agent finds on an installed Windows machine: the registry values that the
    /// installer sets, and the servers (stubs/ApiServer on the tests' port) holding one tenant
    /// whose machines name this machine. Dispose stops the server and puts the registry back.
    /// </summary>
    public sealed class Installation : IDisposable
    {
        public const string ApiUser = "test-api";
        public const string ApiPassword = "test-secret";
        /// <summary>
        /// Key in the LocalSystem account's hive (S-1-5-18) that holds the owner value, which the
        /// agent sets from the assigned user.
        /// </summary>
        private const string OwnerPath = @"S-1-5-18\Software\GSettings\com\nicesoftware\dcv\session-management\automatic-console-session";
        private static readonly string[] Values = { "tenant_uuid", "api_username", "api_password" };

        public readonly string Tenant = Guid.NewGuid().ToString();
        public readonly string Data = Path.Combine(Path.GetTempPath(), "trayapp-tests-" + Guid.NewGuid());
        private readonly ApiServer.Server server;
        /// <summary>
        /// Whether a key existed before the test decides whether Dispose deletes it or only
        /// restores its values.
        /// </summary>
        private readonly bool hadMelviren;
        private readonly Dictionary<string, object> savedValues;
        private readonly bool hadSystemHive;
        private readonly object savedOwner;

        public Installation()
        {
            // These reads come before any write; otherwise Dispose would treat the test's own keys
            // as pre-existing.
            hadMelviren = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Melviren") != null;
            hadSystemHive = Registry.Users.OpenSubKey("S-1-5-18") != null;
            savedOwner = Owner;
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Melviren"))
            {
                // Missing values are stored as null, which SetRegistry later turns into a delete.
                savedValues = Values.ToDictionary(v => v, v => key.GetValue(v));
            }
            SetRegistry("tenant_uuid", Tenant);
            SetRegistry("api_username", ApiUser);
            SetRegistry("api_password", ApiPassword);
            // Only the hive key is made to exist here; the deeper owner path is left for the agent
            // to create.
            Registry.Users.CreateSubKey("S-1-5-18").Close();
            using (var key = Registry.Users.OpenSubKey(OwnerPath, true))
            {
                // Removing any owner value means Owner reads null until the agent writes one.
                key?.DeleteValue("owner", false);
            }

            WriteTenant(Machine(Environment.MachineName, "this-pc.local", "alice"), Machine("OTHER-PC", "other-pc.local", "bob", "carol"));
            // The server listens at the DevicesApiUrl setting plus a trailing slash and checks the
            // same credentials written to the registry above.
            server = new ApiServer.Server(ConfigurationManager.AppSettings["DevicesApiUrl"] + "/", Data, ApiUser, ApiPassword);
            server.Start();
        }

        /// <summary>
        /// Layout under Data is tenant/&lt;id&gt;/&lt;id&gt;.json, and the versions folder sits
        /// beside that file.
        /// </summary>
        public string TenantFile => Path.Combine(Data, "tenant", Tenant, Tenant + ".json");

        public static string Owner
        {
            get
            {
                using (var key = Registry.Users.OpenSubKey(OwnerPath))
                {
                    return key?.GetValue("owner") as string;
                }
            }
        }

        public static JObject Machine(string name, string dns, params string[] users)
        {
            return new JObject { ["machineName"] = name, ["dns"] = dns, ["assignedUsers"] = new JArray(users) };
        }

        public void WriteTenant(params JObject[] machines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(TenantFile));
            var tenant = new JObject { ["tenantName"] = "Test tenant", ["tenantUUID"] = Tenant, ["machines"] = new JArray(machines) };
            File.WriteAllText(TenantFile, tenant.ToString());
        }

        public JArray ServerMachines()
        {
            return (JArray)JObject.Parse(File.ReadAllText(TenantFile))["machines"];
        }

        public static void SetRegistry(string name, object value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Melviren"))
            {
                // Null removes the value, which lets tests simulate a missing tenant id and lets
                // Dispose remove values that did not exist before.
                if (value == null)
                {
                    key.DeleteValue(name, false);
                }
                else
                {
                    key.SetValue(name, value);
                }
            }
        }

        public void StopServer()
        {
            server.Stop();
        }

        public void Dispose()
        {
            server.Stop();
            Directory.Delete(Data, true);
            // Removes the fetcher's cache file for this tenant so that later tests cannot fall
            // back on it.
            File.Delete(@"C:\ProgramData\Melviren\Cache\" + Tenant + ".json");
            foreach (var saved in savedValues)
            {
                SetRegistry(saved.Key, saved.Value);
            }
            if (!hadMelviren)
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Melviren", false);
            }
            // If the hive key was created here, the whole tree goes, owner included; otherwise
            // only the owner value goes back to its saved state.
            if (!hadSystemHive)
            {
                Registry.Users.DeleteSubKeyTree("S-1-5-18", false);
            }
            else
            {
                using (var key = Registry.Users.CreateSubKey(OwnerPath))
                {
                    if (savedOwner == null)
                    {
                        key.DeleteValue("owner", false);
                    }
                    else
                    {
                        key.SetValue("owner", savedOwner);
                    }
                }
            }
        }
    }
}
