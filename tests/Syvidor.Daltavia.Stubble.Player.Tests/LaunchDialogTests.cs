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
        /// Runs the player's Main in its own domain, where the player is the entry assembly as
        /// when a user starts it, and cancels the dialog once shown.
        /// </summary>
        [Fact]
        public void ShowsTheLaunchSettingsAndCancelEndsWithoutAWindow()
        {
            var dir = PlayerProcess.NewFolder("demo.lua", "", "launcher.txt", "LaunchButtonText = Go\n");
            using (var bitmap = new Bitmap(5, 3))
                bitmap.Save(Path.Combine(dir, "splash.png"), ImageFormat.Png);
            var previousDirectory = Environment.CurrentDirectory;
            var domain = AppDomain.CreateDomain("player", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(CancelOnceShown);
                var code = domain.ExecuteAssembly(PlayerProcess.ExePath, new[] { "-w", "-dim", "800", "600", Path.Combine(dir, "demo.lua") });
                domain.DoCallBack(() => AppDomain.CurrentDomain.SetData("open", Application.OpenForms.Cast<Form>().Count(form => form.Visible)));

                var screen = Screen.PrimaryScreen.Bounds.Size;
                Assert.Equal(0, code);
                Assert.Equal($"Go, {{Width=5, Height=3}}, False, 800 x 600, {screen.Width} x {screen.Height}", domain.GetData("seen"));
                Assert.Equal(0, domain.GetData("open"));
            }
            finally
            {
                AppDomain.Unload(domain);
                Environment.CurrentDirectory = previousDirectory;
            }
        }

        static void CancelOnceShown()
        {
            OnceShown(dialog =>
            {
                AppDomain.CurrentDomain.SetData("seen", string.Join(", ", new object[]
                {
                    dialog.AcceptButton is Button launch ? launch.Text : null,
                    Find<PictureBox>(dialog).Single().Image.Size,
                    Find<CheckBox>(dialog).Single().Checked,
                }.Concat(Find<ComboBox>(dialog).Last().Items.Cast<string>().Take(2))));
                ((Button)dialog.CancelButton).PerformClick();
            });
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

            bool? launched;
            using (OnceShown(dialog =>
            {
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

            Assert.True(launched);
            Assert.Equal("800 x 600, 400 x 300", refilled);
            Assert.Same(model.AllDisplays[1], model.SelectedDisplay);
            Assert.Equal(new Size(400, 300), model.SelectedResolution);
            Assert.True(ticked);
            Assert.False(model.Fullscreen);
            using (OnceShown(dialog => dialog.Close()))
                Assert.False(new LaunchDialog { DataContext = model }.ShowDialog());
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
                    timer.Stop();
                    act(dialog);
                }
            };
            timer.Start();
            return timer;
        }

        static IEnumerable<T> Find<T>(Control parent) where T : Control
        {
            return parent.Controls.Cast<Control>().SelectMany(c => c is T t ? new[] { t } : Find<T>(c));
        }
    }
}
