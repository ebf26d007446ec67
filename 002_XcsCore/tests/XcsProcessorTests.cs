/*
 * Tests XcsProcessor.Process end to end. Each run writes an .xcs JSON project and an SVG into a
 * temporary directory, calls the processor and parses the output file back. The project always has
 * canvas c1 with a red "#fe0002" layer, and each test splices in its own displays and device JSON.
 * The tests cover fitting the drawing into the red frame, SVG transforms, sorting paths by colour,
 * copying laser settings and failing on an SVG with no path.
 */
using System.Text.Json.Nodes;
using XcsCore;
using Xunit;

namespace XcsCore.Tests;

public class XcsProcessorTests : IDisposable
{
    /// <summary>
    /// The red layer entry placed in layerData, with order 1.
    /// </summary>
    const string RedLayer = """ "#fe0002": { "name": "#fe0002", "order": 1, "visible": true } """;
    /// <summary>
    /// A red-stroked 100 × 100 square that serves as the frame.
    /// </summary>
    const string RedFrame = """<path d="M0,0 H100 V100 H0 Z" fill="none" stroke="#ff0000"/>""";
    /// <summary>
    /// 100 mm across 100 units, so one unit is 1 mm.
    /// </summary>
    const string Square = """width="100mm" viewBox="0 0 100 100" """;

    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own directory, which
    /// Dispose removes.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("xcs").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    static string Display(string id, string tag, double x, double y, double w, double h, double angle = 0) =>
        $$"""{"id":"{{id}}","layerTag":"{{tag}}","x":{{x}},"y":{{y}},"width":{{w}},"height":{{h}},"angle":{{angle}}}""";

    /// <summary>
    /// Builds the device section: data.value holds [canvasId, {displays: {value: [[id, config],
    /// ...]}}]. The triple-$ string keeps single and double braces literal.
    /// </summary>
    static string Config(params (string id, string cfg)[] entries) =>
        $$$"""{"data":{"value":[["c1",{"displays":{"value":[{{{string.Join(",", entries.Select(e => $"[\"{e.id}\",{e.cfg}]"))}}}]}}]]}}""";

    (string summary, JsonObject root) Run(string displays, string svgBody, string svgSize = Square,
        string device = "null")
    {
        string xcs = Path.Combine(dir, "in.xcs"), svg = Path.Combine(dir, "in.svg"), output = Path.Combine(dir, "out.xcs");
        // The displays text starts with its own comma, so passing "" leaves out the displays key.
        File.WriteAllText(xcs, $$"""{"canvasId":"c1","canvas":[{"layerData":{{{RedLayer}}}{{displays}}}],"device":{{device}}}""");
        File.WriteAllText(svg, $"""<svg xmlns="http://www.w3.org/2000/svg" {svgSize}>{svgBody}</svg>""");
        string summary = XcsProcessor.Process(xcs, svg, output);
        return (summary, JsonNode.Parse(File.ReadAllText(output))!.AsObject());
    }

    static JsonArray Displays(JsonObject root) => root["canvas"]![0]!["displays"]!.AsArray();

    /// <summary>
    /// New displays are the ones of type "PATH".
    /// </summary>
    static List<JsonNode> NewDisplays(JsonObject root) =>
        Displays(root).Where(d => (string?)d!["type"] == "PATH").ToList()!;

    /// <summary>
    /// Reads the display configs of the first canvas entry in the device section.
    /// </summary>
    static JsonArray ConfigPairs(JsonObject root) =>
        root["device"]!["data"]!["value"]![0]![1]!["displays"]!["value"]!.AsArray();

    /// <summary>
    /// Finds a config by display id, or gives null when there is none.
    /// </summary>
    static JsonNode? ConfigOf(JsonObject root, JsonNode display) =>
        ConfigPairs(root).FirstOrDefault(p => (string?)p![0] == (string?)display["id"])?[1];

    static void AssertBox(JsonNode d, double x, double y, double w, double h)
    {
        Assert.Equal(x, (double)d["x"]!, 6);
        Assert.Equal(y, (double)d["y"]!, 6);
        Assert.Equal(w, (double)d["width"]!, 6);
        Assert.Equal(h, (double)d["height"]!, 6);
    }

