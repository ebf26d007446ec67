/*
 * Regroups the elements of an SVG document into top-level groups keyed by fill and stroke, and
 * parses the plain-text nameplate description into static lists of line texts and fonts plus
 * corner values, rewriting that text when new corner, border, separator or font values are passed.
 * ParseLinesBetter clears its static fields at each call and fills them while walking the lines,
 * so callers read them after a call and before the next one. Its font detection relies on
 * BestFontDistance, which measures edit distance to the engine's known font names.
 * RearrangeDocByColor likewise keeps its groups in a static dictionary that it clears first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Svg;

namespace Nameplates
{
    public class Utils
    {
        public static string SVGFormReturn; //Declare the value that receives the SVG from the frmEditSVG form as an output
        /// <summary>
        /// Maps each fill/stroke key to the group created for it; shared by all calls, so two
        /// rearrangements must not run at the same time.
        /// </summary>
        static Dictionary<string, SvgGroup> colorLayers = new();
        /// <summary>
        /// Clearing first means a second call builds new layer groups rather than reusing ones from
        /// an earlier document.
        /// </summary>
        public static void RearrangeDocByColor(SvgDocument doc)
        {
            colorLayers.Clear();
            GroupByColor(doc, doc.Children);
        }

        /// <summary>
        /// Walks the tree depth-first and moves every visual element it meets into the layer group
        /// for its colors, creating that group on first use.
        /// </summary>
        private static void GroupByColor(SvgDocument doc, SvgElementCollection elements)
        {
            // Iterates a snapshot because elements are removed from this collection and groups are
            // appended to the document while looping; the layer groups added here are not part of
            // the snapshot and so are not visited in this pass.
            foreach (var el in elements.ToList())
            {
                if (el is SvgVisualElement ve)
                {
                    string fillKey = ve.Fill?.ToString() ?? "none";
                    string strokeKey = ve.Stroke?.ToString() ?? "none";
                    // With neither Fill nor Stroke set the key is "fill:none_stroke:none", giving
                    // the group ID "layer_fill:none_stroke:none".
                    string key = "fill:" + fillKey + "_stroke:" + strokeKey;

                    if (!colorLayers.ContainsKey(key))
                    {
                        var g = new SvgGroup { ID = "layer_" + key };
                        colorLayers[key] = g;
                        // Layer groups always go to the document root, whatever depth the element
                        // was found at.
                        doc.Children.Add(g);
                    }

                    // Move element into its color group
                    el.Parent.Children.Remove(el);
                    // Elements land in their layer in visit order, so a parent is appended before
                    // the children it held.
                    colorLayers[key].Children.Add(el);
                }

                // Recurse into existing groups / nested nodes; what a <defs> holds is never drawn
                // and stays there.
                if (el.Children.Count > 0 && !(el is SvgDefinitionList))
                {
                    GroupByColor(doc, el.Children);
                }
            }

        }


        public static bool Mine = false; //is it running in the client or my computer

        /// <summary>
        /// Results are held in static fields, so a single parse is visible to all readers and a new
        /// parse replaces it.
        /// </summary>
        public static class LinesParser
        {
            /// <summary>
            /// LineText and LineFont are parallel lists: the entry at each index in one belongs to
            /// the same index in the other.
            /// </summary>
            public static List<string> LineText = new List<string>();
            public static List<string> LineFont = new List<string>();
            public static string CornerType = null;
            public static string CornerNumber = null;
            public static string FirstLine = null;         // First text line (no formatting markers)




            /// <summary>
            /// Returns the input text with any requested overrides applied, or null when the input
            /// is empty or whitespace; the static fields are filled as a side effect.
            /// </summary>
            public static string ParseLinesBetter(string input, string NewBorder = null, string NewCorner = null, string NewSeparator = null, string newFont = null, int LineNumber = -1, string formatVersion = null)
            {
                bool formatting = !string.IsNullOrEmpty(formatVersion);

                // Regex to match lines with "line" prefix
                var regContent = @"^(?i)(?:lin|line|line:)[ \t]+(?<content>.+?)(?:,[ \t]*font:?[ \t]*(?<font>[^,]+))?[ \t]*$";

                // Regex to match lines without "line" prefix (for formatting files)
                var regNoPrefix = @"^(?i)(?<content>.+?)(?:,[ \t]*font:?[ \t]*(?<font>[^,]+))?[ \t]*$";

                // Reset happens before the empty-input check, so a blank input also leaves every
                // result field cleared.
                LineText.Clear();
                LineFont.Clear();
                CornerType = null;
                CornerNumber = null;
                FirstLine = null;



                if (string.IsNullOrWhiteSpace(input))
                    return null;

                var output = new System.Text.StringBuilder();
                // Blank lines are dropped here, so they never count as entries for LineNumber.
                var lines = input.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                // Ensure Corner line appears first
                bool CornerLineExists = false;

                foreach (var line in lines)
                {
                    string content = "";
                    string font = "";

                    // Handle Corner lines
                    if (line.StartsWith("cor", StringComparison.OrdinalIgnoreCase))
                    {
                        string number = "0"; // default
                        string letter = "A";  // default

                        // Takes the first one- or two-digit number after "cor" and an optional
                        // single letter right after it, e.g. "Corner 5c" gives number "5" and type
                        // "C"; with no number the defaults "0" and "A" stay.
                        var match = System.Text.RegularExpressions.Regex.Match(line, @"(?i)^cor.*?(\d{1,2})\s*([A-Za-z]?)(?![A-Za-z0-9])");
                        if (match.Success)
                        {
                            number = match.Groups[1].Value;
                            letter = match.Groups[2].Value.Length > 0 ? match.Groups[2].Value.ToUpper() : "A";
                        }


                        CornerLineExists = true;
                        CornerNumber = number;
                        CornerType = letter;

                        // Drops the line from where the number starts so the new values can be
                        // appended, e.g. "Corner 12 B" with NewCorner "8" becomes "Corner 8B".
                        string rebuiltLine = line.Remove(match.Success ? match.Groups[1].Index : line.Length);
                        // When several corner lines exist, the last one decides CornerNumber and
                        // CornerType.
                        if (NewCorner != null) //overrite
                        {
                            CornerNumber = NewCorner;
                        }

                        if (NewBorder != null) //overrite
                        {
                            CornerType = NewBorder;
                        }
                        rebuiltLine = rebuiltLine + CornerNumber + CornerType;
                        content = null;
                        font = null;
                        // Without any override the corner line is copied unchanged.
                        if (NewCorner != null || NewBorder != null)
                        {
                            output.AppendLine(rebuiltLine);

                        }
                        else if (NewCorner != "0")
                        {
                            output.AppendLine(line);
                        }
                    }
                    else if (line.StartsWith("sep", StringComparison.OrdinalIgnoreCase))
                    {
                        // Handle Separator lines like "sep1.4" or "sep2.0"
                        var match = System.Text.RegularExpressions.Regex.Match(line, @"(?i)^sep.*?(?<num>\d+(?:\.\d+)?)");
                        // A separator line with no number is neither kept in the output nor
                        // stored.
                        if (match.Success)
                        {
                            string num = match.Groups["num"].Value;

                            content = "Sep";
                            font = num;

                            string rebuiltLine = line.Remove(match.Groups["num"].Index);
                            // For "sep1.4" with NewSeparator "2.0" the output line becomes
                            // "sep2.0" and the stored entry is text "Sep" with font "2.0";
                            // separators take a slot in the lists like text lines.
                            if (!string.IsNullOrEmpty(NewSeparator))
                            {
                                rebuiltLine += NewSeparator;
                                font = NewSeparator;
                                output.AppendLine(rebuiltLine);
                            }
                            else
                            {
                                output.AppendLine(line);
                            }
                        }
                    }
                    else
                    {
                        // Try to match line with "line" prefix
                        var match = System.Text.RegularExpressions.Regex.Match(line, regContent);
                        // Only lines starting with "lin", "line" or "line:" followed by a space or
                        // tab match; an explicit font needs the word "font" after the comma.
                        if (match.Success)
                        {
                            content = match.Groups["content"].Value.Trim(' ', '\t');
                            font = match.Groups["font"].Success ? match.Groups["font"].Value.Trim() : null;


                            if (string.IsNullOrEmpty(font))
                            {
                                // A font may be hidden in the text after a trailing comma, detect that
                                int lastComma = content.LastIndexOf(",");
                                // Text after the last comma is taken as a font only when it is
                                // fewer edits from a known font name than half its own length,
                                // and at most seven. Otherwise the comma stays in the text and the
                                // font later falls back to Arial. A comma at index 0 counts as no
                                // comma.
                                if (lastComma > 0)
                                {
                                    // For "line Hello, Arial" the regex finds no font, so the
                                    // comma check tests "Arial" (length 5, limit 2); an exact
                                    // font-name match has distance 0 and splits it off as the
                                    // font.
                                    string possibleFont = content.Substring(lastComma + 1).Trim();
                                    if (Utils.BestFontDistance(possibleFont) < Math.Min(8, possibleFont.Length / 2))
                                    {
                                        font = possibleFont;
                                        content = content.Substring(0, lastComma).Trim(' ', '\t');
                                    }
                                }
                                else
                                {
                                    font = "Arial";
                                }


                            }

                            // LineNumber is the zero-based index of the entry being stored,
                            // counting separator entries, so 0 targets the first stored entry;
                            // only that line is rewritten with the new font.
                            if (!string.IsNullOrEmpty(newFont) && LineNumber == LineText.Count)
                            {
                                font = newFont;
                                output.AppendLine("line " + content + ", font " + newFont);
                            }
                            else
                            {
                                output.AppendLine(line);
                            }
                        }
                        else if (formatting)
                        {
                            // Try to match line without "line" prefix (for formatting files)
                            match = System.Text.RegularExpressions.Regex.Match(line, regNoPrefix);
                            // Reached only when formatVersion is non-empty; without it, lines that
                            // are not corner, separator or prefixed text lines are dropped from
                            // both output and lists.
                            if (match.Success)
                            {
                                content = match.Groups["content"].Value.Trim(' ', '\t');
                                font = match.Groups["font"].Success ? match.Groups["font"].Value.Trim() : null;


                                if (string.IsNullOrEmpty(font))
                                {
                                    // A font may be hidden in the text after a trailing comma, detect that
                                    int lastComma = content.LastIndexOf(",");
                                    if (lastComma > 0)
                                    {
                                        string possibleFont = content.Substring(lastComma + 1).Trim();
                                        if (Utils.BestFontDistance(possibleFont) < Math.Min(8, possibleFont.Length / 2))
                                        {
                                            font = possibleFont;
                                            content = content.Substring(0, lastComma).Trim(' ', '\t');
                                        }
                                    }
                                    else
                                    {
                                        font = "Arial";
                                    }


                                }

                                if (!string.IsNullOrEmpty(newFont) && LineNumber == LineText.Count)
                                {
                                    font = newFont;
                                    output.AppendLine(content + ", font " + newFont);
                                }
                                else
                                {
                                    output.AppendLine(line);
                                }


                            }
                        }
                    }



                    // Store content if valid
                    if (!string.IsNullOrEmpty(content))
                    {
                        // A font left null by the comma check is stored as "Arial" here.
                        LineText.Add(content);
                        LineFont.Add(string.IsNullOrEmpty(font) ? "Arial" : font);

                        // Store FirstLine (stripping any @N or !N markers)
                        if (FirstLine == null)
                        {
                            // FirstLine comes from the first stored entry, which is "Sep" when a
                            // separator precedes all text lines.
                            FirstLine = BrasseryEngine.EngineUtils.StripSizeMarkers(content);
                        }
                    }
                }

                // Keep at most five lines
                while (LineText.Count > 5)
                {
                    // Only the lists are trimmed; the returned text still holds every line.
                    LineText.RemoveAt(5);
                    LineFont.RemoveAt(5);
                }


                // With no corner line in the input, NewCorner creates one and the type falls back
                // to NewBorder or "A".
                if (CornerNumber == null && NewCorner != null) //override
                {
                    CornerNumber = NewCorner;
                    CornerType = NewBorder ?? "A";
                }

                if (CornerType == null && NewBorder != null) //override
                {
                    CornerType = NewBorder;
                }


                // Apply Corner override
                if (!CornerLineExists)
                {
                    // A corner line is added at the top only when the input had none; given only
                    // NewBorder "B" it reads "Corner B" with no number.
                    if (CornerNumber != null || CornerType != null)
                        output.Insert(0, "Corner " + CornerNumber + CornerType + Environment.NewLine);
                }

                return output.ToString();
            }
        }


        /// <summary>
        /// Returns the smallest Levenshtein distance from font to any known font name.
        /// </summary>
        public static int BestFontDistance(string font)
        {
            // Stays int.MaxValue when no font names exist, so the caller's "less than" test then
            // never accepts a font.
            int bestFontDistance = int.MaxValue;
            foreach (var fontName in BrasseryEngine.NameplateEngine.AllFontNames)
            {
                int dist = BrasseryEngine.EngineUtils.LevenshteinDistance.Compute(fontName, font);
                if (dist < bestFontDistance)
                {
                    bestFontDistance = dist;
                }
            }
            return bestFontDistance;
        }
    }
}
