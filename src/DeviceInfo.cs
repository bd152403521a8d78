/*
 * Resolves a tenant's machine list from an HTTP API whose base address is the DevicesApiUrl app
 * setting, and applies the local machine's assigned user as the 'owner' registry value.
 * FetchDeviceInfo prefers the tenant UUID stored in HKLM. Otherwise it looks up the device record
 * by the UUID it was given and follows that record's tenantUUID. FetchTenantInfo downloads the
 * tenant JSON through TryGetResponseFromUrls, which attaches Basic credentials read from the
 * registry, and falls back to a per-tenant file cache when the download fails. The parsed result
 * then goes to MatchMachineToAssignedUser. Registry and cache errors are logged and turned into
 * null results.
 */
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Configuration;
using Microsoft.Win32;
using System.Linq;
using System.IO;
using Newtonsoft.Json.Linq;

namespace TrayApp
{
    /// <summary>
    /// One type models both the device response and the tenant response. JSON keys that match no
    /// property are collected in ExtraFields instead of being discarded.
    /// </summary>
    public class DeviceInfo
    {
        public string tenantName { get; set; }
        public string tenantUUID { get; set; }
        public Machine[] machines { get; set; }
        [JsonExtensionData]
        public Dictionary<string, JToken> ExtraFields { get; set; }
    }

    /// <summary>
    /// One entry of a tenant's machine list: machineName is compared with the local hostname, and
    /// only the first element of assignedUsers is written as owner.
    /// </summary>
    public class Machine
    {
        public string machineName { get; set; }
        public string dns { get; set; }
        public string[] assignedUsers { get; set; }
    }

    public class DeviceInfoFetcher
    {
        /// <summary>
        /// Every request shares this one client, and TryGetResponseFromUrls sets and clears its
        /// default Authorization header per request. A request running past 10 s is cancelled with
        /// TaskCanceledException, which the HttpRequestException catches in this class don't
        /// handle, so it reaches the caller.
        /// </summary>
        public static readonly HttpClient client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

        /// <summary>
        /// The uuid argument is used only when the 64-bit registry view holds no tenant_uuid.
        /// Returns tenant info when a tenant is resolved, the parsed device record when that record
        /// has no tenantUUID, and null when the device request fails.
        /// </summary>
        public static async Task<DeviceInfo> FetchDeviceInfo(string uuid)
        {
            DeviceInfo deviceInfo = null;
            try
            {
                // Step 1: Check for tenant UUID in the registry
                var tenantUuid = GetTenantUuidFromRegistry();
                if (!string.IsNullOrEmpty(tenantUuid))
                {
                    Logger.Log("Tenant UUID found in registry: " + tenantUuid + ", fetching tenant info directly.");
                    return await FetchTenantInfo(tenantUuid);
                }

                // Step 2: Fetch device info if tenant UUID is not found in the registry
                Logger.Log("Tenant UUID not found in registry, fetching device info using UUID.");

                // With DevicesApiUrl set to B and uuid "u1", this is B/device/u1.json. The array
                // holds one URL, and TryGetResponseFromUrls would try any further ones in order.
                var deviceUrls = new[]
                {
                    $"{ConfigurationManager.AppSettings["DevicesApiUrl"]}/device/{uuid}.json"
                };

                var deviceResponseBody = await TryGetResponseFromUrls(deviceUrls);

                if (deviceResponseBody == null)
                {
                    // This lands in the method's own catch below, so the caller gets null rather
                    // than an exception.
                    throw new HttpRequestException("Failed to fetch device info from both URLs.");
                }

                Logger.Log("Device info fetched successfully, attempting to deserialize JSON.");
                // A malformed body throws JsonException, which this method does not catch, so it
                // propagates to the caller.
                deviceInfo = JsonConvert.DeserializeObject<DeviceInfo>(deviceResponseBody);

                // Step 3: Fetch tenant info using the UUID from the device info response
                if (deviceInfo != null && !string.IsNullOrWhiteSpace(deviceInfo.tenantUUID))
                {
                    Logger.Log("Tenant UUID retrieved from device info: " + deviceInfo.tenantUUID);
                    // If FetchTenantInfo throws HttpRequestException because both download and
                    // cache failed, the catch below returns the device record parsed above instead
                    // of tenant info.
                    return await FetchTenantInfo(deviceInfo.tenantUUID);
                }
                else
                {
                    Logger.Log("No tenant UUID found in device info.");
                }
            }
            catch (HttpRequestException e)
            {
                Logger.Log("Error fetching device or tenant info: " + e.Message);
            }

            return deviceInfo;
        }

