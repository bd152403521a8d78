/*
 * Lets a user view and edit a tenant's machine assignments: it downloads a JSON document from the
 * configured server, shows each machine as a grid row, and posts an edited document back. The
 * form's Load event runs LoadJsonAsync, which keeps the raw download in originalJson; Save
 * rebuilds only the "machines" array from the grid and merges it into a fresh parse of that text.
 * A version dialog lists server snapshots, posts a restore, then reloads the grid. Requests share
 * one static HttpClient and read Basic credentials per call; failures appear as message boxes
 * instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TrayApp
{
    /// <summary>
    /// Editing window for one tenant's machine-to-user assignments; it holds no data besides the
    /// grid rows and the last downloaded JSON text.
    /// </summary>
    public class ModifyAssignmentForm : Form
    {
        /// <summary>
        /// Static, so every instance of the form sends through one client; authorization is set on
        /// each HttpRequestMessage rather than on the client, so the shared client's default
        /// headers are never changed.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// Used twice in every URL built below, once as a path segment and once as the tenant_uuid
        /// query value.
        /// </summary>
        private string tenantUuid;
        private DataGridView jsonGridView;
        private Button saveButton;
        private Button deleteButton;
        private Button browseVersionsButton;
        /// <summary>
        /// Text of the last load attempt and the base that GenerateJsonFromGrid merges into.
        /// LoadJsonAsync assigns it even when the download fails, so it is then null and a later
        /// Save fails at parse time with an error message.
        /// </summary>
        private string originalJson;
        /// <summary>
        /// Stays null when the font file is absent or fails to load; the form then keeps its
        /// default font.
        /// </summary>
        private Font customFont;

        // For managing custom fonts
        private PrivateFontCollection privateFonts = new PrivateFontCollection();

        /// <summary>
        /// The order matters: the font is loaded and applied before the grid is built, because the
        /// header font is derived from this.Font; InitializeComponent runs first, so the size and
        /// title set below replace its values.
        /// </summary>
        public ModifyAssignmentForm(string tenantUuid)
        {
            this.tenantUuid = tenantUuid;
            InitializeComponent();
            LoadCustomFont(); // Load the font before applying styles

            // Apply the custom font if loaded successfully
            if (customFont != null)
            {
                // Set before the child controls exist, so controls that do not set their own Font
                // inherit this one.
                this.Font = customFont;
            }

            this.StartPosition = FormStartPosition.CenterScreen;
            // Replaces the 600x400 client size set in InitializeComponent with an 800x600 outer
            // size.
            this.Size = new Size(800, 600);
            this.Text = "Modify Assignments";

            // Set the window icon if favicon.ico exists
            string rootFolder = AppDomain.CurrentDomain.BaseDirectory;
            // Looked up next to the executable; a missing icon file is silently skipped.
            string faviconPath = Path.Combine(rootFolder, "favicon.ico");
            if (File.Exists(faviconPath))
                this.Icon = new Icon(faviconPath);

            this.BackColor = Color.FromArgb(245, 245, 245); // Light gray background

            // Initialize components
            jsonGridView = new DataGridView
            {
                Dock = DockStyle.Fill,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                AllowUserToAddRows = true,
                AllowUserToDeleteRows = false, // We'll handle deletions manually
                ColumnCount = 3,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                EnableHeadersVisualStyles = false,
                ColumnHeadersHeight = 40
            };
            // Style headers and rows
            jsonGridView.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(0, 122, 204);
            jsonGridView.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            // A new Font object owned by the grid's header style; Dispose releases it explicitly.
            jsonGridView.ColumnHeadersDefaultCellStyle.Font = new Font(this.Font.FontFamily, 11, FontStyle.Bold);
            jsonGridView.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            jsonGridView.RowsDefaultCellStyle.BackColor = Color.White;
            jsonGridView.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(240, 240, 240);
            jsonGridView.RowTemplate.Height = 35;
            jsonGridView.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            jsonGridView.MultiSelect = false;
            // GenerateJsonFromGrid reads cells by these exact names, and PopulateGrid adds values
            // in this column order (name, user, address), so a change here must be matched in both
            // places.
            jsonGridView.Columns[0].Name = "Machine Name";
            jsonGridView.Columns[1].Name = "Assigned User";
            jsonGridView.Columns[2].Name = "IP/DNS";
            jsonGridView.CellBorderStyle = DataGridViewCellBorderStyle.None;
            jsonGridView.GridColor = Color.White;

            saveButton = new Button
            {
                Text = "Save",
                Dock = DockStyle.Top,
                Height = 40,
                BackColor = Color.FromArgb(0, 122, 204),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                ImageAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 0, 0, 0)
            };
            saveButton.FlatAppearance.BorderSize = 0;
            // Async void handler; SaveJsonToServer catches its own errors, so nothing escapes to
            // the message loop from a normal failure.
            saveButton.Click += new EventHandler(OnSaveButtonClick);

            deleteButton = new Button
            {
                Text = "Delete Selected Row",
                Dock = DockStyle.Top,
                Height = 40,
                BackColor = Color.FromArgb(220, 53, 69),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                ImageAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 0, 0, 0)
            };
            deleteButton.FlatAppearance.BorderSize = 0;
            deleteButton.Click += new EventHandler(OnDeleteButtonClick);

            browseVersionsButton = new Button
            {
                Text = "Browse Versions",
                Dock = DockStyle.Top,
                Height = 40,
                BackColor = Color.FromArgb(40, 167, 69),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                ImageAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 0, 0, 0)
            };
            browseVersionsButton.FlatAppearance.BorderSize = 0;
            browseVersionsButton.Click += new EventHandler(OnBrowseVersionsClick);

            Panel buttonPanel = new Panel
            {
                Dock = DockStyle.Right,
                Width = 200,
                BackColor = Color.FromArgb(240, 240, 240)
            };
            // Docked controls are laid out from the last added to the first, so the last
            // Top-docked button added sits highest: Save appears at the top, then Delete, then
            // Browse Versions.
            buttonPanel.Controls.Add(browseVersionsButton);
            buttonPanel.Controls.Add(deleteButton);
            buttonPanel.Controls.Add(saveButton);

            // The Fill-docked grid is added first so it is laid out last and takes whatever space
            // the right-docked 200-pixel panel leaves.
            this.Controls.Add(jsonGridView);
            this.Controls.Add(buttonPanel);

            // Starts the download once the form is loading rather than in the constructor;
            // LoadJsonAsync catches its own exceptions, so the async lambda does not end in an
            // unhandled one.
            this.Load += async (s, e) => await LoadJsonAsync();
        }

        /// <summary>
        /// Loads the custom OTF font from the root folder.
        /// </summary>
        private void LoadCustomFont()
        {
            try
            {
                // Determine the root folder of the application
                string rootFolder = AppDomain.CurrentDomain.BaseDirectory;
                // Looked up next to the executable; when absent, a message box appears before the
                // form itself is shown.
                string fontPath = Path.Combine(rootFolder, "NeueMontreal-Regular.otf");

                if (File.Exists(fontPath))
                {
                    privateFonts.AddFontFile(fontPath);
                    // Families[0] is the family from the file just added, since nothing else is
                    // ever added to this collection; 11 points matches the header font size.
                    customFont = new Font(privateFonts.Families[0], 11, FontStyle.Regular);
                    Logger.Log("Custom font loaded successfully.");
                }
                else
                {
                    Logger.Log("Custom font file not found at path: " + fontPath);
                    MessageBox.Show("Custom font file 'NeueMontreal-Regular.otf' not found in the application root folder.",
                                    "Font Load Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Error loading custom font: " + ex.Message);
                MessageBox.Show("An error occurred while loading the custom font.", "Font Load Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Handles the Browse Versions button click event.
        /// </summary>
        private async void OnBrowseVersionsClick(object sender, EventArgs e)
        {
            // The list request is a GET to edit_json.php with action=list_versions; the body is
            // expected to be an object with "status" and a "versions" array.
            string url = $"{ConfigurationManager.AppSettings["AssignmentsUrl"]}/tenant/{tenantUuid}/edit_json.php?action=list_versions&tenant_uuid={tenantUuid}";

            // Fetch the versions list
            var versionsResponse = await FetchJsonWithAuthentication(url, false);

            // A null here means FetchJsonWithAuthentication has already shown its specific reason
            // (missing credentials, non-2xx status, or exception); this branch adds a general
            // message.
            if (versionsResponse != null)
            {
                try
                {
                    var jsonObj = JObject.Parse(versionsResponse);
                    // Compared after ToLower, so "Success" or "SUCCESS" also pass; a missing
                    // status key yields null and falls to the error branch.
                    if (jsonObj["status"]?.ToString().ToLower() == "success")
                    {
                        var versionList = jsonObj["versions"] as JArray;
                        if (versionList != null && versionList.Count > 0)
                        {
                            // Show dialog listing versions
                            Form versionsForm = new Form
                            {
                                Width = 500,
                                Height = 400,
                                Text = "Select Version to Restore",
                                StartPosition = FormStartPosition.CenterParent
                            };
                            // The finally block disposes the dialog whether it closes normally or
                            // an exception escapes while it is being built.
                            try
                            {
                                // Attempt to set the favicon for this form
                                string rootFolder = AppDomain.CurrentDomain.BaseDirectory;
                                string iconPath = Path.Combine(rootFolder, "favicon.ico");
                                if (File.Exists(iconPath))
                                    versionsForm.Icon = new Icon(iconPath);

                                ListBox versionListBox = new ListBox
                                {
                                    Dock = DockStyle.Fill,
                                    Font = this.Font
                                };
                                foreach (var version in versionList)
                                {
                                    // Items are added in array order, so a list box index is also
                                    // an index into versionList, which the Restore handler relies
                                    // on.
                                    versionListBox.Items.Add($"{version["timestamp"]} - {version["filename"]}");
                                }

                                versionsForm.Controls.Add(versionListBox);

                                Button restoreButton = new Button
                                {
                                    Text = "Restore",
                                    Dock = DockStyle.Bottom,
                                    Height = 40,
                                    BackColor = Color.FromArgb(0, 122, 204),
                                    ForeColor = Color.White,
                                    FlatStyle = FlatStyle.Flat,
                                    ImageAlign = ContentAlignment.MiddleLeft,
                                    Padding = new Padding(10, 0, 0, 0)
                                };
                                restoreButton.FlatAppearance.BorderSize = 0;
                                // On success the main grid is reloaded and the dialog closed; on
                                // any failure the dialog stays open so another version can be
                                // chosen.
                                restoreButton.Click += async (s, args) =>
                                {
                                    if (versionListBox.SelectedItem != null)
                                    {
                                        // Looks the filename up in the JSON by position instead of
                                        // parsing the displayed "timestamp - filename" text.
                                        string selectedVersion = versionList[versionListBox.SelectedIndex]["filename"]?.ToString();
                                        if (!string.IsNullOrEmpty(selectedVersion))
                                        {
                                            // Confirm restore
                                            DialogResult confirmResult = MessageBox.Show($"Are you sure you want to restore '{selectedVersion}'?", "Confirm Restore", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                                            if (confirmResult == DialogResult.Yes)
                                            {
                                                // RestoreVersion reports its own server-side error
                                                // messages; a false result here also shows the
                                                // generic failure box.
                                                bool restoreSuccess = await RestoreVersion(selectedVersion);
                                                if (restoreSuccess)
                                                {
                                                    MessageBox.Show("Version restored successfully.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                                    await LoadJsonAsync(); // Refresh the grid
                                                    versionsForm.Close();
                                                }
                                                else
                                                {
                                                    MessageBox.Show("Failed to restore the selected version.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            MessageBox.Show("Selected version filename is invalid.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        }
                                    }
                                    else
                                    {
                                        MessageBox.Show("Please select a version to restore.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                    }
                                };

                                versionsForm.Controls.Add(restoreButton);
                                // Blocks until the dialog closes; the Restore handler's awaits run
                                // on the UI thread while the dialog is still up.
                                versionsForm.ShowDialog();
                            }
                            finally
                            {
                                versionsForm?.Dispose();
                            }
                        }
                        else
                        {
                            MessageBox.Show("No versions available to display.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                    else
                    {
                        string errorMessage = jsonObj["message"]?.ToString() ?? "Unknown error.";
                        MessageBox.Show($"Failed to retrieve versions: {errorMessage}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                catch (JsonReaderException jex)
                {
                    Logger.Log("JSON Parsing Error: " + jex.Message);
                    MessageBox.Show("Received invalid JSON from the server.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch (Exception ex)
                {
                    Logger.Log("Unexpected Error: " + ex.Message);
                    MessageBox.Show("An unexpected error occurred while processing versions.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                MessageBox.Show("Failed to retrieve versions from the server.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Handles the Restore Version action by sending a POST request.
        /// </summary>
        private async Task<bool> RestoreVersion(string versionFilename)
        {
            // Same endpoint as the version list but with action=restore_version, sent as a POST.
            string url = $"{ConfigurationManager.AppSettings["AssignmentsUrl"]}/tenant/{tenantUuid}/edit_json.php?action=restore_version&tenant_uuid={tenantUuid}";

            // Prepare form data
            var content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("restore_file", versionFilename)
            });

            try
            {
                // Returns null after SendHttpRequestAsync has already shown why (missing
                // credentials, non-2xx status, or exception), so false here means the user has
                // seen that message.
                var response = await SendHttpRequestAsync(url, content, isPost: true);

                if (response == null)
                    return false;

                string responseBody = await response.Content.ReadAsStringAsync();
                // The reply must be a JSON object; a non-JSON body lands in the
                // JsonReaderException branch below.
                JObject jsonResponse = JObject.Parse(responseBody);

                if (jsonResponse["status"]?.ToString().ToLower() == "success")
                {
                    return true;
                }
                else
                {
                    string errorMessage = jsonResponse["message"]?.ToString() ?? "Unknown error during restoration.";
                    Logger.Log("Failed to restore version: " + errorMessage);
                    MessageBox.Show("Failed to restore version: " + errorMessage, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }
            catch (JsonReaderException jex)
            {
                Logger.Log("JSON Parsing Error during restoration: " + jex.Message);
                MessageBox.Show("Received invalid JSON response during restoration.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log("Unexpected Error during restoration: " + ex.Message);
                MessageBox.Show("An unexpected error occurred during restoration.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Removes the row from the grid only; the server copy changes when Save is clicked.
        /// </summary>
        private void OnDeleteButtonClick(object sender, EventArgs e)
        {
            // The blank add-row at the bottom cannot be removed by the grid, so it counts as no
            // selection; MultiSelect is off, so at most one row is selected.
            if (jsonGridView.SelectedRows.Count > 0 && !jsonGridView.SelectedRows[0].IsNewRow)
            {
                var result = MessageBox.Show("Are you sure you want to delete the selected row?", "Confirm Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (result == DialogResult.Yes)
                {
                    jsonGridView.Rows.RemoveAt(jsonGridView.SelectedRows[0].Index);
                }
            }
            else
            {
                MessageBox.Show("Please select a valid row to delete.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Public and awaited after a restore as well as on Load, so it replaces the grid contents
        /// whenever it succeeds.
        /// </summary>
        public async Task LoadJsonAsync()
        {
            try
            {
                // The document is fetched directly as {AssignmentsUrl}/tenant/{uuid}/{uuid}.json,
                // not through edit_json.php.
                string url = $"{ConfigurationManager.AppSettings["AssignmentsUrl"]}/tenant/{tenantUuid}/{tenantUuid}.json";
                originalJson = await FetchJsonWithAuthentication(url, false);
                if (originalJson != null)
                {
                    // PopulateGrid clears the grid only when a "machines" array is found, so a
                    // malformed download leaves the earlier rows visible.
                    PopulateGrid(originalJson);
                    Logger.Log("JSON loaded successfully.");
                }
                else
                {
                    MessageBox.Show("Failed to load JSON. Please check your credentials or server status.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Error loading JSON: " + ex.Message + "\n" + ex.StackTrace);
                MessageBox.Show("An error occurred while loading JSON.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns the response body as a string, or null after showing a message box; isPost only
        /// picks the HTTP method, as no body is ever attached here.
        /// </summary>
        private async Task<string> FetchJsonWithAuthentication(string url, bool isPost)
        {
            Logger.Log("Attempting to fetch JSON from URL: " + url);
            // Credentials are read again on every call, so changes to the stored values take
            // effect on the next request without reopening the form.
            var (username, password) = DeviceInfoFetcher.GetAuthDetailsFromRegistry();
            var request = new HttpRequestMessage(isPost ? HttpMethod.Post : HttpMethod.Get, url);

            if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
            {
                string credentials = username + ":" + password;
                // Basic scheme: the base64 of "user:password", e.g. user "ab" and password "cd"
                // give "ab:cd", encoded as "YWI6Y2Q=".
                string encodedCredentials = Convert.ToBase64String(Encoding.ASCII.GetBytes(credentials));
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", encodedCredentials);
                Logger.Log("Using Basic Authentication for request.");
            }
            else
            {
                Logger.Log("No authentication details found.");
                MessageBox.Show("Authentication details are missing. Cannot fetch JSON data.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Returns without sending anything when either value is null or empty.
                return null;
            }

            try
            {
                var response = await client.SendAsync(request);
                // Only 2xx codes count as success; any other status returns null after a message
                // showing the status code.
                if (response.IsSuccessStatusCode)
                {
                    Logger.Log("Request succeeded.");
                    return await response.Content.ReadAsStringAsync();
                }
                else
                {
                    Logger.Log($"Failed to fetch data from URL: {url}, Error: {response.StatusCode} ({response.ReasonPhrase})");
                    MessageBox.Show($"Failed to fetch data from the server. Status Code: {response.StatusCode}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return null;
                }
            }
            catch (HttpRequestException ex)
            {
                Logger.Log("Failed to fetch data from URL: " + url + ", Error: " + ex.Message);
                MessageBox.Show("Failed to fetch data from the server. Please check your network connection and credentials.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
            catch (Exception ex)
            {
                Logger.Log("Unexpected Error while fetching JSON: " + ex.Message);
                MessageBox.Show("An unexpected error occurred while fetching JSON data.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
        }

        private void PopulateGrid(string json)
        {
            try
            {
                var jsonObj = JObject.Parse(json);
                var machines = jsonObj["machines"] as JArray;
                if (machines != null)
                {
                    // Cleared only after the array is confirmed, so a document without "machines"
                    // leaves the current rows in place.
                    jsonGridView.Rows.Clear();
                    foreach (var machine in machines)
                    {
                        var machineName = machine["machineName"]?.ToString() ?? string.Empty;
                        var dns = machine["dns"]?.ToString() ?? string.Empty;
                        var assignedUsers = machine["assignedUsers"] as JArray;
                        // JArray items are string values, whose ToString gives the bare text, so
                        // the names are joined without quotes; GenerateJsonFromGrid splits this
                        // same comma-separated form back into an array.
                        var actualUser = assignedUsers != null ? string.Join(", ", assignedUsers) : string.Empty;
                        jsonGridView.Rows.Add(machineName, actualUser, dns); // Populate 3 columns
                    }
                }
                else
                {
                    Logger.Log("Unexpected JSON format: 'machines' array not found.");
                    MessageBox.Show("Unexpected JSON format: 'machines' data is missing.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (JsonReaderException jex)
            {
                Logger.Log("JSON Parsing Error: " + jex.Message);
                MessageBox.Show("Received invalid JSON data.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                Logger.Log("Error parsing JSON: " + ex.Message);
                MessageBox.Show("Error parsing JSON data.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async void OnSaveButtonClick(object sender, EventArgs e)
        {
            // A null result means validation or parsing failed and the user has already been told;
            // nothing is sent in that case.
            string updatedJson = GenerateJsonFromGrid(originalJson);
            if (updatedJson != null)
            {
                await SaveJsonToServer(updatedJson);
            }
        }

        /// <summary>
        /// Parses the stored original so every top-level key other than "machines" is written back
        /// unchanged; only the machines array is rebuilt from the grid rows.
        /// </summary>
        private string GenerateJsonFromGrid(string originalJson)
        {
            try
            {
                var jsonObj = JObject.Parse(originalJson);
                var machinesArray = new JArray();

                foreach (DataGridViewRow row in jsonGridView.Rows)
                {
                    // Skips the empty add-row the grid keeps at the bottom because
                    // AllowUserToAddRows is on.
                    if (!row.IsNewRow)
                    {
                        string machineName = row.Cells["Machine Name"].Value?.ToString().Trim();
                        string assignedUser = row.Cells["Assigned User"].Value?.ToString().Trim();
                        string ipdns = row.Cells["IP/DNS"].Value?.ToString().Trim(); // Get the value from the 3rd column

                        // Reject rows with empty Machine Name or IP/DNS
                        if (string.IsNullOrEmpty(machineName))
                        {
                            MessageBox.Show("Machine Name cannot be empty.", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return null;
                        }
                        if (string.IsNullOrEmpty(ipdns))
                        {
                            MessageBox.Show("IP/DNS cannot be empty.", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return null;
                        }

                        var assignedUsersArray = new JArray();
                        if (!string.IsNullOrEmpty(assignedUser))
                        {
                            // Split by comma and trim each user
                            var users = assignedUser.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (var user in users)
                            {
                                assignedUsersArray.Add(user.Trim());
                            }
                        }

                        var machineObj = new JObject
                        {
                            ["machineName"] = machineName,
                            ["dns"] = ipdns,
                            ["assignedUsers"] = assignedUsersArray
                        };

                        machinesArray.Add(machineObj);
                    }
                }

                // Replaces the whole array, so rows deleted from the grid disappear from the saved
                // document.
                jsonObj["machines"] = machinesArray;

                // Returns the complete document as indented text; this is the JSON body posted by
                // SaveJsonToServer.
                return jsonObj.ToString(Formatting.Indented);
            }
            catch (JsonReaderException jex)
            {
                Logger.Log("JSON Parsing Error while generating JSON: " + jex.Message);
                MessageBox.Show("Error generating JSON data due to invalid original JSON.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
            catch (Exception ex)
            {
                Logger.Log("Error generating JSON: " + ex.Message);
                MessageBox.Show("Error generating JSON data.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
        }

        private async Task SaveJsonToServer(string updatedJson)
        {
            // A POST to edit_json.php with no action parameter, carrying the whole document as a
            // UTF-8 JSON body.
            string url = $"{ConfigurationManager.AppSettings["AssignmentsUrl"]}/tenant/{tenantUuid}/edit_json.php?tenant_uuid={tenantUuid}";
            var content = new StringContent(updatedJson, Encoding.UTF8, "application/json");

            try
            {
                var response = await SendHttpRequestAsync(url, content, isPost: true);
                // A null response has already been reported by SendHttpRequestAsync, so nothing
                // more is shown here.
                if (response != null)
                {
                    string responseBody = await response.Content.ReadAsStringAsync();
                    JObject jsonResponse = JObject.Parse(responseBody);

                    // The server's JSON reply decides success; a 2xx status alone is not enough.
                    if (jsonResponse["status"]?.ToString().ToLower() == "success")
                    {
                        MessageBox.Show("Assignment updated successfully.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        Logger.Log("JSON saved successfully to the server.");
                    }
                    else
                    {
                        string errorMessage = jsonResponse["message"]?.ToString() ?? "Unknown error.";
                        Logger.Log("Failed to update assignment: " + errorMessage);
                        MessageBox.Show($"Failed to update assignment: {errorMessage}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
            catch (JsonReaderException jex)
            {
                Logger.Log("JSON Parsing Error while saving JSON: " + jex.Message);
                MessageBox.Show("Received invalid JSON response from the server.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                Logger.Log("Unexpected Error while saving JSON: " + ex.Message);
                MessageBox.Show("An unexpected error occurred while saving JSON.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Like FetchJsonWithAuthentication but returns the response itself so callers can read and
        /// parse the body; null always follows a message box.
        /// </summary>
        private async Task<HttpResponseMessage> SendHttpRequestAsync(string url, HttpContent content, bool isPost)
        {
            var (username, password) = DeviceInfoFetcher.GetAuthDetailsFromRegistry();
            var request = new HttpRequestMessage(isPost ? HttpMethod.Post : HttpMethod.Get, url);

            // The body is attached only to POST requests; a GET ignores any content passed in.
            if (isPost && content != null)
            {
                request.Content = content;
            }

            if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
            {
                string credentials = username + ":" + password;
                string encodedCredentials = Convert.ToBase64String(Encoding.ASCII.GetBytes(credentials));
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", encodedCredentials);
                Logger.Log("Using Basic Authentication for request.");
            }
            else
            {
                Logger.Log("No authentication details found.");
                MessageBox.Show("Authentication details are missing. Cannot perform the request.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            try
            {
                var response = await client.SendAsync(request);
                if (response.IsSuccessStatusCode)
                {
                    Logger.Log("Request succeeded.");
                    return response;
                }
                else
                {
                    Logger.Log($"Failed to perform request to URL: {url}, Error: {response.StatusCode} ({response.ReasonPhrase})");
                    MessageBox.Show($"Failed to perform the request. Status Code: {response.StatusCode}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return null;
                }
            }
            catch (HttpRequestException ex)
            {
                Logger.Log("Failed to perform request to URL: " + url + ", Error: " + ex.Message);
                MessageBox.Show("Failed to perform the request. Please check your network connection and credentials.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
            catch (Exception ex)
            {
                Logger.Log("Unexpected Error during HTTP request: " + ex.Message);
                MessageBox.Show("An unexpected error occurred during the request.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
        }

        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Disposes the container, then the form and its child controls through the base class,
        /// then the fonts.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
            // The fonts go last, after the controls that use them.
            if (disposing)
            {
                // The header font created in the constructor, which the grid style does not
                // release on its own.
                jsonGridView.ColumnHeadersDefaultCellStyle.Font.Dispose();
                customFont?.Dispose();
                // Releases the loaded font file data held by the collection, after customFont,
                // which was created from its family.
                privateFonts.Dispose();
            }
        }

        /// <summary>
        /// Minimal setup; the constructor runs this first and then overrides the size and title set
        /// here.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // ModifyAssignmentForm
            this.ClientSize = new System.Drawing.Size(600, 400);
            this.Name = "ModifyAssignmentForm";
            this.Text = "Modify Assignment";
            this.ResumeLayout(false);
        }
    }
}
