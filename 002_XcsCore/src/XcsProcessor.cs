/*
 * Merges an SVG's paths into an existing JSON design file. It reads the first canvas, measures the
 * box covered by the existing displays (preferring those on the red layer), and drops each display
 * whose layer is black or missing. BuildDisplays walks the SVG tree with CollectPaths, bakes each
 * path's accumulated transform into its d string with TransformPath, measures it with PathBounds,
 * and maps it into that millimetre box, using any reddish SVG paths as the registration frame. The
 * new displays take the place of the dropped ones, and TransferLaserSettings rebuilds the
 * per-display config so that new displays copy a template. The file is then written out and a text
 * summary is returned.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace XcsCore;

public static class XcsProcessor
{
    /// <summary>
    /// Layer tags are compared case-insensitively with each display's layerTag, and ColourToLayer
    /// maps any SVG colour onto one of these two.
    /// </summary>
    private const string LayerRed = "#fe0002";
    private const string LayerBlack = "#000000";
    /// <summary>
    /// Millimetres per SVG pixel. ParseSvgLength applies it to px and unitless lengths, and
    /// BuildDisplays falls back to it when the SVG lacks a usable width and viewBox.
    /// </summary>
    private const double PxToMm = 0.26458333333333334;

    /// <summary>
    /// The input must have a canvas array with at least one item, and that item must have
    /// layerData, or a null-forgiving access throws. Throws InvalidOperationException when no
    /// usable path is found. Errors inside TransferLaserSettings are swallowed, so the file is
    /// still written without rebuilt settings.
    /// </summary>
    public static string Process(string xcsPath, string svgPath, string outputPath)
    {
        var root = JsonNode.Parse(File.ReadAllText(xcsPath)).AsObject();
        var canvasItem = root["canvas"]!.AsArray()[0]!.AsObject();
        // A missing displays array acts as empty: nothing is removed and the default box below is
        // used.
        var oldDisplays = canvasItem["displays"]?.AsArray() ?? new JsonArray();

        var keepDisplays = new List<JsonNode>();
        var removeDisplays = new List<JsonNode>();
        foreach (var d in oldDisplays)
        {
            // A display with no layerTag counts as black and is therefore removed.
            var lt = d?["layerTag"]?.GetValue<string>() ?? LayerBlack;
            if (lt.Equals(LayerBlack, StringComparison.OrdinalIgnoreCase))
                removeDisplays.Add(d!);
            else
                keepDisplays.Add(d!);
        }

        // Here a missing tag becomes an empty string, so it never matches red. When no red display
        // exists, the box comes from all displays, including the black ones about to be removed.
        var redDisplays = oldDisplays
            .Where(d => (d?["layerTag"]?.GetValue<string>() ?? "")
                .Equals(LayerRed, StringComparison.OrdinalIgnoreCase))
            .ToList();
        var refDisplays = redDisplays.Count > 0 ? redDisplays : oldDisplays.ToList();

        // Default placement in millimetres, used only when the canvas has no displays at all.
        double origX = 20, origY = 20, origW = 100, origH = 100;
        if (refDisplays.Count > 0)
        {
            // Unions the axis-aligned bounds of every reference display. For example, unrotated
            // displays at (10,10) sized 50×20 and at (70,5) sized 10×10 give x 10..80 and y 5..30.
            // That yields origX 10, origY 5, origW 70 and origH 25.
            var minLX = double.MaxValue; var minLY = double.MaxValue;
            var maxLX = double.MinValue; var maxLY = double.MinValue;
            foreach (var d in refDisplays)
            {
                double x  = d!["x"]!.GetValue<double>();
                double y  = d["y"]!.GetValue<double>();
                double w  = d["width"]!.GetValue<double>();
                double h  = d["height"]!.GetValue<double>();
                // The angle is in degrees; a missing angle means unrotated.
                double ag = d["angle"]?.GetValue<double>() ?? 0;
                VisualCorners(x, y, w, h, ag, out double lminX, out double lminY, out double lmaxX, out double lmaxY);
                minLX = Math.Min(minLX, lminX); minLY = Math.Min(minLY, lminY);
                maxLX = Math.Max(maxLX, lmaxX); maxLY = Math.Max(maxLY, lmaxY);
            }
            origX = minLX; origY = minLY; origW = maxLX - minLX; origH = maxLY - minLY;
        }

        // The SVG content is scaled and placed so that its frame fills the box measured above.
        var (newDisplays, groupData) = BuildDisplays(svgPath, origX, origY, origW, origH);
        if (newDisplays.Count == 0)
            throw new InvalidOperationException(
                "No <path> elements found in the SVG.\n" +
                "Use Inkscape → Path → Object to Path to convert all shapes first.");

        var layerData = canvasItem["layerData"]!.AsObject();
        // New layers are numbered after the existing ones. With three layers already present, the
        // first added layer gets order 4.
        int order = layerData.Count + 1;
        // ColourToLayer only returns the two layer constants, so at most two entries can be added
        // here.
        foreach (var layerId in newDisplays.Select(d => d["layerTag"]!.GetValue<string>()).Distinct())
        {
            if (layerData[layerId] == null)
                layerData[layerId] = new JsonObject
                {
                    ["name"] = layerId, ["order"] = order++, ["visible"] = true
                };
        }

        // Each node is re-parsed into a fresh copy, because a JsonNode can have only one parent
        // and the kept nodes still belong to the old displays array.
        var combined = keepDisplays
            .Select(d => JsonNode.Parse(d.ToJsonString()))
            .Concat(newDisplays.Select(d => JsonNode.Parse(JsonSerializer.Serialize(d))));
        canvasItem["displays"]   = JsonNode.Parse(JsonSerializer.Serialize(combined.ToList()));
        // The existing groupData is replaced outright by the one-group-per-display map from
        // BuildDisplays.
        canvasItem["groupData"]  = JsonNode.Parse(JsonSerializer.Serialize(groupData));

        // This must run after the new displays exist, because it needs their ids. oldDisplays
        // still holds the original nodes, so their ids and layers can still be read.
        TransferLaserSettings(root, oldDisplays, keepDisplays, newDisplays);

        // A bare file name has an empty directory part, so no directory is created for it.
        var outputDir = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(outputDir))
            Directory.CreateDirectory(outputDir);
        File.WriteAllText(outputPath, root.ToJsonString());

        var lines = new List<string>
        {
            $"Done!  {newDisplays.Count} path(s) → {outputPath}",
            "",
            $"Position : ({origX:F2}, {origY:F2}) mm",
            $"Size     : {origW:F2} × {origH:F2} mm",
            "",
            "Layers:",
        };
        // Counts the new displays per layerTag for the summary.
        foreach (var (key, count) in newDisplays
            .GroupBy(d => d["layerTag"]!.GetValue<string>())
            .ToDictionary(g => g.Key, g => g.Count()))
            lines.Add($"  {key} : {count} path(s)");
        lines.Add("");
        lines.Add("Laser settings preserved.");

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// A kept SVG path with its d already transformed into root user units. The W bounds are the
    /// transformed bounding box in those units, and PathMinX/Y hold the same minimum as WMinX/Y.
    /// </summary>
    private class PathInfo
    {
        public XElement Elem { get; set; } = null!;
        public string D { get; set; } = "";
        public Mtx Mat;
        public double PathMinX, PathMinY;
        public double WMinX, WMinY, WMaxX, WMaxY;
    }

    /// <summary>
    /// Returns empty collections when the SVG has no path elements or only red and blue ones, and
    /// Process treats that as an error. Coordinates are converted from root SVG user units to
    /// millimetres, either through the red frame or the viewBox, and then fitted to the orig box.
    /// </summary>
    private static (List<JsonObject> displays, Dictionary<string, JsonObject> groupData)
        BuildDisplays(string svgPath, double origX, double origY, double origW, double origH)
    {
        var svg = XDocument.Load(svgPath).Root!;
        double pxToMm = PxToMm;

        // Fallbacks when width or viewBox is missing or unusable: a 0 0 100 100 viewBox and the
        // constant pixel-to-millimetre factor.
        double svgVbMinX = 0, svgVbMinY = 0, svgVbW = 100, svgVbH = 100;
        var vbAttr = (string?)svg.Attribute("viewBox");
        var wAttr  = (string?)svg.Attribute("width");
        if (!string.IsNullOrEmpty(vbAttr) && !string.IsNullOrEmpty(wAttr))
        {
            var vb = SplitNums(vbAttr);
            var (wVal, wOk) = ParseSvgLength(wAttr);
            // Millimetres per user unit come from the declared width over the viewBox width. For
            // example, width="210mm" with a viewBox width of 793.7 gives about 0.2646. The height
            // attribute is not read, so the same factor is used for y.
            if (wOk && wVal > 0 && vb.Length == 4 && vb[2] > 0)
            {
                pxToMm = wVal / vb[2];
                svgVbMinX = vb[0]; svgVbMinY = vb[1];
                svgVbW    = vb[2]; svgVbH    = vb[3];
            }
        }

        // Gathers each path element together with the transform composed from all of its
        // ancestors.
        var rawPaths = new List<(XElement elem, Mtx mat)>();
        CollectPaths(svg, Mtx.Identity, rawPaths);
        if (rawPaths.Count == 0)
            return ([], []);

        var pathInfos = new List<PathInfo>();
        double rMinX = double.MaxValue, rMinY = double.MaxValue;
        double rMaxX = double.MinValue, rMaxY = double.MinValue;
        bool hasRed  = false;

        foreach (var (elem, mat) in rawPaths)
        {
            var dAttr = (string?)elem.Attribute("d") ?? "";
            if (string.IsNullOrWhiteSpace(dAttr)) continue;

            // Bounds are measured on the transformed d, so all paths share root user-unit
            // coordinates.
            var dT = TransformPath(dAttr, mat);
            var (pathMinX, pathMinY, pathMaxX, pathMaxY) = PathBounds(dT);

            var fillAttr   = StyleOrAttr(elem, "fill");
            var strokeAttr = StyleOrAttr(elem, "stroke");
            bool hasFill   = fillAttr != "none" && !string.IsNullOrEmpty(fillAttr);
            bool hasStroke = strokeAttr != "none" && !string.IsNullOrEmpty(strokeAttr);
            // The fill colour takes precedence over the stroke colour when deciding the path's
            // role.
            string rgb     = hasFill ? fillAttr! : (hasStroke ? strokeAttr! : "");

            // Reddish paths act as the registration frame. Their combined bounds define what maps
            // onto the reference box, and they are not emitted as displays.
            if (IsRedish(rgb))
            {
                rMinX = Math.Min(rMinX, pathMinX); rMinY = Math.Min(rMinY, pathMinY);
                rMaxX = Math.Max(rMaxX, pathMaxX); rMaxY = Math.Max(rMaxY, pathMaxY);
                hasRed = true;
                continue;
            }
            // Bluish paths are left out of both the frame and the output.
            if (IsBlueish(rgb)) continue;

            pathInfos.Add(new PathInfo {
                Elem = elem, D = dT, Mat = mat,
                PathMinX = pathMinX, PathMinY = pathMinY,
                WMinX = pathMinX, WMinY = pathMinY,
                WMaxX = pathMaxX, WMaxY = pathMaxY
            });
        }

        if (pathInfos.Count == 0)
            return ([], []);

        double origSVGMinX, origSVGMinY, xScale, yScale;
        // Worked example: a red frame 200 units wide with pxToMm 0.25 is 50 mm wide. If origW is
        // 100, then xScale is 2, so the frame's width fills the reference box.
        if (hasRed)
        {
            double rW = rMaxX - rMinX, rH = rMaxY - rMinY;
            origSVGMinX = rMinX * pxToMm;
            origSVGMinY = rMinY * pxToMm;
            // A red frame with zero width or height, such as a single line, keeps a scale of 1 on
            // that axis instead of dividing by zero.
            xScale = rW > 0 ? origW / (rW * pxToMm) : 1.0;
            yScale = rH > 0 ? origH / (rH * pxToMm) : 1.0;
        }
        else
        {
            // With no red frame, the whole viewBox is stretched to the reference box, each axis on
            // its own.
            origSVGMinX = svgVbMinX * pxToMm;
            origSVGMinY = svgVbMinY * pxToMm;
            xScale = svgVbW * pxToMm > 0 && origW > 0 ? origW / (svgVbW * pxToMm) : 1.0;
            yScale = svgVbH * pxToMm > 0 && origH > 0 ? origH / (svgVbH * pxToMm) : 1.0;
        }

        var newDisplays = new List<JsonObject>();
        var groupData   = new Dictionary<string, JsonObject>();
        // zOrder starts at 10 and goes up by one per display, and each display gets its own group
        // with the same zOrder.
        double zOrder   = 10;

        foreach (var pi in pathInfos)
        {
            var strokeAttr = StyleOrAttr(pi.Elem, "stroke");
            var fillAttr   = StyleOrAttr(pi.Elem, "fill");
            bool hasFill   = fillAttr != "none" && !string.IsNullOrEmpty(fillAttr);
            bool hasStroke = strokeAttr != "none" && !string.IsNullOrEmpty(strokeAttr);
            // A path with neither fill nor stroke is treated as filled, matching the SVG default
            // fill; one whose fill is set to none draws nothing and is skipped.
            if (!hasFill && !hasStroke) { if (fillAttr == "none") continue; hasFill = true; }

            // When the default fill was applied, fillAttr may be null here. ParseRgb and
            // ColourToLayer both treat null as no colour, which gives the black layer.
            string rgb     = hasFill ? fillAttr! : strokeAttr!;
            if (IsRedish(rgb) || IsBlueish(rgb)) continue;

            string layer   = ColourToLayer(rgb);
            // Shapes on the black layer are emitted filled with no stroke, whatever their SVG
            // stroke was.
            if (layer == LayerBlack) { hasFill = true; hasStroke = false; }

            // Worked example: with xScale 2, pxToMm 0.25, origSVGMinX 0 and WMinX 50, x = origX +
            // 12.5 × 2 = origX + 25 mm.
            double x = origX + (pi.WMinX * pxToMm - origSVGMinX) * xScale;
            double y = origY + (pi.WMinY * pxToMm - origSVGMinY) * yScale;
            // The size is clamped to 0.001 mm so that a purely horizontal or vertical path still
            // has a non-zero extent.
            double w = Math.Max((pi.WMaxX - pi.WMinX) * pxToMm * xScale, 0.001);
            double h = Math.Max((pi.WMaxY - pi.WMinY) * pxToMm * yScale, 0.001);
            // dPath stays in SVG user units, and a point p in it lands at offset + p × scale. For
            // example, WMinX gives offsetX + WMinX × scaleX, which equals the x computed above.
            double scaleX = pxToMm * xScale;
            double scaleY = pxToMm * yScale;
            double offsetX = origX + (0 - origSVGMinX) * xScale;
            double offsetY = origY + (0 - origSVGMinY) * yScale;

            // Each display is placed in its own new group, and the groupTag links the display to
            // its groupData entry.
            var groupTag = Guid.NewGuid().ToString();
            groupData[groupTag] = new JsonObject {
                ["groupName"] = "", ["groupTag"] = groupTag,
                ["visible"] = true, ["enableTransform"] = true, ["zOrder"] = zOrder
            };

            // The layer tag doubles as the display's colour. The fill rule comes from the SVG path
            // and defaults to nonzero when it is absent.
            newDisplays.Add(new JsonObject {
                ["id"] = Guid.NewGuid().ToString(), ["name"] = null, ["type"] = "PATH",
                ["x"] = x, ["y"] = y, ["angle"] = 0,
                ["scale"]     = new JsonObject { ["x"] = scaleX, ["y"] = scaleY },
                ["skew"]      = new JsonObject { ["x"] = 0.0, ["y"] = 0.0 },
                ["pivot"]     = new JsonObject { ["x"] = 0.0, ["y"] = 0.0 },
                ["localSkew"] = new JsonObject { ["x"] = 0.0, ["y"] = 0.0 },
                ["offsetX"] = offsetX, ["offsetY"] = offsetY,
                ["lockRatio"] = true, ["isClosePath"] = true,
                ["zOrder"] = zOrder, ["groupTag"] = groupTag,
                ["layerTag"] = layer, ["layerColor"] = layer,
                ["visible"] = true, ["originColor"] = layer,
                ["enableTransform"] = true, ["visibleState"] = true,
                ["lockState"] = false, ["resourceOrigin"] = "",
                ["customData"] = new JsonObject(), ["rootComponentId"] = "",
                ["minCanvasVersion"] = "0.0.0",
                ["fill"] = new JsonObject { ["paintType"] = "color", ["visible"] = hasFill, ["color"] = 0, ["alpha"] = 1 },
                ["stroke"] = new JsonObject {
                    ["paintType"] = "color", ["visible"] = hasStroke,
                    ["color"] = 0, ["alpha"] = 1, ["width"] = 0.1,
                    ["cap"] = "butt", ["join"] = "miter", ["miterLimit"] = 4, ["alignment"] = 0.5
                },
                ["width"] = w, ["height"] = h,
                ["isFill"] = hasFill, ["lineColor"] = 0, ["fillColor"] = layer,
                ["points"] = new JsonArray(),
                ["dPath"]   = pi.D,
                ["fillRule"] = StyleOrAttr(pi.Elem, "fill-rule") ?? "nonzero",
                ["graphicX"] = offsetX, ["graphicY"] = offsetY,
                ["isCompoundPath"] = true,
            });
            zOrder++;
        }

        return (newDisplays, groupData);
    }

    /// <summary>
    /// Rewrites a path's d with every coordinate passed through m, turning relative commands into
    /// absolute ones. cx, cy, sx and sy track positions in untransformed coordinates, so later
    /// relative offsets resolve correctly before transforming.
    /// </summary>
    private static string TransformPath(string d, Mtx m)
    {
        // Formats numbers with six significant digits in invariant culture, so 123.456789 becomes
        // "123.457".
        static string F(double v) => v.ToString("G6", System.Globalization.CultureInfo.InvariantCulture);

        var sb   = new System.Text.StringBuilder();
        // Splits d into command letters and numbers. Numbers need no separators, so "1.5.5" yields
        // 1.5 and .5, and an exponent stays part of its number.
        var toks = Regex.Matches(d,
            @"[MmZzLlHhVvCcSsQqTtAa]|[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?");

        char   cmd  = 'M';
        var    nums = new List<double>();
        double cx   = 0, cy = 0;
        // The start of the current subpath, restored by Z.
        double sx   = 0, sy = 0;

        double Absolute(double v, double origin, bool rel) => rel ? origin + v : v;
        void Flush()
        {
            bool rel = char.IsLower(cmd);
            char C   = char.ToUpper(cmd);
            // Z moves the current point back to the subpath start, and any numbers that follow it
            // are ignored.
            if (C == 'Z') { cx = sx; cy = sy; sb.Append('Z'); return; }
            if (nums.Count == 0) return;

            // The number of values each repeat of a command consumes. Trailing values that fall
            // short of a full chunk are dropped by the loop condition.
            int chunk = C switch { 'L' or 'M' or 'T' => 2, 'H' or 'V' => 1, 'Q' or 'S' => 4, 'C' => 6, 'A' => 7, _ => 2 };
            bool first = true;

            for (int i = 0; i + chunk <= nums.Count; i += chunk)
            {
                switch (C)
                {
                    case 'L' or 'M' or 'T':
                    {
                        double x = Absolute(nums[i], cx, rel), y = Absolute(nums[i+1], cy, rel);
                        var (nx, ny) = m.Apply(x, y);
                        // The letter is written only for the first repeat. Later repeats are
                        // separated by a space and rely on SVG's implicit repetition of the
                        // previous command.
                        sb.Append(first ? C.ToString() : " ");
                        sb.Append($"{F(nx)},{F(ny)}");
                        cx = x; cy = y;
                        // Only the first pair of a moveto starts a subpath; later pairs are
                        // handled as lineto by the switch below.
                        if (C == 'M') { sx = cx; sy = cy; }
                        break;
                    }
                    case 'H':
                    {
                        double x = Absolute(nums[i], cx, rel);
                        var (nx, ny) = m.Apply(x, cy);
                        // H and V are emitted as L with both coordinates, because a rotation or
                        // skew can move x and y together.
                        sb.Append(first ? "L" : " L"); sb.Append($"{F(nx)},{F(ny)}");
                        cx = x; break;
                    }
                    case 'V':
                    {
                        double y = Absolute(nums[i], cy, rel);
                        var (nx, ny) = m.Apply(cx, y);
                        sb.Append(first ? "L" : " L"); sb.Append($"{F(nx)},{F(ny)}");
                        cy = y; break;
                    }
                    case 'C':
                    {
                        double x1=Absolute(nums[i],cx,rel), y1=Absolute(nums[i+1],cy,rel);
                        double x2=Absolute(nums[i+2],cx,rel), y2=Absolute(nums[i+3],cy,rel);
                        double x3=Absolute(nums[i+4],cx,rel), y3=Absolute(nums[i+5],cy,rel);
                        var (nx1,ny1)=m.Apply(x1,y1); var (nx2,ny2)=m.Apply(x2,y2); var (nx3,ny3)=m.Apply(x3,y3);
                        sb.Append(first ? "C" : " C");
                        sb.Append($"{F(nx1)},{F(ny1)} {F(nx2)},{F(ny2)} {F(nx3)},{F(ny3)}");
                        cx=x3; cy=y3; break;
                    }
                    // S and T leave their reflected control point to the renderer. An affine map
                    // preserves reflections about a point, so the reflection stays correct after
                    // transforming.
                    case 'S':
                    {
                        double x1=Absolute(nums[i],cx,rel), y1=Absolute(nums[i+1],cy,rel);
                        double x2=Absolute(nums[i+2],cx,rel), y2=Absolute(nums[i+3],cy,rel);
                        var (nx1,ny1)=m.Apply(x1,y1); var (nx2,ny2)=m.Apply(x2,y2);
                        sb.Append(first ? "S" : " S");
                        sb.Append($"{F(nx1)},{F(ny1)} {F(nx2)},{F(ny2)}");
                        cx=x2; cy=y2; break;
                    }
                    case 'Q':
                    {
                        double x1=Absolute(nums[i],cx,rel), y1=Absolute(nums[i+1],cy,rel);
                        double x2=Absolute(nums[i+2],cx,rel), y2=Absolute(nums[i+3],cy,rel);
                        var (nx1,ny1)=m.Apply(x1,y1); var (nx2,ny2)=m.Apply(x2,y2);
                        sb.Append(first ? "Q" : " Q");
                        sb.Append($"{F(nx1)},{F(ny1)} {F(nx2)},{F(ny2)}");
                        cx=x2; cy=y2; break;
                    }
                    case 'A':
                    {
                        // Radii are scaled by the lengths of the matrix's x and y basis columns;
                        // scale(2) doubles both. The x-axis rotation and the large-arc flag are
                        // copied through as given.
                        double rx=Math.Abs(nums[i])*Math.Sqrt(m.A*m.A+m.B*m.B);
                        double ry=Math.Abs(nums[i+1])*Math.Sqrt(m.C*m.C+m.D*m.D);
                        double rot=nums[i+2];
                        int    lg=(int)nums[i+3], sw=(int)nums[i+4];
                        double x  = Absolute(nums[i+5],cx,rel), y=Absolute(nums[i+6],cy,rel);
                        // A negative determinant means the transform mirrors the path, which
                        // reverses the arc's direction, so the sweep flag is flipped. scale(-1,1)
                        // has determinant -1.
                        if (m.A * m.D - m.B * m.C < 0) sw = 1 - sw;
                        var (nx2,ny2)=m.Apply(x,y);
                        sb.Append(first ? "A" : " A");
                        sb.Append($"{F(rx)},{F(ry)} {F(rot)} {lg} {sw} {F(nx2)},{F(ny2)}");
                        cx=x; cy=y; break;
                    }
                }
                // Under SVG rules, extra coordinate pairs after a moveto are lineto. Relative m
                // stays relative, because rel was fixed before the loop.
                if (C == 'M') C = 'L';
                first = false;
            }
        }

        foreach (Match tok in toks)
        {
            // A letter flushes the previous command with the numbers collected for it before the
            // new command starts collecting.
            if (char.IsLetter(tok.Value[0])) { Flush(); nums.Clear(); cmd = tok.Value[0]; }
            else nums.Add(double.Parse(tok.Value, System.Globalization.CultureInfo.InvariantCulture));
        }
        Flush();
        return sb.ToString();
    }

    /// <summary>
    /// An approximate box taken from sampled and control points. A path with no points gives a 1×1
    /// box at the origin.
    /// </summary>
    private static (double minX, double minY, double maxX, double maxY) PathBounds(string d)
    {
        var pts = WalkPath(d);
        if (pts.Count == 0) return (0, 0, 1, 1);
        return (pts.Min(p=>p.x), pts.Min(p=>p.y), pts.Max(p=>p.x), pts.Max(p=>p.y));
    }

    /// <summary>
    /// Uses the same tokenizer and repeat rules as TransformPath, but collects points instead of
    /// text. Current-point state passes by ref so it carries across commands.
    /// </summary>
    private static List<(double x,double y)> WalkPath(string d)
    {
        var pts  = new List<(double,double)>();
        double cx=0,cy=0,sx=0,sy=0;
        char   cmd='M';
        var    nums=new List<double>();
        foreach (Match tok in Regex.Matches(d,
            @"[MmZzLlHhVvCcSsQqTtAa]|[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?"))
        {
            if (char.IsLetter(tok.Value[0]))
            { AddCommandPoints(cmd,nums,pts,ref cx,ref cy,ref sx,ref sy); nums.Clear(); cmd=tok.Value[0]; }
            else nums.Add(double.Parse(tok.Value, System.Globalization.CultureInfo.InvariantCulture));
        }
        AddCommandPoints(cmd,nums,pts,ref cx,ref cy,ref sx,ref sy);
        return pts;
    }

    /// <summary>
    /// Points added per command: lines add the endpoint, C adds nine samples, S and Q add their
    /// listed control point and endpoint, T adds only its endpoint, and A is sampled by Arc.
    /// </summary>
    private static void AddCommandPoints(char cmd,List<double> nums,List<(double,double)> pts,
        ref double cx,ref double cy,ref double sx,ref double sy)
    {
        bool rel=char.IsLower(cmd); char C=char.ToUpper(cmd);
        if (C=='Z'){cx=sx;cy=sy;return;}
        if (nums.Count==0) return;
        int chunk=C switch{'L'or'M'or'T'=>2,'H'or'V'=>1,'Q'or'S'=>4,'C'=>6,'A'=>7,_=>2};
        for (int i=0;i+chunk<=nums.Count;i+=chunk)
        {
            switch(C)
            {
                case 'L'or'M'or'T': cx=rel?cx+nums[i]:nums[i]; cy=rel?cy+nums[i+1]:nums[i+1];
                    if(C=='M'){sx=cx;sy=cy;} pts.Add((cx,cy)); break;
                case 'H': cx=rel?cx+nums[i]:nums[i]; pts.Add((cx,cy)); break;
                case 'V': cy=rel?cy+nums[i]:nums[i]; pts.Add((cx,cy)); break;
                case 'C':
                {
                    double x1=rel?cx+nums[i]:nums[i],    y1=rel?cy+nums[i+1]:nums[i+1];
                    double x2=rel?cx+nums[i+2]:nums[i+2],y2=rel?cy+nums[i+3]:nums[i+3];
                    double x3=rel?cx+nums[i+4]:nums[i+4],y3=rel?cy+nums[i+5]:nums[i+5];
                    // Samples the cubic Bezier at t = 0, 1/8 … 1, so both ends are included.
                    for(int k=0;k<=8;k++)
                    {
                        double t=k/8.0,it=1-t;
                        pts.Add((it*it*it*cx+3*it*it*t*x1+3*it*t*t*x2+t*t*t*x3,
                                 it*it*it*cy+3*it*it*t*y1+3*it*t*t*y2+t*t*t*y3));
                    }
                    cx=x3; cy=y3; break;
                }
                case 'S':
                {
                    double x2=rel?cx+nums[i+2]:nums[i+2],y2=rel?cy+nums[i+3]:nums[i+3];
                    pts.Add((rel?cx+nums[i]:nums[i], rel?cy+nums[i+1]:nums[i+1]));
                    pts.Add((x2,y2)); cx=x2;cy=y2; break;
                }
                case 'Q':
                {
                    double x2=rel?cx+nums[i+2]:nums[i+2],y2=rel?cy+nums[i+3]:nums[i+3];
                    pts.Add((rel?cx+nums[i]:nums[i],   rel?cy+nums[i+1]:nums[i+1]));
                    pts.Add((x2,y2)); cx=x2;cy=y2; break;
                }
                case 'A':
                {
                    double ex=rel?cx+nums[i+5]:nums[i+5], ey=rel?cy+nums[i+6]:nums[i+6];
                    Arc(cx,cy,Math.Abs(nums[i]),Math.Abs(nums[i+1]),
                        nums[i+2],nums[i+3]!=0,nums[i+4]!=0,ex,ey,pts);
                    cx=ex; cy=ey; break;
                }
            }
            if(C=='M') C='L';
        }
    }

    /// <summary>
    /// Converts an arc from endpoint form to centre form, then adds 17 points from start to end. A
    /// radius that is zero or nearly zero degenerates to a straight segment, so only the endpoint
    /// is added.
    /// </summary>
    private static void Arc(double x1,double y1,double rx,double ry,double xRot,
        bool lg,bool sw,double x2,double y2,List<(double,double)> pts)
    {
        if(rx<1e-9||ry<1e-9){pts.Add((x2,y2));return;}
        double phi=xRot*Math.PI/180,cp=Math.Cos(phi),sp=Math.Sin(phi);
        // Rotates the half-distance between the endpoints into the ellipse's unrotated frame.
        double dx=(x1-x2)/2,dy=(y1-y2)/2,x1p=cp*dx+sp*dy,y1p=-sp*dx+cp*dy;
        double lam=x1p*x1p/(rx*rx)+y1p*y1p/(ry*ry);
        // Radii too small to span the endpoints are enlarged uniformly. For example, rx = ry = 1
        // with endpoints 4 apart gives x1p = 2 and lam = 4, so both radii become 2.
        if(lam>1){rx*=Math.Sqrt(lam);ry*=Math.Sqrt(lam);}
        double num=rx*rx*ry*ry-rx*rx*y1p*y1p-ry*ry*x1p*x1p,den=rx*rx*y1p*y1p+ry*ry*x1p*x1p;
        // den is near zero when the endpoints coincide, which puts the centre at their midpoint.
        double sq=den<1e-12?0:Math.Sqrt(Math.Max(0,num/den));
        // Of the two possible centres, the sign picks the one that matches the large-arc and sweep
        // flags.
        if(lg==sw)sq=-sq;
        double cx2=sq*rx*y1p/ry, cy2=-sq*ry*x1p/rx;
        double cx=cp*cx2-sp*cy2+(x1+x2)/2, cy=sp*cx2+cp*cy2+(y1+y2)/2;
        double a1=Math.Atan2((y1p-cy2)/ry,(x1p-cx2)/rx);
        double da=Math.Atan2((-y1p-cy2)/ry,(-x1p-cx2)/rx)-a1;
        // Adjusts the angular span so that its sign follows the sweep flag: negative for 0 and
        // positive for 1.
        if(!sw&&da>0)da-=2*Math.PI; if(sw&&da<0)da+=2*Math.PI;
        for(int k=0;k<=16;k++){double a=a1+da*k/16;
            pts.Add((cp*rx*Math.Cos(a)-sp*ry*Math.Sin(a)+cx,sp*rx*Math.Cos(a)+cp*ry*Math.Sin(a)+cy));}
    }

    /// <summary>
    /// Walks the element tree depth-first and composes transforms on the way down. Only elements
    /// named path are collected, so other shapes in the SVG contribute nothing.
    /// </summary>
    private static void CollectPaths(XElement e, Mtx parentMat,
        List<(XElement, Mtx)> paths)
    {
        // What a <defs> holds, such as clip paths and markers, is never drawn by itself.
        if (e.Name.LocalName == "defs") return;
        var tfAttr = ((string?)e.Attribute("transform") ?? "").Trim();
        var local  = string.IsNullOrEmpty(tfAttr) ? Mtx.Identity : ParseTransforms(tfAttr);
        // Composing parent × local means Apply on the result maps a point through the local
        // transform first and then through the parent's.
        var myMat  = parentMat.Multiply(local);

        if (e.Name.LocalName == "path")
            paths.Add((e, myMat));

        foreach (var child in e.Elements())
            CollectPaths(child, myMat, paths);
    }

    /// <summary>
    /// Transform functions are multiplied left to right, so the rightmost one acts on points first,
    /// as in an SVG transform list.
    /// </summary>
    private static Mtx ParseTransforms(string tf)
    {
        var result = Mtx.Identity;
        foreach (Match m in Regex.Matches(tf, @"(matrix|translate|scale|rotate)\s*\(([^)]+)\)"))
        {
            var func = m.Groups[1].Value;
            var vals = SplitNums(m.Groups[2].Value);
            Mtx local;
            switch (func)
            {
                // A matrix with fewer than six numbers falls through to default and is skipped.
                case "matrix" when vals.Length >= 6:
                    local = new Mtx(vals[0],vals[1],vals[2],vals[3],vals[4],vals[5]);
                    break;
                case "translate":
                    local = new Mtx(1,0,0,1,vals.Length>0?vals[0]:0,vals.Length>1?vals[1]:0);
                    break;
                case "scale":
                    // scale with a single value scales both axes by that value.
                    local = new Mtx(vals.Length>0?vals[0]:1,0,0,vals.Length>1?vals[1]:(vals.Length>0?vals[0]:1),0,0);
                    break;
                case "rotate":
                {
                    double a=(vals.Length>0?vals[0]:0)*Math.PI/180;
                    double cpr=Math.Cos(a),spr=Math.Sin(a);
                    // The centre is used only when all three values are present. rotate(a, cx)
                    // with two values rotates about the origin.
                    double cx2=vals.Length>2?vals[1]:0,cy2=vals.Length>2?vals[2]:0;
                    // A rotation about a centre is built as translate(c) × rotate × translate(-c).
                    var T=new Mtx(1,0,0,1,cx2,cy2).Multiply(new Mtx(cpr,spr,-spr,cpr,0,0));
                    local = T.Multiply(new Mtx(1,0,0,1,-cx2,-cy2));
                    break;
                }
                default:
                    continue;
            }
            result = result.Multiply(local);
        }
        return result;
    }

    /// <summary>
    /// A declaration in the style attribute wins over the presentation attribute of the same name.
    /// Returns null when neither is present; for example, style="fill:#f00" gives "#f00" for fill.
    /// </summary>
    private static string? StyleOrAttr(XElement e, string attr)
    {
        foreach (var part in ((string?)e.Attribute("style") ?? "").Split(';'))
        {
            int idx = part.IndexOf(':');
            if (idx>0 && part[..idx].Trim()==attr) return part[(idx+1)..].Trim();
        }
        return (string?)e.Attribute(attr);
    }

    /// <summary>
    /// Only hex colours can map to red. A named colour such as "red" expands to "rreedd", fails hex
    /// parsing, and falls back to black.
    /// </summary>
    private static string ColourToLayer(string h)
    {
        if (string.IsNullOrEmpty(h) || h=="none") return LayerBlack;
        h = h.TrimStart('#').ToLower();
        if (h.Length==3) h = $"{h[0]}{h[0]}{h[1]}{h[1]}{h[2]}{h[2]}";
        if (h.Length!=6) return LayerBlack;
        try {
            int r=Convert.ToInt32(h[..2],16), g=Convert.ToInt32(h[2..4],16), b=Convert.ToInt32(h[4..6],16);
            if (r>150 && g<100 && b<100) return LayerRed;
        } catch {}
        return LayerBlack;
    }

    /// <summary>
    /// A colour counts as red when r &gt; 150 and both g and b are below 100, so #cc3333 qualifies.
    /// It counts as blue when b &gt; 150, r &lt; 100 and g &lt; 150, as with #0000ff.
    /// </summary>
    private static bool IsRedish(string h)  { var (r,g,b,ok)=ParseRgb(h); return ok&&r>150&&g<100&&b<100; }
    private static bool IsBlueish(string h) { var (r,g,b,ok)=ParseRgb(h); return ok&&b>150&&r<100&&g<150; }

    /// <summary>
    /// Expands three-digit hex and parses the channels. ok is false for empty, none, non-hex or
    /// wrong-length input.
    /// </summary>
    private static (int r,int g,int b,bool ok) ParseRgb(string h)
    {
        if (string.IsNullOrEmpty(h)||h=="none") return (0,0,0,false);
        h=h.TrimStart('#').ToLower();
        if(h.Length==3)h=$"{h[0]}{h[0]}{h[1]}{h[1]}{h[2]}{h[2]}";
        if(h.Length!=6)return(0,0,0,false);
        try{return(Convert.ToInt32(h[..2],16),Convert.ToInt32(h[2..4],16),Convert.ToInt32(h[4..6],16),true);}
        catch{return(0,0,0,false);}
    }

    /// <summary>
    /// Extracts every number, whatever the separators, so "0,0 10 20" gives four values.
    /// </summary>
    private static double[] SplitNums(string s) =>
        Regex.Matches(s,@"[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?")
            .Select(m=>double.Parse(m.Value,System.Globalization.CultureInfo.InvariantCulture)).ToArray();

    /// <summary>
    /// Converts an SVG length to millimetres. A sign, a percentage or an unknown unit makes ok
    /// false. For example, "210mm" gives 210 and "8.5in" gives 215.9.
    /// </summary>
    private static (double value, bool ok) ParseSvgLength(string s)
    {
        s = s.Trim().ToLower();
        var m = Regex.Match(s, @"^([\d.]+)\s*([a-z]*)$");
        if (!m.Success || !double.TryParse(m.Groups[1].Value,
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v))
            return (0, false);
        double mm = m.Groups[2].Value switch {
            "mm" => v, "cm" => v*10, "in" => v*25.4, "pt" => v*25.4/72,
            "pc" => v*25.4/6, "px" or "" => v*PxToMm, _ => -1
        };
        return (mm >= 0 ? mm : 0, mm >= 0);
    }

    /// <summary>
    /// Rebuilds the per-display settings for this canvas, which are stored as [uuid, config] pairs.
    /// Kept displays retain copies of their own configs, and the entries of removed displays are
    /// dropped. Every new display gets a copy of the template. The list is replaced only at the
    /// end, so an exception beforehand leaves the settings untouched.
    /// </summary>
    private static void TransferLaserSettings(JsonObject root,
        JsonArray oldDisplays, List<JsonNode> keepDisplays, List<JsonObject> newDisplays)
    {
        try
        {
            var configArr = root["device"]?["data"]?["value"]?.AsArray();
            if (configArr == null) return;

            string canvasId = root["canvasId"]?.GetValue<string>() ?? "";
            JsonArray?  displayMap = null;
            JsonNode?   configSrc  = null;

            foreach (var entry in configArr)
            {
                var arr = entry?.AsArray();
                // Finds the [canvasId, data] pair that belongs to this canvas.
                if (arr is { Count: 2 } && arr[0]?.GetValue<string>() == canvasId)
                {
                    configSrc  = arr[1]?["displays"];
                    displayMap = configSrc?["value"]?.AsArray();
                    break;
                }
            }
            if (displayMap == null || configSrc == null)
                return;

            var configByUuid = new Dictionary<string, JsonNode>();
            foreach (var entry in displayMap)
            {
                var arr = entry?.AsArray();
                if (arr?.Count == 2)
                    configByUuid[arr[0]!.GetValue<string>()] = arr[1]!;
            }

            var keepIds = new HashSet<string>(keepDisplays.Select(d => d["id"]!.GetValue<string>()));

            JsonNode? template = null;
            foreach (var d in oldDisplays)
            {
                string uuid = d!["id"]!.GetValue<string>();
                // Kept displays are skipped, so the template is taken from a removed display that
                // has a config not marked processIgnore.
                if (keepIds.Contains(uuid)) continue;
                if (!configByUuid.TryGetValue(uuid, out JsonNode? cfgEntry)) continue;
                if (cfgEntry!["processIgnore"]?.GetValue<bool>() == true) continue;
                template = cfgEntry;
                break;
            }
            // When no removed display qualifies, the first config of any display is used instead.
            template ??= configByUuid.Values.FirstOrDefault();
            if (template == null) return;

            var newPairs = new JsonArray();
            foreach (var d in keepDisplays)
            {
                string uuid = d["id"]!.GetValue<string>();
                if (configByUuid.TryGetValue(uuid, out JsonNode? cfg))
                    newPairs.Add(new JsonArray { uuid, JsonNode.Parse(cfg!.ToJsonString()) });
            }

            foreach (var nd in newDisplays)
            {
                string uuid  = nd["id"]!.GetValue<string>();
                var newCfg   = JsonNode.Parse(template.ToJsonString())!.AsObject();
                string ptype = newCfg["processingType"]?.GetValue<string>() ?? "";
                // isFill is derived from the template's processing type rather than copied from
                // it.
                newCfg["isFill"]        = (ptype == "FILL_VECTOR_ENGRAVING");
                newCfg["processIgnore"] = false;
                newPairs.Add(new JsonArray { uuid, newCfg });
            }

            configSrc["value"] = newPairs;
        }
        catch { }
    }

    /// <summary>
    /// Returns the axis-aligned bounds of a w×h box rotated about its top-left corner. For example,
    /// w = 10, h = 0 at 90° spans x..x and y..y+10.
    /// </summary>
    private static void VisualCorners(double x, double y, double w, double h, double angleDeg,
        out double minX, out double minY, out double maxX, out double maxY)
    {
        if (angleDeg == 0) { minX=x; minY=y; maxX=x+w; maxY=y+h; return; }
        double ar=angleDeg*Math.PI/180, cp=Math.Cos(ar), sp=Math.Sin(ar);
        var lx=new[]{0.0,w,w,0.0}; var ly=new[]{0.0,0.0,h,h};
        minX=double.MaxValue; minY=double.MaxValue; maxX=double.MinValue; maxY=double.MinValue;
        for(int i=0;i<4;i++)
        {
            double cx=lx[i]*cp-ly[i]*sp+x, cy=lx[i]*sp+ly[i]*cp+y;
            minX=Math.Min(minX,cx);minY=Math.Min(minY,cy);maxX=Math.Max(maxX,cx);maxY=Math.Max(maxY,cy);
        }
    }

    /// <summary>
    /// An SVG affine matrix [A C E; B D F] that maps (x, y) to (Ax + Cy + E, Bx + Dy + F). Multiply
    /// returns this × o, so o is applied to points first.
    /// </summary>
    private struct Mtx
    {
        public double A,B,C,D,E,F;
        public Mtx(double a,double b,double c,double d,double e,double f){A=a;B=b;C=c;D=d;E=e;F=f;}
        public static Mtx Identity => new(1,0,0,1,0,0);
        public (double,double) Apply(double x,double y)=>(A*x+C*y+E, B*x+D*y+F);
        public Mtx Multiply(Mtx o)=>new(A*o.A+C*o.B, B*o.A+D*o.B, A*o.C+C*o.D, B*o.C+D*o.D, A*o.E+C*o.F+E, B*o.E+D*o.F+F);
    }
}
