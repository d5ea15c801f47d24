using System;
using System.Drawing;

namespace ALNOTIX
{
    /// <summary>
    /// Builds UI fonts, falling back to other faces when the requested one cannot be created.
    /// </summary>
    internal static class UiFont
    {
        static readonly string[] Fallbacks = { "Microsoft YaHei UI", "Microsoft YaHei", "SimSun", "SimHei", "Segoe UI", "Tahoma", "Arial" };
        internal static Font Make(string family, float size)
        {
            return Make(family, size, FontStyle.Regular);
        }

        internal static Font Make(string family, float size, FontStyle style)
        {
            // The caller can name anything; if it cannot be satisfied, never throw from here, or
            // a whole window fails to show over one bad font entry. The generic sans-serif face and
            // the system default font are the fallbacks of last resort.
            if (!string.IsNullOrEmpty(family))
            {
                try { return new Font(family, size, style); } catch { }
            }
            for (int i = 0; i < Fallbacks.Length; i++)
            {
                // Skips the requested family, which was already tried above.
                if (string.Equals(Fallbacks[i], family, StringComparison.OrdinalIgnoreCase)) continue;
                try { return new Font(Fallbacks[i], size, style); } catch { }
            }
            try { return new Font(FontFamily.GenericSansSerif, size, style); } catch { }
            try { return SystemFonts.DefaultFont; } catch { }
            // Null is returned only if even the system default font fails, so callers must allow
            // for null.
            return null;
        }
    }
}
