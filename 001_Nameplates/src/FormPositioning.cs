using System.Drawing;
using System.Windows.Forms;

namespace Nameplates
{
    /// <summary>
    /// Provides helpers to position a form relative to a specific button or control.
    /// </summary>
    public static class FormPositioning
    {
        /// <summary>
        /// Position formToPosition next to the given button (prefers right; left when preferRight is false).
        /// Falls back to the other side, below, above, or centered within the screen working area as needed.
        /// </summary>
        public static void PositionFormRelativeToButton(Form formToPosition, Control button, int gap = 1, bool preferRight = true)
        {
            if (formToPosition == null || button == null)
            {
                return;
            }

            // The working area of the button's own monitor, which leaves out the taskbar.
            Screen screen = Screen.FromControl(button);
            Rectangle working = screen.WorkingArea;

            Rectangle btnScreenRect = button.RectangleToScreen(button.ClientRectangle);

            // Tried in this order, and the first rectangle lying wholly inside the working area
            // wins. The last one sits left of the button, with its bottom edge gap pixels above
            // the button's bottom.
            var candidates = new[]
            {
                ("Right", new Rectangle(btnScreenRect.Right + gap, btnScreenRect.Top, formToPosition.Width, formToPosition.Height)),
                ("Left", new Rectangle(btnScreenRect.Left - gap - formToPosition.Width, btnScreenRect.Top, formToPosition.Width, formToPosition.Height)),
                ("Bottom", new Rectangle(btnScreenRect.Left, btnScreenRect.Bottom + gap, formToPosition.Width, formToPosition.Height)),
                ("Top", new Rectangle(btnScreenRect.Left, btnScreenRect.Top - gap - formToPosition.Height, formToPosition.Width, formToPosition.Height)),
                ("Above", new Rectangle(btnScreenRect.Left - gap - formToPosition.Width, btnScreenRect.Bottom - gap - formToPosition.Height, formToPosition.Width, formToPosition.Height)),
            };
            if (!preferRight)
            {
                (candidates[0], candidates[1]) = (candidates[1], candidates[0]);
            }

            Rectangle? fits = null;
            foreach (var c in candidates)
            {
                if (working.Contains(c.Item2))
                {
                    fits = c.Item2;
                    break;
                }
            }

            Point target;
            if (fits != null)
            {
                target = fits.Value.Location;
            }
            else
            {
                // fallback: center on working area
                target = new Point(
                    working.Left + (working.Width - formToPosition.Width) / 2,
                    working.Top + (working.Height - formToPosition.Height) / 2);

                // nudge below button if reasonable
                if (target.Y < btnScreenRect.Bottom + 40)
                {
                    target.Y = btnScreenRect.Bottom + 60; // small gap below the button
                    if (target.Y + formToPosition.Height > working.Bottom)
                    {
                        target.Y = working.Bottom - formToPosition.Height - 8;
                    }
                }
            }

            // Final clamping to screen working area
            target.X = Clamp(target.X, working.Left, working.Right - formToPosition.Width);
            target.Y = Clamp(target.Y, working.Top, working.Bottom - formToPosition.Height);

            formToPosition.Location = target;
            // Manual start position makes the form open at the Location set here.
            formToPosition.StartPosition = FormStartPosition.Manual;
        }

        private static int Clamp(int value, int min, int max)
        {
            if (value < min)
            {
                return min;
            }

            if (value > max)
            {
                return max;
            }

            return value;
        }
    }
}
