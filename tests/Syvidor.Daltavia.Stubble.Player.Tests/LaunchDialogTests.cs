/*
 * Tests the launch settings dialog in two ways. One runs the player's Main in-process and cancels
 * the dialog it shows; the other shows LaunchDialog directly over a LaunchDialogViewModel built
 * from two made-up displays. OnceShown polls the open forms on the UI timer until a visible dialog
 * appears, then acts on it once while ShowDialog or Main's modal loop is running. Find walks the
 * control tree so the tests can read and set the dialog's boxes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static Platform.Windows.EnumerateDisplays;

namespace Syvidor.Daltavia.Stubble.Tests
{
    /// <summary>
    /// The launch settings dialog, shown in-process and driven from a timer.
    /// </summary>
    public class LaunchDialogTests
    {
        /// <summary>
        /// Runs the player's Main here, which makes it the entry assembly as when a user starts it.
        /// </summary>
        [Fact]
        public void ShowsTheLaunchSettingsAndCancelEndsWithoutAWindow()
        {
            // launcher.txt overrides the button text, and the 5×3 splash.png beside the script is
            // expected to appear in the picture box.
            var dir = PlayerProcess.NewFolder("demo.lua", "", "launcher.txt", "LaunchButtonText = Go\n");
            using (var bitmap = new Bitmap(5, 3))
                bitmap.Save(Path.Combine(dir, "splash.png"), ImageFormat.Png);
            string seen = null;
            var previousDirectory = Environment.CurrentDirectory;
            try
            {
                int code;
                using (OnceShown(dialog =>
                {
                    // Collects the accept button's text, the splash size, the fullscreen box's
                    // state and the first item of the last combo box, then cancels.
                    seen = string.Join(", ", new object[]
                    {
                        ((Button)dialog.AcceptButton).Text,
                        Find<PictureBox>(dialog).Single().Image.Size,
                        Find<CheckBox>(dialog).Single().Checked,
                        Find<ComboBox>(dialog).Last().Items[0],
                    });
                    ((Button)dialog.CancelButton).PerformClick();
                }))
                    code = AppDomain.CurrentDomain.ExecuteAssemblyByName("Syvidor.Daltavia.Stubble.Player", "-w", Path.Combine(dir, "demo.lua"));

                var screen = Screen.PrimaryScreen.Bounds.Size;
                Assert.Equal(0, code);
                // With -w the fullscreen box is unticked, and the first resolution listed is the
                // primary screen's size.
                Assert.Equal($"Go, {{Width=5, Height=3}}, False, {screen.Width} x {screen.Height}", seen);
                // Cancel must leave no visible window behind.
                Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), form => form.Visible);
            }
            finally
            {
                // The process-wide current directory is put back whatever the run did to it.
                Environment.CurrentDirectory = previousDirectory;
            }
        }

        [Fact]
        public void ChoosingADisplayMovesTheResolutionToItsFirst()
        {
            // Displays() makes new objects on each enumeration, so Assert.Same passes only if the
            // model keeps the items it enumerated.
            var model = new LaunchDialogViewModel(Displays());

            Assert.Same(model.AllDisplays[0], model.SelectedDisplay);
            // The first display's first resolution, 1920x1080, is chosen at start, and the button
            // text defaults to Launch.
            Assert.Equal(new Size(1920, 1080), model.SelectedResolution);
            Assert.Equal("Launch", model.LaunchButtonText);
            model.SelectedDisplay = model.AllDisplays[1];
            // Picking the second display resets the resolution to that display's first entry.
            Assert.Equal(new Size(800, 600), model.SelectedResolution);
        }

        [Fact]
        public void LaunchWritesTheChoicesBackAndClosingReturnsFalse()
        {
            var model = new LaunchDialogViewModel(Displays()) { Fullscreen = true };
            string refilled = null;
            bool? ticked = null;

            bool? launched;
            using (OnceShown(dialog =>
            {
                // The combos come in control-tree order: the display box first, then the
                // resolution box, which is refilled when the display changes.
                var combos = Find<ComboBox>(dialog).ToList();
                combos[0].SelectedIndex = 1;
                refilled = string.Join(", ", combos[1].Items.Cast<string>());
                combos[1].SelectedIndex = 1;
                var fullscreen = Find<CheckBox>(dialog).Single();
                ticked = fullscreen.Checked;
                fullscreen.Checked = false;
                ((Button)dialog.AcceptButton).PerformClick();
            }))
                launched = new LaunchDialog { DataContext = model }.ShowDialog();

            // Accept returns true and writes display 1, its second resolution of 400x300 and the
            // cleared fullscreen box into the model.
            Assert.True(launched);
            Assert.Equal("800 x 600, 400 x 300", refilled);
            Assert.Same(model.AllDisplays[1], model.SelectedDisplay);
            Assert.Equal(new Size(400, 300), model.SelectedResolution);
            Assert.True(ticked);
            Assert.False(model.Fullscreen);
            // Closing the dialog without accepting makes ShowDialog return false.
            using (OnceShown(dialog => dialog.Close()))
                Assert.False(new LaunchDialog { DataContext = model }.ShowDialog());
        }

        /// <summary>
        /// A lazy sequence, as Demo.GetDisplays gives, of two screens with two resolutions each.
        /// </summary>
        static IEnumerable<DisplayInformation> Displays()
        {
            // Each display offers its full size and half of it, for example 1920x1080 and 960x540.
            // Only right and bottom of the screen area are set, so it starts at 0,0.
            foreach (var size in new[] { new Size(1920, 1080), new Size(800, 600) })
                yield return new DisplayInformation
                {
                    DisplayInfo = new DisplayInfo { ScreenArea = new RECT { right = size.Width, bottom = size.Height } },
                    Resolutions = new List<Size> { size, new Size(size.Width / 2, size.Height / 2) },
                };
        }

        /// <summary>
        /// A started timer that hands the first visible LaunchDialog to act on the UI loop.
        /// </summary>
        static Timer OnceShown(Action<LaunchDialog> act)
        {
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                var dialog = Application.OpenForms.OfType<LaunchDialog>().FirstOrDefault(form => form.Visible);
                if (dialog != null)
                {
                    // Stopping first keeps act from running again on later ticks while the dialog
                    // is still open.
                    timer.Stop();
                    act(dialog);
                }
            };
            timer.Start();
            // Returned already running, so the caller's using disposes it.
            return timer;
        }

        static IEnumerable<T> Find<T>(Control parent) where T : Control
        {
            // Searches depth-first in Controls order; a match's own children are not searched.
            return parent.Controls.Cast<Control>().SelectMany(c => c is T t ? new[] { t } : Find<T>(c));
        }
    }
}
