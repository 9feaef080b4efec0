using System.Drawing;
using System.Windows.Forms;

namespace SyraBex.Shared
{
    /// <summary>
    /// Borderless, full-screen, semi-transparent black Form shown behind a modal WebView2 popup
    /// to dim the rest of the desktop.
    /// </summary>
    public class ModalMaskForm : Form
    {
        /// <param name="opacity">0.0–1.0, default 0.65 for visible dim effect.</param>
        /// <param name="targetScreen">Screen to cover.</param>
        public ModalMaskForm(Screen targetScreen, double opacity = 0.65)
            : this(new System.Drawing.Rectangle(targetScreen.Bounds.Location, targetScreen.Bounds.Size),
                opacity)
        {
        }

        /// <summary>
        /// Covers exactly the given rectangle, in screen coordinates.
        /// </summary>
        public ModalMaskForm(Rectangle bounds, double opacity = 0.65)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            // Manual is needed, or the Location set below would be ignored when the form is shown.
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.Black;
            Opacity = opacity;

            Location = bounds.Location;
            Size = bounds.Size;

            // When opacity is 0, make every BackColor pixel fully transparent.
            if (opacity <= 0)
            {
                TransparencyKey = BackColor;
            }
        }
    }
}
