/*
 * Tests the static lines parser. Each test calls ParseLinesBetter and then reads the static
 * results it leaves: LineText, LineFont, CornerNumber, CornerType and FirstLine. Every assertion
 * therefore sees only the most recent call. The tests cover corner and separator lines with their
 * overrides, font choice, line prefixes, the five-line limit and blank input.
 */
using System;
using System.Linq;
using BrasseryEngine;
using Xunit;
using static Nameplates.Utils.LinesParser;

namespace Nameplates.Tests
{
    public class LinesParserTests
    {
        /// <summary>
        /// Ends every line with Environment.NewLine, the last one included, e.g. ("a", "b") gives
        /// "a" + NewLine + "b" + NewLine.
        /// </summary>
        static string Text(params string[] lines) => string.Concat(lines.Select(l => l + Environment.NewLine));

        [Fact]
        public void ParseLinesBetter_ReadsCornerLinesFontsAndSeparators()
        {
            string input = "Corner 12b\nline Brass@14!2, font Times\nline Head Brewer, font Courier\nsep1.4\nline Since 1890";

            string output = ParseLinesBetter(input);

            // A separator line is stored as "Sep" and its number goes into the font list. A line
            // that names no font gets "Arial".
            Assert.Equal(new[] { "Brass@14!2", "Head Brewer", "Sep", "Since 1890" }, LineText);
            Assert.Equal(new[] { "Times", "Courier", "1.4", "Arial" }, LineFont);
            Assert.Equal("12", CornerNumber);
            // The corner letter is upper-cased, so "b" gives "B".
            Assert.Equal("B", CornerType);
            // FirstLine is the first line with its size markers taken out: "Brass@14!2" loses
            // "@14" and "!2".
            Assert.Equal("Brass", FirstLine);
            // The input is split on "\n" but comes back joined with NewLine.
            Assert.Equal(Text(input.Split('\n')), output);
        }

        [Fact]
        public void Corner_OverridesRewriteTheLineOrAddOneOnTop()
        {
            // NewCorner replaces only the number and keeps the letter B.
            Assert.Equal(Text("Corner 8B", "line A"), ParseLinesBetter("Corner 12B\nline A", NewCorner: "8"));
            Assert.Equal(("8", "B"), (CornerNumber, CornerType));

            // Only the digit the line holds is cut, not the default letter too.
            Assert.Equal(Text("Corner 8A"), ParseLinesBetter("Corner 5", NewCorner: "8"));
            // A space between the number and the letter is cut with them.
            Assert.Equal(Text("Corner 8B"), ParseLinesBetter("Corner 12 b", NewCorner: "8"));

            // With no Corner line, one is added on top with the letter A.
            Assert.Equal(Text("Corner 6A", "line A"), ParseLinesBetter("line A", NewCorner: "6"));
            Assert.Equal(("6", "A"), (CornerNumber, CornerType));
            Assert.Equal(Text("Corner 6C", "line A"), ParseLinesBetter("line A", NewBorder: "C", NewCorner: "6"));
        }

        [Fact]
        public void Separator_KeepsItsDecimalNumberAndTakesTheOverride()
        {
            // The bare "sep" with no number is dropped from both the output and the lists.
            Assert.Equal(Text("sep1.4"), ParseLinesBetter("sep1.4\nsep"));
            Assert.Equal(new[] { "Sep" }, LineText);
            Assert.Equal(new[] { "1.4" }, LineFont);

            Assert.Equal(Text("sep2"), ParseLinesBetter("sep1.4\nsep", NewSeparator: "2"));
            Assert.Equal(new[] { "2" }, LineFont);
            // What follows the number, here a space, goes with it.
            Assert.Equal(Text("sep2"), ParseLinesBetter("sep1.4 ", NewSeparator: "2"));
        }

        [Fact]
        public void Fonts_NewFontAtLineNumberAndFontsAfterABareComma()
        {
            // Here LineNumber 2 picks "line B", whose font is rewritten in the output and in
            // LineFont.
            Assert.Equal(Text("line A", "sep1", "line B, font Courier"),
                ParseLinesBetter("line A\nsep1\nline B, font Arial", newFont: "Courier", LineNumber: 2));
            Assert.Equal(new[] { "Arial", "1", "Courier" }, LineFont);

            string installed = NameplateEngine.AllFontNames[0];
            string unknown = new string('#', 60);
            // Half of the shortest font name is too far from every name for its length.
            string shortest = NameplateEngine.AllFontNames.OrderBy(n => n.Length).First();
            string half = shortest.Substring(0, shortest.Length / 2);
            // These lines have no "font" word: a name after the comma counts only if it is close
            // enough to an installed font, and then it is cut from the text.
            ParseLinesBetter("line Hello, " + installed + "\nline Hi, " + unknown + "\nline So, " + half);
            Assert.Equal(new[] { "Hello", "Hi, " + unknown, "So, " + half }, LineText);
            Assert.Equal(new[] { installed, "Arial", "Arial" }, LineFont);
        }

        [Fact]
        public void Lines_WithoutPrefixNeedFormatVersionAndAtMostFiveAreKept()
        {
            // Without formatVersion, a line lacking the "line" prefix is left out of the output
            // and the lists.
            Assert.Equal(Text("line A"), ParseLinesBetter("Hello, font Times\nline A"));
            Assert.Equal(new[] { "A" }, LineText);

            ParseLinesBetter("Hello, font Times\nline A", formatVersion: "1");
            Assert.Equal(new[] { "Hello", "A" }, LineText);
            Assert.Equal(new[] { "Times", "Arial" }, LineFont);

            // The output keeps all seven lines, but the lists keep only the first five.
            var seven = Enumerable.Range(1, 7).Select(i => "line " + i).ToArray();
            Assert.Equal(Text(seven), ParseLinesBetter(string.Join("\n", seven)));
            Assert.Equal(new[] { "1", "2", "3", "4", "5" }, LineText);
            Assert.Equal(5, LineFont.Count);
        }

        [Fact]
        public void BlankInput_GivesNullAndClearsThePreviousResults()
        {
            // Fills the results first, so the next call must clear them.
            ParseLinesBetter("Corner 5\nline Brass");

            Assert.Null(ParseLinesBetter(" \n "));
            Assert.Empty(LineText);
            Assert.Null(CornerNumber);
            Assert.Null(FirstLine);
        }
    }
}
