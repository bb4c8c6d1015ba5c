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
        [Fact]
        public void ShowsTheLaunchSettingsAndCancelEndsWithoutAWindow()
        {
            var dir = PlayerProcess.NewFolder("demo.lua", "", "launcher.txt", "LaunchButtonText = Go\n");
            using (var bitmap = new Bitmap(5, 3))
                bitmap.Save(Path.Combine(dir, "splash.png"), ImageFormat.Png);
            string button = null, resolutions = null;
            Size? splash = null;
            bool? fullscreen = null;
            var previousDirectory = Environment.CurrentDirectory;
            try
            {
                var code = WhileShown(dialog =>
                {
                    button = dialog.AcceptButton is Button launch ? launch.Text : null;
                    splash = Find<PictureBox>(dialog).Single().Image.Size;
                    fullscreen = Find<CheckBox>(dialog).Single().Checked;
                    resolutions = string.Join(", ", Find<ComboBox>(dialog).Last().Items.Cast<string>().Take(2));
                    ((Button)dialog.CancelButton).PerformClick();
                }, () =>
                {
                    using (var demo = new Demo())
                        return demo.Init(new[] { "-w", "-dim", "800", "600", Path.Combine(dir, "demo.lua") }) ? demo.Run() : -1;
                });

                var screen = Screen.PrimaryScreen.Bounds.Size;
                Assert.Equal(0, code);
                Assert.Equal("Go", button);
                Assert.Equal(new Size(5, 3), splash);
                Assert.False(fullscreen);
                Assert.Equal($"800 x 600, {screen.Width} x {screen.Height}", resolutions);
                Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), form => form.Visible);
            }
            finally
            {
                Environment.CurrentDirectory = previousDirectory;
            }
        }

        [Fact]
        public void ChoosingADisplayMovesTheResolutionToItsFirst()
        {
            var model = new LaunchDialogViewModel(Displays());

            Assert.Same(model.AllDisplays[0], model.SelectedDisplay);
            Assert.Equal(new Size(1920, 1080), model.SelectedResolution);
            Assert.Equal("Launch", model.LaunchButtonText);
            model.SelectedDisplay = model.AllDisplays[1];
            Assert.Equal(new Size(800, 600), model.SelectedResolution);
        }

        [Fact]
        public void LaunchWritesTheChoicesBackAndClosingReturnsFalse()
        {
            var model = new LaunchDialogViewModel(Displays()) { DemoTitle = "Demo", Fullscreen = true };
            string refilled = null;
            bool? ticked = null;

            var launched = WhileShown(dialog =>
            {
                var combos = Find<ComboBox>(dialog).ToList();
                combos[0].SelectedIndex = 1;
                refilled = string.Join(", ", combos[1].Items.Cast<string>());
                combos[1].SelectedIndex = 1;
                var fullscreen = Find<CheckBox>(dialog).Single();
                ticked = fullscreen.Checked;
                fullscreen.Checked = false;
                ((Button)dialog.AcceptButton).PerformClick();
            }, () => new LaunchDialog { DataContext = model }.ShowDialog());

            Assert.True(launched);
            Assert.Equal("800 x 600, 400 x 300", refilled);
            Assert.Same(model.AllDisplays[1], model.SelectedDisplay);
            Assert.Equal(new Size(400, 300), model.SelectedResolution);
            Assert.True(ticked);
            Assert.False(model.Fullscreen);
            Assert.False(WhileShown(dialog => dialog.Close(), () => new LaunchDialog { DataContext = model }.ShowDialog()));
        }

        /// <summary>
        /// A lazy sequence, as Demo.GetDisplays gives, of two screens with two resolutions each.
        /// </summary>
        static IEnumerable<DisplayInformation> Displays()
        {
            foreach (var size in new[] { new Size(1920, 1080), new Size(800, 600) })
                yield return new DisplayInformation
                {
                    DisplayInfo = new DisplayInfo { ScreenArea = new RECT { right = size.Width, bottom = size.Height } },
                    Resolutions = new List<Size> { size, new Size(size.Width / 2, size.Height / 2) },
                };
        }

        /// <summary>
        /// Runs show; once a LaunchDialog is open, act gets it on the UI loop.
        /// </summary>
        static T WhileShown<T>(Action<LaunchDialog> act, Func<T> show)
        {
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    var dialog = Application.OpenForms.OfType<LaunchDialog>().FirstOrDefault(form => form.Visible);
                    if (dialog != null)
                    {
                        timer.Stop();
                        act(dialog);
                    }
                };
                timer.Start();
                return show();
            }
        }

        static IEnumerable<T> Find<T>(Control parent) where T : Control
        {
            return parent.Controls.Cast<Control>().SelectMany(c => c is T t ? new[] { t } : Find<T>(c));
        }
    }
}