    [Fact]
    public void Process_PlacesBlackPathsInTheRedFrameAndReplacesTheBlackDisplays()
    {
        var (summary, root) = Run(
            $",\"displays\":[{Display("frame", "#fe0002", 10, 20, 100, 50)},{Display("old", "#000000", 40, 45, 60, 20)}]",
            """
            <path d="M0,0 H200 V100 H0 Z" fill="none" stroke="#ff0000"/>
            <path d="M40,20 L120,20 L120,60 L40,60 Z" fill="#000000"/>
            <path d="M150,70 L190,90" fill="none" stroke="#0000ff"/>
            """,
            """width="200mm" viewBox="0 0 200 100" """,
            Config(("frame", """{"processIgnore":true}"""), ("old", """{"processingType":"VECTOR_CUTTING","power":50}""")));

        // Red frame 200 × 100 mm onto the 100 × 50 mm display: scale 0.5 from (10, 20).
        Assert.StartsWith("Done!  1 path(s)", summary);
        var added = Assert.Single(NewDisplays(root));
        // The black rectangle (40,20)-(120,60) scaled by 0.5 from (10,20) gives x = 10 + 40 × 0.5
        // = 30, y = 20 + 20 × 0.5 = 30, and a size of 80 × 0.5 by 40 × 0.5. The blue path adds
        // nothing.
        AssertBox(added, 30, 30, 40, 20);
        // The old black display is gone, the frame is kept and the new one is appended.
        Assert.Equal(["frame", (string)added["id"]!], Displays(root).Select(d => (string)d!["id"]!));
        var config = ConfigOf(root, added)!;
        // The settings come from the removed "old" display. isFill is false here with
        // VECTOR_CUTTING and true with FILL_VECTOR_ENGRAVING below.
        Assert.Equal(50, (int)config["power"]!);
        Assert.False((bool)config["isFill"]!);
    }

    [Fact]
    public void Transforms_MoveTheBounds()
    {
        var (_, root) = Run(
            $",\"displays\":[{Display("frame", "#fe0002", 0, 0, 100, 100)}]",
            RedFrame + """
            <path d="M0,0 L10,10" transform="translate(10,20)"/>
            <path d="M5,5 L10,10" transform="scale(2,3)"/>
            <path d="M10,0 L20,10" transform="rotate(90)"/>
            <path d="M0,0 L1,1" transform="matrix(1,0,0,1,5,6)"/>
            <g transform="translate(10,0)"><g transform="scale(2)"><path d="M1,1 L2,2"/></g></g>
            <path d="M0,0 Q10,10 20,0 T40,0" transform="translate(10,0)"/>
            """);

        var added = NewDisplays(root);
        // (0,0)-(10,10) moved by (10,20).
        AssertBox(added[0], 10, 20, 10, 10);
        // (5,5)-(10,10) scaled by (2,3) gives (10,15)-(20,30).
        AssertBox(added[1], 10, 15, 10, 15);
        // A 90° turn maps (x,y) to (-y,x): (10,0) goes to (0,10) and (20,10) to (-10,20).
        AssertBox(added[2], -10, 10, 10, 10);
        AssertBox(added[3], 5, 6, 1, 1);
        // The inner scale acts first: (1,1)-(2,2) becomes (2,2)-(4,4), then moves right by 10.
        AssertBox(added[4], 12, 2, 2, 2);
        // The control point and the T endpoint move too, and the path is written back without
        // spaces after the commands.
        Assert.Equal("M10,0Q20,10 30,0T50,0", (string)added[5]["dPath"]!);
    }

    [Fact]
    public void Frame_ComesFromTheViewBoxTheDefaultOrTheRotatedDisplay()
    {
        // No red path: the viewBox (50,0 200 × 100 at 0.5 mm a unit) is stretched onto the frame.
        var (_, root) = Run(
            $",\"displays\":[{Display("frame", "#fe0002", 10, 20, 200, 50)}]",
            """<path d="M150,50 L250,100"/>""",
            """width="100mm" viewBox="50 0 200 100" """);
        // The viewBox is 100 × 50 mm on a 200 × 50 display: one unit is 1 mm across and 0.5 mm
        // down. So x = 10 + (150 - 50) = 110 and y = 20 + 50 × 0.5 = 45.
        AssertBox(NewDisplays(root)[0], 110, 45, 100, 25);

        // No displays at all: the 20, 20, 100 × 100 frame.
        (_, root) = Run("", RedFrame + """<path d="M10,10 L20,30"/>""");
        // A 100 × 100 mm frame on 100 × 100 gives scale 1, so the path simply moves by (20,20).
        AssertBox(NewDisplays(root)[0], 30, 30, 10, 20);

        // A red display 100 × 50 turned 90° about its top-left corner spans (-50,0)-(0,100).
        (_, root) = Run(
            $",\"displays\":[{Display("frame", "#fe0002", 0, 0, 100, 50, 90)}]",
            RedFrame + """<path d="M0,0 L100,100"/>""");
        // The 100 × 100 mm frame maps onto 50 × 100, giving a scale of 0.5 across and 1 down.
        AssertBox(NewDisplays(root)[0], -50, 0, 50, 100);
    }

