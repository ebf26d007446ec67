using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace Nameplates.Tests
{
    public class FormPositioningTests
    {
        static readonly Rectangle Working = Screen.PrimaryScreen.WorkingArea;

        // Positions the form beside a 40 × 30 button shown at the given screen point, and returns
        // the button's screen rectangle.
        static Rectangle Place(Form form, int x, int y)
        {
            using (var host = new Form { StartPosition = FormStartPosition.Manual, Location = new Point(x, y), Size = new Size(60, 50) })
            {
                var button = new Button { Location = Point.Empty, Size = new Size(40, 30) };
                host.Controls.Add(button);
                host.Show();
                Application.DoEvents();
                FormPositioning.PositionFormRelativeToButton(form, button);
                return button.RectangleToScreen(button.ClientRectangle);
            }
        }

        [Fact]
        public void PositionFormRelativeToButton_PrefersRightThenLeft()
        {
            using (var form = new Form { Size = new Size(100, 80) })
            {
                var button = Place(form, Working.Left + 50, Working.Top + 50);
                Assert.Equal(new Point(button.Right + 1, button.Top), form.Location);
                Assert.Equal(FormStartPosition.Manual, form.StartPosition);

                button = Place(form, Working.Right - 60, Working.Top + 50);
                Assert.Equal(new Point(button.Left - 1 - form.Width, button.Top), form.Location);
            }
        }

        [Fact]
        public void PositionFormRelativeToButton_CentresAndClampsWhatFitsNowhere()
        {
            using (var form = new Form { Size = new Size(Working.Width - 10, Working.Height - 10) })
            {
                Place(form, Working.Left + 50, Working.Top + 50);
                // Centred 5 in from the left; the nudge below the button runs past the bottom, so
                // it is pulled back to 8 above the bottom.
                Assert.Equal(new Point(Working.Left + 5, Working.Top + 2), form.Location);
            }
        }
    }
}
