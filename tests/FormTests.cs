/*
 * Drives the Modify Assignment form end to end against the stub server that Installation sets up.
 * WithForm builds the installation, starts the tray and opens the form; each test then edits the
 * grid, clicks buttons and waits on Ui.Messages or on the tenant file. Rows reads the grid back as
 * plain string arrays, so assertions compare arrays. The version tests rely on each Save leaving
 * exactly one file in the versions folder beside the tenant file.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace TrayApp.Tests
{
    public class FormTests
    {
        /// <summary>
        /// Runs a test body with the tray started and its Modify Assignment form open; Ui.Run
        /// closes the form afterwards.
        /// </summary>
        private static void WithForm(Func<Installation, TrayApplicationContext, ModifyAssignmentForm, Task> body)
        {
            // The installation is disposed only after Ui.Run returns, so the server is still
            // running while the tray and form are torn down.
            using (var installation = new Installation())
            {
                Ui.Run(async () =>
                {
                    using (var tray = await TrayTests.StartTray())
                    {
                        await body(installation, tray, await OpenForm(tray));
                    }
                });
            }
        }

        /// <summary>Opens the form through the tray's menu item and waits for its grid to load.</summary>
        private static async Task<ModifyAssignmentForm> OpenForm(TrayApplicationContext tray)
        {
            // Forms already open are recorded so that a second opening in the same test, as in
            // TheServersRefusalsReachTheUser, waits for the new instance and not one left over.
            var earlier = Application.OpenForms.OfType<ModifyAssignmentForm>().ToList();
            // Clearing the messages makes the count of load failures below cover only this
            // opening.
            Ui.Messages.Clear();
            Ui.Click(TrayTests.Item(tray, "Modify Assignment"));
            var form = await Ui.WaitFor(() => Application.OpenForms.OfType<ModifyAssignmentForm>().FirstOrDefault(f => f.Visible && !earlier.Contains(f)));
            // The form loads before it is shown and again on Load; this waits for the second load.
            await Ui.Until(() => Logger.LastStatus == "JSON loaded successfully."
                || Ui.Messages.Count(m => m.StartsWith("Failed to load JSON.")) == 2);
            return form;
        }

        private static DataGridView Grid(Form form)
        {
            return Ui.Find<DataGridView>(form).Single();
        }

        private static string[][] Rows(Form form)
        {
            // IsNewRow drops any empty editing row at the bottom of the grid, so a grid without
            // data yields an empty array.
            return Grid(form).Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow)
                .Select(r => r.Cells.Cast<DataGridViewCell>().Select(c => c.Value?.ToString()).ToArray()).ToArray();
        }

        private static async Task Save(Form form)
        {
            Ui.Click(form, "Save");
            // Waiting on the success message, not just the click, means the server has answered
            // before the test reads the tenant file or the versions folder.
            await Ui.Until(() => Ui.Messages.Contains("Assignment updated successfully."));
        }

        private static Task<Form> BrowseVersions(Form form)
        {
            Ui.Click(form, "Browse Versions");
            // The picker is identified only by its title and visibility, so a change to that
            // caption breaks every version test.
            return Ui.WaitFor(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Select Version to Restore" && f.Visible));
        }

        private static string VersionsFolder(Installation installation)
        {
            // Versions sit in a versions folder next to the tenant JSON, that is
            // Data/tenant/<tenant>/versions.
            return Path.Combine(Path.GetDirectoryName(installation.TenantFile), "versions");
        }

        [Fact]
        public void ModifyAssignmentShowsTheServersMachines()
        {
            WithForm((installation, tray, form) =>
            {
                // Assigned users show as one cell joined with ", ": the server's ["bob","carol"]
                // becomes "bob, carol".
                Assert.Equal(new[]
                {
                    new[] { Environment.MachineName, "alice", "this-pc.local" },
                    new[] { "OTHER-PC", "bob, carol", "other-pc.local" }
                }, Rows(form));
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void SaveSendsTheEditedGrid()
        {
            WithForm(async (installation, tray, form) =>
            {
                // Edited text is split on commas, each part trimmed and empty parts dropped: "
                // dave ,erin,, " is expected to reach the server as ["dave", "erin"].
                Grid(form).Rows[0].Cells[1].Value = " dave ,erin,, ";
                await Save(form);

                var machines = installation.ServerMachines();
                Assert.Equal(new[] { "dave", "erin" }, machines[0]["assignedUsers"].ToObject<string[]>());
                // Untouched cells of an edited row, and the other rows, are expected back
                // unchanged.
                Assert.Equal("this-pc.local", (string)machines[0]["dns"]);
                Assert.Equal(new[] { "bob", "carol" }, machines[1]["assignedUsers"].ToObject<string[]>());
            });
        }

        [Fact]
        public void DeleteSelectedRowDropsItFromGridAndSave()
        {
            WithForm(async (installation, tray, form) =>
            {
                // Only row 1 is selected, so the delete removes OTHER-PC and keeps this machine's
                // row.
                Grid(form).ClearSelection();
                Grid(form).Rows[1].Selected = true;
                Ui.Click(form, "Delete Selected Row");
                await Ui.Until(() => Rows(form).Length == 1);
                Assert.Equal(Environment.MachineName, Rows(form)[0][0]);

                await Save(form);
                Assert.Equal(new[] { Environment.MachineName }, installation.ServerMachines().Select(m => (string)m["machineName"]));
            });
        }

        [Fact]
        public void RestoringASavedVersionBringsTheOldMachinesBack()
        {
            WithForm(async (installation, tray, form) =>
            {
                Grid(form).Rows[0].Cells[1].Value = "dave";
                await Save(form);
                // The first Save leaves exactly one version file; Single fails if there are none
                // or several.
                string version = Path.GetFileName(Directory.GetFiles(VersionsFolder(installation)).Single());

                var versions = await BrowseVersions(form);
                var list = Ui.Find<ListBox>(versions).Single();
                // Each list entry ends with " - " followed by the version's file name.
                Assert.EndsWith(" - " + version, (string)Assert.Single(list.Items));
                list.SelectedIndex = 0;
                Ui.Click(versions, "Restore");
                // Restoring brings alice back, so the version file holds the tenant as it was
                // before the Save; the picker is expected to dispose itself once done.
                await Ui.Until(() => versions.IsDisposed && Rows(form)[0][1] == "alice");

                Assert.Contains("Version restored successfully.", Ui.Messages);
                Assert.Equal("alice", (string)installation.ServerMachines()[0]["assignedUsers"][0]);
            });
        }

        [Fact]
        public void SaveSendsNothingForARowWithoutNameOrDns()
        {
            WithForm(async (installation, tray, form) =>
            {
                // The tenant file is read first so the test can show that neither rejected Save
                // reached the server.
                string before = File.ReadAllText(installation.TenantFile);
                var cells = Grid(form).Rows[1].Cells;
                // A name of only blanks counts as empty.
                cells[0].Value = " ";
                Ui.Click(form, "Save");
                await Ui.Until(() => Ui.Messages.Contains("Machine Name cannot be empty."));
                cells[0].Value = "OTHER-PC";
                // The name is made valid again so that the second Save fails only on the missing
                // DNS.
                cells[2].Value = null;
                Ui.Click(form, "Save");
                await Ui.Until(() => Ui.Messages.Contains("IP/DNS cannot be empty."));
                Assert.Equal(before, File.ReadAllText(installation.TenantFile));
            });
        }

        [Fact]
        public void TheServersRefusalsReachTheUser()
        {
            WithForm(async (installation, tray, form) =>
            {
                // A restore of a version that the server no longer holds.
                await Save(form);
                // The picker lists the version before its file is deleted, so it offers a version
                // the server no longer holds.
                string version = Directory.GetFiles(VersionsFolder(installation)).Single();
                var versions = await BrowseVersions(form);
                File.Delete(version);
                Ui.Find<ListBox>(versions).Single().SelectedIndex = 0;
                Ui.Click(versions, "Restore");
                await Ui.Until(() => Ui.Messages.Contains("Failed to restore the selected version."));
                // The server's reason is shown as its own message, alongside the generic failure.
                Assert.Contains("Failed to restore version: Version not found: " + Path.GetFileName(version), Ui.Messages);
                versions.Close();
                form.Close();

                // A tenant file without machines.
                File.WriteAllText(installation.TenantFile, "{ \"tenantName\": \"Test tenant\" }");
                form = await OpenForm(tray);
                Assert.Contains("Unexpected JSON format: 'machines' data is missing.", Ui.Messages);
                Assert.Empty(Rows(form));
                form.Close();

                // Wrong credentials.
                Installation.SetRegistry("api_password", "wrong");
                form = await OpenForm(tray);
                Assert.Contains("Failed to fetch data from the server. Status Code: Unauthorized", Ui.Messages);
                Assert.Empty(Rows(form));
            });
        }
    }
}
