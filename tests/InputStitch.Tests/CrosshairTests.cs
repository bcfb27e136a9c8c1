/*
 * Drives CrosshairController.Apply against a real form. Enabling it must show a topmost window
 * centred on the primary screen plus the configured offset, and paint the configured colour at
 * that point. Disabling it must hide that same window. The window is found among open forms by its
 * caption and the pixel is read from the screen, so the test needs a desktop session.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace InputStitch.Tests
{
    public class CrosshairTests
    {
        [Fact]
        public void ApplyShowsTheCrosshairAtTheOffsetInItsColourAndHidesIt()
        {
            using (Form owner = new Form())
            using (CrosshairController crosshair = new CrosshairController(owner))
            {
                // A monitor that is gone falls back to the primary screen.
                CrosshairOptions options = new CrosshairOptions { Enabled = true, Style = CrosshairStyle.Square, Size = 20, Color = "#FF2000", OffsetX = 40, OffsetY = -30, MonitorDevice = "\\\\.\\DISPLAY9" };
                crosshair.Apply(options);
                Form window = Application.OpenForms.Cast<Form>().Last(f => f.Text == "InputStitch Crosshair");
                Rectangle screen = Screen.PrimaryScreen.Bounds;
                // Take a 1920x1080 primary screen at the origin: the expected centre is (960 + 40,
                // 540 - 30) = (1000, 510). The primary screen is the reference because the
                // configured monitor does not exist.
                Point center = new Point(screen.Left + screen.Width / 2 + 40, screen.Top + screen.Height / 2 - 30);
                Assert.True(window.Visible);
                Assert.True(window.TopMost);
                Assert.Equal(center, new Point(window.Left + window.Width / 2, window.Top + window.Height / 2));

                // The screen under the centre, read back once the window has painted.
                Color pixel = Color.Empty;
                using (Bitmap shot = new Bitmap(1, 1))
                using (Graphics graphics = Graphics.FromImage(shot))
                {
                    // Polls up to 100 times at 20 ms, about two seconds in all. Each pass pumps
                    // messages so the window can paint before the one-pixel screen copy, and the
                    // loop stops early once the colour matches.
                    for (int i = 0; i < 100 && pixel.ToArgb() != Color.FromArgb(0xFF, 0x20, 0).ToArgb(); i++)
                    {
                        Application.DoEvents();
                        System.Threading.Thread.Sleep(20);
                        graphics.CopyFromScreen(center, Point.Empty, new Size(1, 1));
                        pixel = shot.GetPixel(0, 0);
                    }
                }
                Assert.Equal(Color.FromArgb(0xFF, 0x20, 0).ToArgb(), pixel.ToArgb());

                options.Enabled = false;
                crosshair.Apply(options);
                // The same window object found above is hidden rather than closed, so Apply reuses
                // one window across calls.
                Assert.False(window.Visible);
            }
        }
    }
}
