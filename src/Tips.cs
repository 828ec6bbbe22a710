using System.Text;

namespace BrileRio
{
    // Settings tooltips: a plain description, then the two trade lines in color when there are any:
    // what you gain and what it costs. Green and the brand's orange, the same accents as the panel.
    internal static class Tips
    {
        private const string Gain = "#8FD19E", Cost = "#E3A869", Note = "#A9A39A";

        public static string Make(string what, string[] gain, string[] cost = null, string otherwise = null)
        {
            var s = new StringBuilder(what);
            if ((gain != null && gain.Length > 0) || (cost != null && cost.Length > 0))
                s.Append('\n');
            if (gain != null)
                foreach (var g in gain) s.Append("\n<color=" + Gain + ">+  " + g + "</color>");
            if (cost != null)
                foreach (var c in cost) s.Append("\n<color=" + Cost + ">−  " + c + "</color>");
            if (!string.IsNullOrEmpty(otherwise))
                s.Append("\n\n<color=" + Note + "><size=90%>" + otherwise + "</size></color>");
            return s.ToString();
        }

        // Keeps call sites tidy enough to line up.
        public static string[] L(params string[] lines) => lines;
    }
}