    [Fact]
    public void Colours_ClassifyPathsOntoTheBlackLayer()
    {
        var (_, root) = Run(
            $",\"displays\":[{Display("frame", "#fe0002", 0, 0, 100, 100)}]",
            RedFrame + """
            <path d="M0,0 L90,90" fill="#0000ff" stroke="#000000"/>
            <path d="M10,10 L20,20" fill="#000000" stroke="#ff0000"/>
            <path d="M30,30 L40,40"/>
            <path d="M50,50 L60,60" style="fill:none;stroke:#00ff00"/>
            <path d="M70,70 L80,80" fill="none"/>
            <defs><clipPath><path d="M0,0 L500,500"/></clipPath></defs>
            """);

        // The blue-filled path is dropped though its stroke is black; the red stroke does not make
        // a frame since the fill is black. A path with no paint and one in defs are not drawn.
        var added = NewDisplays(root);
        // The red frame path is not counted among the new displays.
        Assert.Equal(3, added.Count);
        AssertBox(added[0], 10, 10, 10, 10);
        Assert.All(added, d =>
        {
            Assert.Equal("#000000", (string)d["layerTag"]!);
            // New displays are filled, not stroked.
            Assert.True((bool)d["fill"]!["visible"]!);
            Assert.False((bool)d["stroke"]!["visible"]!);
        });
        // The black layer is added after the red one.
        Assert.Equal(2, (int)root["canvas"]![0]!["layerData"]!["#000000"]!["order"]!);
    }

    [Fact]
    public void LaserConfig_CopiesTheFirstRemovedConfigNotIgnored()
    {
        // Both black displays will be removed and their configs looked at in order.
        string displays = $",\"displays\":[{Display("frame", "#fe0002", 0, 0, 100, 100)}," +
            $"{Display("ignored", "#000000", 0, 0, 1, 1)},{Display("engraved", "#000000", 0, 0, 1, 1)}]";
        string svg = RedFrame + """<path d="M10,10 L20,20"/><path d="M30,30 L40,40"/>""";
        var (_, root) = Run(displays, svg, device: Config(
            ("frame", """{"power":100}"""),
            ("ignored", """{"processingType":"VECTOR_CUTTING","processIgnore":true}"""),
            ("engraved", """{"processingType":"FILL_VECTOR_ENGRAVING","processIgnore":false,"power":30}""")));

        // Frame plus two new configs; the configs of the removed displays are gone.
        Assert.Equal(3, ConfigPairs(root).Count);
        Assert.Equal(100, (int)ConfigOf(root, Displays(root)[0]!)!["power"]!);
        Assert.All(NewDisplays(root), d =>
        {
            var cfg = ConfigOf(root, d)!;
            // The settings come from "engraved": the first removed config, "ignored", is skipped
            // because processIgnore is true.
            Assert.Equal(30, (int)cfg["power"]!);
            Assert.True((bool)cfg["isFill"]!);
            Assert.False((bool)cfg["processIgnore"]!);
        });

        // A device section of another shape is skipped, and the displays are still written.
        (_, root) = Run(displays, svg, device: """{"data":{"value":"not a list"}}""");
        Assert.Equal(2, NewDisplays(root).Count);
        Assert.Equal("not a list", (string)root["device"]!["data"]!["value"]!);
    }

    [Fact]
    public void Process_ThrowsAndWritesNothingWhenTheSvgHasNoPath()
    {
        File.WriteAllText(Path.Combine(dir, "in.xcs"), """{"canvas":[{"layerData":{}}]}""");
        File.WriteAllText(Path.Combine(dir, "in.svg"), """<svg xmlns="http://www.w3.org/2000/svg"><rect width="5" height="5"/></svg>""");
        string output = Path.Combine(dir, "out.xcs");

        // The rect is not a path, so the processor finds nothing to draw.
        Assert.Throws<InvalidOperationException>(() =>
            XcsProcessor.Process(Path.Combine(dir, "in.xcs"), Path.Combine(dir, "in.svg"), output));
        Assert.False(File.Exists(output));
    }
}
