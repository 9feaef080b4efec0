using System;
using System.Drawing;
using System.Windows.Forms;

namespace SyraBex.Shared
{
    /// <summary>
    /// Compute the DPI scale factor of a monitor, used to size HTML popups so the
    /// on-screen widget size matches what the CSS layout expects.
    /// </summary>
    public static class DpiScale
    {
        /// <summary>
        /// Reference DPI scale the popup CSS is authored against (125 %). On a higher-DPI
        /// monitor sizes are scaled up, on a lower-DPI monitor they are scaled down.
        /// </summary>
        private const float ReferenceScale = 1.25f;

        /// <summary>
        /// Returns the monitor DPI divided by 96, e.g. 144 DPI gives 1.5. A null screen falls back
        /// to the primary screen, and a missing primary screen or any failure gives 1.
        /// </summary>
        public static float OfScreen(Screen screen)
        {
            try
            {
                if (screen == null) screen = Screen.PrimaryScreen;
                if (screen == null) return 1f;
                Form tiny = new Form
                {
                    StartPosition = FormStartPosition.Manual,
                    ShowInTaskbar = false,
                    FormBorderStyle = FormBorderStyle.None,
                    AutoScaleMode = AutoScaleMode.None
                };
                try
                {
                    // The probe form is placed on the target screen before its handle is created,
                    // so the DPI read belongs to that monitor.
                    tiny.Location = screen.WorkingArea.Location;
                    IntPtr h = tiny.Handle;
                    float dpi = 96f;
                    using (Graphics g = tiny.CreateGraphics()) dpi = g.DpiX;
                    if (dpi <= 0) dpi = 96f;
                    return dpi / 96f;
                }
                finally
                {
                    tiny.Dispose();
                }
            }
            catch
            {
                return 1f;
            }
        }

        /// <summary>
        /// Scale a design pixel value (authored at ReferenceScale) to the actual pixel size
        /// on a monitor with the given DPI scale.
        /// </summary>
        public static int Px(int design, float scale)
        {
            // Example: design 100 at scale 1.5 gives round(100 * 1.5 / 1.25) = 120; at scale 1.0
            // it gives 80.
            return (int)System.Math.Round(design * scale / ReferenceScale);
        }
    }
}