        /// <summary>
        /// A fresh download that deserializes overwrites the cache. The cache is read only when
        /// every URL fails, so it holds the last good response.
        /// </summary>
        private static async Task<DeviceInfo> FetchTenantInfo(string tenantUuid)
        {
            DeviceInfo tenantInfo = null;
            try
            {
                Logger.Log("Fetching tenant info for UUID: " + tenantUuid);

                // For tenant t the URL is B/tenant/t/t.json; for example, "abc" gives
                // B/tenant/abc/abc.json.
                var tenantUrls = new[]
                {
                    $"{ConfigurationManager.AppSettings["DevicesApiUrl"]}/tenant/{tenantUuid}/{tenantUuid}.json"
                };

                var tenantResponseBody = await TryGetResponseFromUrls(tenantUrls);

                if (tenantResponseBody == null)
                {
                    Logger.Log("Failed to fetch tenant info from URLs, attempting to load from cache...");

                    // Attempt to load from cache if fetching fails
                    tenantResponseBody = LoadTenantInfoFromCache(tenantUuid);
                    if (tenantResponseBody == null)
                    {
                        // Only JsonException is caught in this method, so this exception leaves it
                        // and is handled by FetchDeviceInfo's catch.
                        throw new HttpRequestException("Failed to fetch tenant info from both URLs and cache.");
                    }
                }
                else
                {
                    // Cache the tenant info JSON if fetched successfully and it deserializes, so a
                    // broken body does not replace the last good one
                    Logger.Log("Tenant info fetched successfully, caching it.");
                    // A body that deserializes to null, such as the JSON literal null, is not
                    // cached; the line after this branch then parses it again and still gets null.
                    tenantInfo = JsonConvert.DeserializeObject<DeviceInfo>(tenantResponseBody);
                    if (tenantInfo != null)
                    {
                        SaveTenantInfoToCache(tenantUuid, tenantResponseBody);
                    }
                }

                // A fresh body has been deserialized above; a cached one is deserialized here.
                tenantInfo = tenantInfo ?? JsonConvert.DeserializeObject<DeviceInfo>(tenantResponseBody);
                if (tenantInfo != null)
                {
                    Logger.Log("Tenant info deserialization successful.");

                    // Step: Match machine name and update registry with assigned user
                    MatchMachineToAssignedUser(tenantInfo);
                }
                else
                {
                    Logger.Log("Tenant info deserialization resulted in null.");
                }
            }
            catch (JsonException ex)
            {
                // A cached file that fails to parse ends here with a null result; the file stays
                // on disk.
                Logger.Log("Error deserializing tenant info: " + ex.Message + "\n" + ex.StackTrace);
            }

            return tenantInfo;
        }

