/*
 * Checks that the copy icon, which the example uses on its button, loads at 16 × 16.
 */
using System.Drawing;
using Nameplates.Properties;
using Xunit;

namespace Nameplates.Tests
{
    public class ResourcesTests
    {
        [Fact]
        public void Copy_LoadsAs16By16Bitmap()
        {
            Assert.Equal(new Size(16, 16), Resources.copy.Size);
        }
    }
}
