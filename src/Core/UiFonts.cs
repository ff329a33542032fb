/*
 * Returns one shared Font per family, size and style, kept in MainForm._uiFontCache under keys
 * like "Family|9.5|1" built with invariant culture. The lock stops two callers creating the same
 * font, and callers must not dispose the result.
 */
using System.Collections.Generic;
using System.Drawing;

namespace ValriNo.Core
{
    /// <summary>Shared UI fonts, created once per family/size/style and kept for the whole run.</summary>
    public static class UiFonts
    {
        public static Font Ui(string family, float size, FontStyle style = FontStyle.Regular)
        {
            Dictionary<string, Font> cache = ValriNo.App.MainForm._uiFontCache;
            string key = family + "|" + size.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + (int)style;
            lock (cache)
            {
                Font f;
                if (!cache.TryGetValue(key, out f)) { f = new Font(family, size, style); cache[key] = f; }
                return f;
            }
        }
    }
}