        /// <summary>
        /// Unlike BackgroundService, this only opens the existing key and never creates it, so
        /// nothing is written where the path doesn't exist yet.
        /// </summary>
        private static void MatchMachineToAssignedUser(DeviceInfo tenantInfo)
        {
            // Get the current machine's hostname
            string hostname = Environment.MachineName;
            if (tenantInfo.machines == null)
            {
                Logger.Log("No machines found in tenant info.");
                return;
            }
            Logger.Log("Machines in tenant info: " + string.Join(", ", tenantInfo.machines.Select(m => m.machineName)));

            // Find matching machine
            var matchingMachine = tenantInfo.machines.FirstOrDefault(machine => machine.machineName == hostname);

            if (matchingMachine != null)
            {
                Logger.Log("Matching machine found: " + matchingMachine.machineName);

                // Covers both a missing array and an empty one; for example, [] takes the "no
                // assigned users" branch.
                if (matchingMachine.assignedUsers != null && matchingMachine.assignedUsers.Any())
                {
                    Logger.Log("Assigned users for " + matchingMachine.machineName + ": " + string.Join(", ", matchingMachine.assignedUsers));

                    // Find the first assigned user
                    var assignedUser = matchingMachine.assignedUsers.FirstOrDefault();
                    Logger.Log("Assigned user found: " + assignedUser);

                    if (!string.IsNullOrEmpty(assignedUser))
                    {
                        // The path begins with the LocalSystem SID, so it is relative to the
                        // HKEY_USERS root opened below.
                        string registryPath = @"S-1-5-18\Software\GSettings\com\nicesoftware\dcv\session-management\automatic-console-session";

                        // Write 'owner' value to the registry using RegistryKey.OpenBaseKey()
                        try
                        {
                            // The 64-bit view is requested explicitly whatever the process
                            // bitness. OpenSubKey with true asks for write access and returns null
                            // if any part of the path is missing.
                            using (var key = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64)
                                                          .OpenSubKey(registryPath, true))
                            {
                                if (key != null)
                                {
                                    // A string value with no kind given is stored as REG_SZ, the
                                    // same as the write in BackgroundService.
                                    key.SetValue("owner", assignedUser); // owner gets the assigned user value
                                    Logger.Log("Registry value 'owner' set successfully: " + assignedUser);
                                }
                                else
                                {
                                    Logger.Log("Registry path not found: " + registryPath);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Log("Error writing owner to registry: " + ex.Message + "\n" + ex.StackTrace);
                        }
                    }
                    else
                    {
                        Logger.Log("Assigned user is empty.");
                    }
                }
                else
                {
                    Logger.Log("No assigned users found for machine: " + matchingMachine.machineName);
                }
            }
            else
            {
                Logger.Log("No matching machine found for hostname: " + hostname);
            }
        }

        /// <summary>
        /// Reads the credentials once per call, then tries the URLs in order and returns the first
        /// 2xx body; a failing URL is logged and the next one is tried. Returns null when every URL
        /// fails or the array is empty.
        /// </summary>
        public static async Task<string> TryGetResponseFromUrls(string[] urls)
        {
            var (username, apiKey) = GetAuthDetailsFromRegistry();

            foreach (var url in urls)
            {
                try
                {
                    Logger.Log("Attempting to fetch data from URL: " + url);

                    // Set authentication only if username and API key are available and the URL uses HTTPS
                    if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(apiKey)
                        && Uri.TryCreate(url, UriKind.Absolute, out var requestUri)
                        && requestUri.Scheme == Uri.UriSchemeHttps)
                    {
                        // The credential is "username:apiKey" encoded as ASCII and then Base64;
                        // for example, user "a" with key "b" gives "YTpi". Non-ASCII characters
                        // become '?' before encoding.
                        var authValue = new AuthenticationHeaderValue("Basic",
                            Convert.ToBase64String(Encoding.ASCII.GetBytes($"{username}:{apiKey}")));
                        client.DefaultRequestHeaders.Authorization = authValue;
                        Logger.Log("Using authentication for request.");
                    }
                    else
                    {
                        Logger.Log("No authentication details found, sending request without authentication.");
                    }

                    var response = await client.GetAsync(url);
                    // Cleared as soon as the response arrives and before the status check, so a
                    // non-success status still leaves the shared client without credentials.
                    client.DefaultRequestHeaders.Authorization = null; // Clear authentication after use
                    // A non-2xx status throws HttpRequestException here, which sends the loop on
                    // to the next URL.
                    response.EnsureSuccessStatusCode();
                    Logger.Log("Successfully fetched data from URL: " + url);
                    return await response.Content.ReadAsStringAsync();
                }
                catch (HttpRequestException ex)
                {
                    Logger.Log($"Failed to fetch data from URL: {url}, Error: {ex.Message}");
                }
            }

            Logger.Log("All URLs failed to respond successfully.");
            return null;
        }

