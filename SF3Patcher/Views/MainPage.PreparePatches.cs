/*
 * Collects candidate patches for one disc version and returns the ones the user leaves enabled.
 * Folders come from the required "Patches" folder and the optional "Custom Mods" folder. A folder
 * becomes an entry only when it has a metadata.json and files for the disc's product or version.
 * Each entry is filed into one of four category lists, which are sorted by priority and handed to
 * ListBox. If ListBox reports a conflict, the customization dialog opens without asking; otherwise
 * the user is offered it. The enabled entries are then concatenated in category order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;

using Xamarin.Forms;
using Path = System.IO.Path;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;

namespace SF3Patcher.Views
{
    public partial class MainPage : ContentPage
    {

        /// <summary>
        /// Builds the patch list for one disc version: drive.product and drive.version name the
        /// subfolders a patch must hold files in.
        /// Returns only the entries still enabled after the user's optional customization.
        /// </summary>
        private List<ListBoxModel> PreparePatches((DriveInfo drive, string product, string version) drive)
        {
            // Directory.GetDirectories throws if the Patches folder is missing, so it must exist.
            // Custom Mods is checked with Exists first, which makes it optional.
            string patchesDir = Path.Combine(Directory.GetCurrentDirectory(), "Patches");
            string[] patchFolders = Directory.GetDirectories(patchesDir);
            string modsDir = Path.Combine(Directory.GetCurrentDirectory(), "Custom Mods");
            if (Directory.Exists(modsDir))
                patchFolders = patchFolders.Concat(Directory.GetDirectories(modsDir)).ToArray();

            // Each list holds one metadata category. A category other than general, bugfixes, qol
            // or mods (compared case-insensitively) matches no branch, so that patch is skipped
            // without an error.
            List<ListBoxModel> generalList = new(), bugfixesList = new(), QOLList = new(), modsList = new();
            foreach (string patchFolder in patchFolders)
            {
                string metadataFile = Path.Combine(patchFolder, "metadata.json");
                bool hasProductFolder = Directory.Exists(Path.Combine(patchFolder, drive.product));
                bool hasVersionFolder = Directory.Exists(Path.Combine(patchFolder, drive.product, drive.version));
                // A patch counts only if its product folder or the version folder inside it holds
                // at least one file directly; files in deeper subfolders are not counted here.
                bool hasProductFile = hasProductFolder && Directory.GetFiles(Path.Combine(patchFolder, drive.product)).Length != 0;
                // The version folder sits inside the product folder, so a version file only counts
                // when both folders exist.
                bool hasVersionFile = hasVersionFolder && Directory.GetFiles(Path.Combine(patchFolder, drive.product, drive.version)).Length != 0;
                bool hasFilesToPatch = hasProductFile || hasVersionFile;
                
                if (File.Exists(metadataFile) && hasFilesToPatch)// Json file with the metadata is optional. If it doesn't have it then you can't select it or disable it
                {
                    try
                    {
                        // The metadata is read dynamically. A missing or misspelled category makes
                        // the ToString call fail, and that lands in the catch below. A missing
                        // priority falls back to 9999, which sorts the patch after any patch with
                        // a smaller priority.
                        dynamic data = JsonConvert.DeserializeObject(File.ReadAllText(metadataFile));
                        if (data.category.ToString().ToLower() == "general")
                            generalList.Add(new()
                            {
                                Text = data.text,
                                Description = data.desc,
                                Enabled = data.enabled,
                                Path = patchFolder,
                                Priority = data.priority ?? 9999
                            });

                        if (data.category.ToString().ToLower() == "bugfixes")
                            bugfixesList.Add(new()
                            {
                                Text = data.text,
                                Description = data.desc,
                                Enabled = data.enabled,
                                Path = patchFolder,
                                Priority = data.priority ?? 9999
                            });

                        if (data.category.ToString().ToLower() == "qol")
                            QOLList.Add(new()
                            {
                                Text = data.text,
                                Description = data.desc,
                                Enabled = data.enabled,
                                Path = patchFolder,
                                Priority = data.priority ?? 9999
                            });

                        if (data.category.ToString().ToLower() == "mods")
                            modsList.Add(new()
                            {
                                Text = data.text,
                                Description = data.desc,
                                Enabled = data.enabled,
                                Path = patchFolder,
                                Priority = data.priority ?? 9999
                            });
                    }
                    catch (Exception patchCrash)
                    {
                        // The first malformed metadata file aborts the whole preparation. The
                        // message names the patch folder and keeps the original error as the inner
                        // exception.
                        throw new Exception("Error with patch file:" + Path.GetFileName(patchFolder), patchCrash);
                    }
                }
            }
            // List.Sort is not stable, so patches with equal priority, such as two without a
            // priority (both 9999), may come out in either order.
            generalList.Sort((x, y) => x.Priority.CompareTo(y.Priority));
            bugfixesList.Sort((x, y) => x.Priority.CompareTo(y.Priority));
            QOLList.Sort((x, y) => x.Priority.CompareTo(y.Priority));
            modsList.Sort((x, y) => x.Priority.CompareTo(y.Priority));

            // Setup the checklists
            ListBox.Setup(generalList, bugfixesList, QOLList, modsList, drive.product, drive.version);

            // check for error patchers
            if (ListBox.ErrorCheck())
            {
                // A conflict skips the yes/no question and goes straight to the customization
                // dialog, so the user is made to resolve it.
                Message("Conflicting entries have been found.\n Please customize the patch to remove the confict.", MessageType.Error);
                ListBoxMessage();
            }
            else if (InputMessage("Would you like to \ncustomize the patch?\n(May contain spoilers.)"))
            {
                ListBoxMessage();
            }

            // Enabled is read only after the dialogs, so changes made to these same entry objects
            // during customization are reflected. The result runs general, then bugfixes, then
            // QOL, then mods, each in ascending priority. If nothing is enabled, an empty list is
            // returned.
            return generalList.Where(m => m.Enabled).Concat(bugfixesList.Where(m => m.Enabled)).Concat(QOLList.Where(m => m.Enabled)).Concat(modsList.Where(m => m.Enabled)).ToList();
        }
    }
}
