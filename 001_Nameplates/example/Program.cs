/*
 * Reads a plate text file, parses it and prints the lines, fonts, corner and first line it finds.
 * It then opens an SVG drawing, regroups it by colour, saves it and lists its top-level groups.
 * Last, it shows a window with an icon button and opens a second form placed beside that button.
 * The parser returns only the text and leaves its other results in static members, so those
 * members are read after the call.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Svg;

namespace Nameplates.Example
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Exit code 2 marks wrong usage.
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: Nameplates.Example.exe <plate.txt> <drawing.svg> <out.svg>");
                return 2;
            }

            string text = Utils.LinesParser.ParseLinesBetter(File.ReadAllText(args[0]));
            // The parser gives null for blank input.
            if (text == null)
            {
                Console.WriteLine("Nothing to parse.");
            }
            else
            {
                // LineText and LineFont are parallel lists that the call above refilled, so index
                // i in one matches index i in the other.
                for (int i = 0; i < Utils.LinesParser.LineText.Count; i++)
                {
                    Console.WriteLine("Line " + (i + 1) + ": " + Utils.LinesParser.LineText[i] + " (font " + Utils.LinesParser.LineFont[i] + ")");
                }
                Console.WriteLine("Corner: " + Utils.LinesParser.CornerNumber + Utils.LinesParser.CornerType);
                Console.WriteLine("First line: " + Utils.LinesParser.FirstLine);
                Console.WriteLine("Text:" + Environment.NewLine + text);
            }

            var doc = SvgDocument.Open(args[1]);
            // Regrouping changes the document in place, so the file written next holds the new
            // layers.
            Utils.RearrangeDocByColor(doc);
            doc.Write(args[2]);
            foreach (var group in doc.Children.OfType<SvgGroup>())
            {
                Console.WriteLine("Layer: " + group.ID);
            }

            var button = new Button { Image = Properties.Resources.copy, Location = new Point(20, 20), Size = new Size(40, 40) };
            var main = new Form { Text = "Nameplates", ClientSize = new Size(300, 200) };
            main.Controls.Add(button);
            // Placement waits for Shown so that the button is on screen and has a screen position
            // to place against.
            main.Shown += (sender, e) =>
            {
                var beside = new Form { Text = "Beside the button", Size = new Size(200, 120) };
                FormPositioning.PositionFormRelativeToButton(beside, button);
                Console.WriteLine("Second form at " + beside.Location);
                beside.Show(main);
            };
            Application.Run(main);
            // Application.Run returns only after the main form closes.
            return 0;
        }
    }
}
