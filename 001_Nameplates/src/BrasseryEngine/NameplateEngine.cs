using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace BrasseryEngine
{
    public static class NameplateEngine
    {
        /// <summary>
        /// The names of the fonts the engine can draw with: the families installed on the machine.
        /// </summary>
        public static readonly List<string> AllFontNames = FontFamily.Families.Select(f => f.Name).ToList();
    }
}