        /// <summary>
        /// Both values come from the 64-bit view, and each may be null on its own: missing, not a
        /// string, or read error. If either is null, TryGetResponseFromUrls sends no credentials.
        /// </summary>
        public static (string username, string apiKey) GetAuthDetailsFromRegistry()
        {
            string username = null;
            string apiKey = null;

            try
            {
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                               .OpenSubKey(@"SOFTWARE\Melviren"))
                {
                    if (hklm != null)
                    {
                        // Log all subkeys and values for debugging
                        Logger.Log("Melviren registry key found. Subkeys and values:");
                        foreach (var valueName in hklm.GetValueNames())
                        {
                            var value = hklm.GetValue(valueName)?.ToString();
                            // Each value name is logged with a masked value. Only an api_username
                            // longer than 3 characters shows its first 3, so "alice" logs as
                            // "ali****"; everything else, the password included, logs as "****".
                            Logger.Log($"Value: {valueName} - {(valueName == "api_username" && value != null && value.Length > 3 ? value.Substring(0, 3) + "****" : "****")}");
                        }

                        // Attempt to retrieve specific values
                        username = hklm.GetValue("api_username") as string;
                        apiKey = hklm.GetValue("api_password") as string;

                        // Log retrieved values for debugging
                        var sanitizedUsername = username != null && username.Length > 3 ? username.Substring(0, 3) + "****" : "****";

                        Logger.Log($"Authentication details retrieved from registry. Username: {sanitizedUsername}");
                        Logger.Log("Password: ****");
                    }
                    else
                    {
                        Logger.Log("Registry key for authentication details not found in HKEY_LOCAL_MACHINE (64-bit view).");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Error reading registry for authentication details: " + ex.Message + "\n" + ex.StackTrace);
            }

            return (username, apiKey);
        }

        /// <summary>
        /// Uses the same key and 64-bit view as GetAuthDetailsFromRegistry. Returns null when the
        /// key or value is missing, when the value isn't a string, or when an error occurs before
        /// the value is read.
        /// </summary>
        public static string GetTenantUuidFromRegistry()
        {
            string tenantUuid = null;
            try
            {
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                               .OpenSubKey(@"SOFTWARE\Melviren"))
                {
                    if (hklm != null)
                    {
                        // Log all subkeys and values for debugging
                        Logger.Log("Melviren registry key found. Subkeys and values:");
                        foreach (var valueName in hklm.GetValueNames())
                        {
                            var value = hklm.GetValue(valueName)?.ToString();
                            // Only tenant_uuid shows its first 3 characters; every other value
                            // logs as "****".
                            Logger.Log($"Value: {valueName} - {(valueName == "tenant_uuid" && value != null ? value.Substring(0, 3) + "****" : "****")}");
                        }

                        // Attempt to retrieve tenant_uuid value
                        tenantUuid = hklm.GetValue("tenant_uuid") as string;

                        // Log the tenant UUID for debugging
                        if (tenantUuid != null)
                        {
                            Logger.Log("Tenant UUID read from registry: " + tenantUuid.Substring(0, 3) + "****");
                        }
                    }
                    else
                    {
                        Logger.Log("Melviren registry key not found in HKEY_LOCAL_MACHINE (64-bit view).");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Error reading registry for tenant UUID: " + ex.Message + "\n" + ex.StackTrace);
            }
            return tenantUuid;
        }

        // Method to ensure cache directory exists
        public static void EnsureCacheDirectoryExists()
        {
            // Directory.CreateDirectory also creates missing parent folders. An error here
            // propagates to SaveTenantInfoToCache, which logs it.
            string cacheDirectory = @"C:\ProgramData\Melviren\Cache";
            if (!Directory.Exists(cacheDirectory))
            {
                Directory.CreateDirectory(cacheDirectory);
                Logger.Log("Cache directory created at: " + cacheDirectory);
            }
        }

        // Method to save tenant info to cache
        public static void SaveTenantInfoToCache(string tenantUUID, string tenantInfoJson)
        {
            try
            {
                EnsureCacheDirectoryExists();
                // The last path segment of the tenant UUID becomes the file name, so the file stays
                // in the cache folder. For example, "abc" is stored as
                // C:\ProgramData\Melviren\Cache\abc.json.
                string cacheFilePath = @"C:\ProgramData\Melviren\Cache\" + Path.GetFileName(tenantUUID) + ".json";
                // Overwrites any earlier file for the same tenant. A write failure is only logged,
                // so FetchTenantInfo still returns the freshly downloaded data.
                File.WriteAllText(cacheFilePath, tenantInfoJson);
                Logger.Log("Tenant info cached successfully at: " + cacheFilePath);
            }
            catch (Exception ex)
            {
                Logger.Log("Failed to cache tenant info: " + ex.Message);
            }
        }

        // Method to read tenant info from cache
        public static string LoadTenantInfoFromCache(string tenantUUID)
        {
            try
            {
                // Must be built exactly as in SaveTenantInfoToCache, or saved files are never
                // found. The directory is not created here; a missing one simply means no file.
                string cacheFilePath = @"C:\ProgramData\Melviren\Cache\" + Path.GetFileName(tenantUUID) + ".json";
                if (File.Exists(cacheFilePath))
                {
                    var cachedTenantInfo = File.ReadAllText(cacheFilePath);
                    Logger.Log("Tenant info loaded from cache: " + cacheFilePath);
                    return cachedTenantInfo;
                }
                else
                {
                    Logger.Log("No cached tenant info found for UUID: " + tenantUUID);
                    return null;
                }
            }
            catch (Exception ex)
            {
                // A read error is treated like a missing file, so FetchTenantInfo reports that
                // both the download and the cache failed.
                Logger.Log("Failed to load tenant info from cache: " + ex.Message);
                return null;
            }
        }
    }
}
