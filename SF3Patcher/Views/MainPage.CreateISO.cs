/*
 * Builds a patched disc image from a source drive and saves it with a matching cue sheet.
 * CreateISO prepares the patch list, asks where to save, hides the page graphics on the main
 * thread, and starts a looping animation that flickers the loading graphic. It then calls
 * CDTools.GenerateISO on the calling thread. The captured buildingISO flag and AbortAnimation stop
 * the flicker before the graphics come back. A failure while preparing or building adds a
 * timestamped line to errors.log beside the app and is shown as a message.
 */
using DiscUtils.Streams;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace SF3Patcher.Views {
    public partial class MainPage : ContentPage {
        /// <summary>
        /// The tuple's product and version strings form the default save name, joined by an
        /// underscore.
        /// </summary>
        private void CreateISO((DriveInfo drive, string product, string version) drive) {
            List<ListBoxModel> listBoxModels = null;
            try {
                listBoxModels = PreparePatches(drive);
            }
            catch (Exception ex) {
                string path = Path.Combine(AppContext.BaseDirectory, "errors.log");
                // The whole log is read, one line appended, and the file rewritten, so earlier
                // entries are kept.
                string[] errors = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
                errors = errors.Append($"{DateTime.Now}:{ex.Message}").ToArray();
                File.WriteAllLines(path, errors);

                Message("Failed." +
                    $"\nAn error has occured preparing patches:" +
                    $"\n{ex.Message.Replace('\\', '/')}" +
                    $"\n{ex.InnerException?.Message.Replace('\\', '/')}", 40000);
                return;
            }

            Talk("Where would you like to save?");
            MessageBox.Text = "Where would you like to save?";
            string file = methods.SaveFileDialog(drive.product + "_" + drive.version);

            MessageBox.Text = "";
            // A path that is empty once ".iso" and ".bin" are removed counts as a cancel; for
            // example "" or ".iso" returns before anything is built.
            if (string.IsNullOrEmpty(file.Replace(".iso", "").Replace(".bin", ""))) {
                return;
            }

            FadeOut();

            // The task is created unstarted, run synchronously on the main thread through the
            // dispatcher, and Wait blocks here until ShowGraphics(false) has finished there.
            Task task = new(() => ShowGraphics(false));
            Dispatcher.BeginInvokeOnMainThread(() => task.RunSynchronously());
            task.Wait();

            bool buildingISO = true;
            task = Task.Run(() => {
                Dispatcher.BeginInvokeOnMainThread(() => {
                    Random r = new();   // Keeps the 'loading' graphic visible about 70% of the time at random
                    new Animation(d => {
                        Dispatcher.BeginInvokeOnMainThread(() => {
                            // Once buildingISO is false, every later tick hides the graphic.
                            Loading.IsVisible = buildingISO && r.NextDouble() > 0.3;
                        });
                    }, 0, 1).Commit(Loading, "Loading", 500, 1, repeat: () => true);
                });
            });

            try {
                // A ".bin" name selects raw 2352-byte sectors; any other name uses 2048-byte
                // sectors.
                bool bin = file.EndsWith(".bin");
                List<byte[]> data = CDTools.GenerateISO(drive.drive, bin, listBoxModels);
                buildingISO = false;
                Loading.AbortAnimation("Loading");
                // This waits only for the Task.Run that queued the animation, not for the
                // animation itself.
                task.Wait();

                task = new Task(() => {
                    Loading.IsVisible = false;
                    ShowGraphics(true);
                });
                Dispatcher.BeginInvokeOnMainThread(() => task.RunSynchronously());
                task.Wait();
                FadeIn();
                Message("Welcome back!", 1000);

                if (data != null) {
                    CueSheet cue = new();
                    for (int track = 0; track < data.Count; track++) {
                        // The first entry is the data track and every later entry is audio.
                        Track t = new(track + 1, track == 0 ? (bin ? DataType.MODE1_2352 : DataType.MODE1_2048) : DataType.AUDIO);
                        if (track == 0) {
                            // The cue refers to the image by the part of the path after the last
                            // backslash.
                            t.DataFile = new(file.Split('\\').Last(), FileType.BINARY);
                            t.AddIndex(1, 0, 0, 0);
                        }
                        else {
                            // Both audio indexes are offsets from the data length; a 300000-sector
                            // data image puts index 0 at sector 299850 and index 1 at 300000, each
                            // address split into three bytes.
                            uint pregap = CDDrive.SectorToAddress(data[0].Length / (bin ? 2352 : 2048) - 150);
                            t.AddIndex(0, (byte)(pregap >> 16), (byte)(pregap >> 8), (byte)pregap);
                            uint index = CDDrive.SectorToAddress(data[0].Length / (bin ? 2352 : 2048));
                            t.AddIndex(1, (byte)(index >> 16), (byte)(index >> 8), (byte)index);
                        }
                        if (File.Exists(file)) {
                            File.Delete(file);
                        }
                        cue.AddTrack(t);
                    }
                    // Only data[0] and data[1] are concatenated into the single image file.
                    File.WriteAllBytes(file, data[0].Concat(data[1]).ToArray());
                    cue.SaveCue(file.Replace(".iso", ".cue").Replace(".bin", ".cue"));
                    Message("Success!" +
                        $"\nYour game was successfully patched.", 2000);
                }
                else {
                    // A null result is turned into an exception so the catch block restores the
                    // page and reports the failure.
                    throw new Exception();
                }
            }
            catch (Exception ex) {
                // The same cleanup as the success path runs here, so the page is visible again
                // before the failure message.
                buildingISO = false;
                Loading.AbortAnimation("Loading");

                task = new Task(() => {
                    Loading.IsVisible = false;
                    ShowGraphics(true);
                });
                Dispatcher.BeginInvokeOnMainThread(() => task.RunSynchronously());
                task.Wait();
                FadeIn();

                string path = Path.Combine(AppContext.BaseDirectory, "errors.log");
                string[] errors = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
                errors = errors.Append($"{DateTime.Now}:{ex.Message}").ToArray();
                File.WriteAllLines(path, errors);

                Message("Failed." +
                    $"\nAn error has occured during patching.\n" +
                    $"{ex.Message.Replace('\\', '/')}", 10000);
            }
        }
    }
}
