/*
 * Builds one small SVG with black and red shapes and calls RearrangeDocByColor on it. One red
 * shape is nested in a group and one path sits inside defs. The test then checks where each
 * element ends up, and that a second call on another document leaves the first one's layers as
 * they were.
 */
using Svg;
using Xunit;

namespace Nameplates.Tests
{
    public class RearrangeDocByColorTests
    {
        [Fact]
        public void RearrangeDocByColor_GathersEachColourIntoOneLayerGroup()
        {
            var doc = SvgDocument.FromSvg<SvgDocument>(
                "<svg xmlns=\"http://www.w3.org/2000/svg\">" +
                "<rect id=\"b\" fill=\"black\" width=\"1\" height=\"1\"/>" +
                "<g><circle id=\"r1\" fill=\"red\" r=\"1\"/></g>" +
                "<path id=\"r2\" fill=\"red\" d=\"M0,0 L1,1\"/>" +
                "<defs><clipPath id=\"c\"><path id=\"clip\" d=\"M0,0 L1,1\"/></clipPath></defs></svg>");

            Utils.RearrangeDocByColor(doc);

            // After the call each shape's parent is the layer group of its colour.
            SvgElement black = doc.GetElementById("b").Parent, red = doc.GetElementById("r1").Parent;
            Assert.StartsWith("layer_", black.ID);
            Assert.StartsWith("layer_", red.ID);
            // The nested circle was lifted out of its group into a top-level layer.
            Assert.Same(doc, red.Parent);
            Assert.Equal(new[] { "r1", "r2" }, new[] { red.Children[0].ID, red.Children[1].ID });
            // Black comes first in the source, so its layer comes first.
            Assert.True(doc.Children.IndexOf(black) < doc.Children.IndexOf(red));
            // A path inside a clipPath stays where it was.
            Assert.Equal("c", doc.GetElementById("clip").Parent.ID);

            var second = SvgDocument.FromSvg<SvgDocument>(
                "<svg xmlns=\"http://www.w3.org/2000/svg\"><rect id=\"b2\" fill=\"black\" width=\"1\" height=\"1\"/></svg>");
            Utils.RearrangeDocByColor(second);

            Assert.Same(second, second.GetElementById("b2").Parent.Parent);
            // The first document's black layer still holds only its own rectangle.
            Assert.Single(black.Children);
        }
    }
}
