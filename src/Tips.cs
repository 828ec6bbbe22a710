using System.Text;

namespace BrileRio
{
    // Settings tooltips: a plain description, then the two trade lines in color when there are any:
    // what you gain and what it costs. Green and the brand's orange, the same accents as the panel.
    internal static class Tips
    {
        private const string Gain = "#8FD19E", Cost = "#E3A869", Note = "#A9A39A";

        public static string Make(string what, string[] gains, string[] costs = null, string note = null)
        {
            var s = new StringBuilder(what);
            if ((gains != null && gains.Length > 0) || (costs != null && costs.Length > 0))
                s.Append('\n');
            if (gains != null)
                foreach (var g in gains) s.Append("\n<color=" + Gain + ">+  " + g + "</color>");
            if (costs != null)
                foreach (var c in costs) s.Append("\n<color=" + Cost + ">−  " + c + "</color>");
            if (!string.IsNullOrEmpty(note))
                s.Append("\n\n<color=" + Note + "><size=90%>" + note + "</size></color>");
            return s.ToString();
        }

        // Keeps call sites tidy enough to line up.
        public static string[] L(params string[] lines) => lines;
    }
}
