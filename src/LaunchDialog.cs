/*
 * Builds a modal settings form from the view model and copies the user's choices back into it.
 * ShowDialog lays out the controls, fills the display list, and choosing a display refills the
 * resolution list through an event handler. The model is read when the dialog opens and written
 * only in the launch button's click handler, so cancelling leaves it as it was.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Syvidor.Daltavia.Stubble
{
    /// <summary>
    /// Lets the user pick display, resolution and fullscreen before the demo starts. The layout
    /// is built from DataContext when the dialog is shown, and the choices are written back to it
    /// only on launch.
    /// </summary>
    class LaunchDialog : Form
    {
        public LaunchDialogViewModel DataContext { get; set; }

        /// <summary>
        /// True when the user launches; false when the dialog is cancelled or closed.
        /// </summary>
        public new bool? ShowDialog()
        {
            // DataContext must be set before calling ShowDialog; every setting below is read from
            // it.
            var model = DataContext;
            Text = model.DemoTitle;
            if (model.ApplicationIcon != null)
            {
                Icon = model.ApplicationIcon;
            }
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true };
            if (model.SplashStream != null)
            {
                panel.Controls.Add(new PictureBox { Image = Image.FromStream(model.SplashStream), SizeMode = PictureBoxSizeMode.AutoSize });
            }
            var displays = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
            var resolutions = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
            var fullscreen = new CheckBox { Text = "Fullscreen", Checked = model.Fullscreen, AutoSize = true };
            var launch = new Button { Text = model.LaunchButtonText, DialogResult = DialogResult.OK, AutoSize = true };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
            var buttons = new FlowLayoutPanel { AutoSize = true };
            buttons.Controls.AddRange(new Control[] { launch, cancel });
            panel.Controls.AddRange(new Control[] { displays, resolutions, fullscreen, buttons, new Label { Text = model.Copyright, AutoSize = true } });
            Controls.Add(panel);
            AcceptButton = launch;
            CancelButton = cancel;

            foreach (var display in model.AllDisplays)
            {
                // Displays are numbered from one in list order, so the second 1920x1080 screen
                // shows as "Display 2 (1920x1080)" and each combo index matches AllDisplays.
                displays.Items.Add($"Display {displays.Items.Count + 1} ({display.DisplayInfo.ScreenWidth}x{display.DisplayInfo.ScreenHeight})");
            }
            // Refills the resolutions with the chosen display's list, its first one selected.
            displays.SelectedIndexChanged += (s, e) =>
            {
                resolutions.Items.Clear();
                foreach (var size in model.AllDisplays[displays.SelectedIndex].Resolutions)
                {
                    resolutions.Items.Add($"{size.Width} x {size.Height}");
                }
                resolutions.SelectedIndex = 0;
            };
            // The handler is attached before this line so that this assignment fires it and fills
            // the resolutions before the dialog appears.
            displays.SelectedIndex = model.AllDisplays.IndexOf(model.SelectedDisplay);

            launch.Click += (s, e) =>
            {
                model.SelectedDisplay = model.AllDisplays[displays.SelectedIndex];
                // Assigning SelectedDisplay resets SelectedResolution to that display's first
                // size, so the resolution has to be set after it.
                model.SelectedResolution = model.SelectedDisplay.Resolutions[resolutions.SelectedIndex];
                model.Fullscreen = fullscreen.Checked;
            };

            // Closing the window any way other than launching yields false, and null is never
            // returned.
            return base.ShowDialog() == DialogResult.OK;
        }
    }
}
