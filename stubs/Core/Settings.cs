// Stands in for the maker's core library (BravilorCore): settings pages built row by row, which keep their rows for listing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace BravilorCore
{
    public static class RhSettings
    {
        /// <summary>Every page added, in the order added.</summary>
        public static readonly List<Page> Pages = new List<Page>();

        /// <summary>A new page under the tab; a page with the same id is replaced.</summary>
        public static Page AddPage(string id, string title, string tab, int order)
        {
            Pages.RemoveAll(p => p.Id == id);
            var page = new Page(id, title, tab, order);
            Pages.Add(page);
            return page;
        }
        public static Page Find(string id) => Pages.FirstOrDefault(p => p.Id == id);

        public enum RowKind { Heading, Info, Toggle, Slider, Choice, Custom }

        /// <summary>One row: its label, the entry it edits (if any), its value as shown and whether it is usable.</summary>
        public sealed class Row
        {
            public RowKind Kind { get; internal set; }
            public string Label { get; internal set; }
            public string Tip { get; internal set; }
            public ConfigEntryBase Entry { get; internal set; }
            public bool Indent { get; internal set; }
            public float Min { get; internal set; }
            public float Max { get; internal set; }
            public bool WholeNumbers { get; internal set; }
            public string HighEndTitle { get; internal set; }
            public string HighEndText { get; internal set; }
            internal Func<bool> active;
            internal Func<string> text;
            internal Func<object, string> label, valueTip;
            internal Func<object, bool> allowed, highEnd;
            internal Func<RectTransform, float, float> build;

            public bool Active => active == null || active();
            public string Value => text?.Invoke() ?? "";
            /// <summary>For a choice: each value the row offers, as labelled.</summary>
            public string[] Options => Kind != RowKind.Choice ? new string[0]
                : Enum.GetValues(Entry.SettingType).Cast<object>().Where(v => allowed == null || allowed(v)).Select(label).ToArray();
            public string ValueTip => Entry != null && valueTip != null ? valueTip(Entry.BoxedValue) : null;
            /// <summary>The current value is one the high-end warning is shown for.</summary>
            public bool HighEndWarning => highEnd != null && highEnd(Entry.BoxedValue);
            /// <summary>Builds a custom row's content under parent; returns its height.</summary>
            public float Build(RectTransform parent, float width) => build != null ? build(parent, width) : 0f;

            public string Describe()
            {
                var s = (Indent ? "    " : "  ") + Kind + " \"" + Label + "\"";
                if (Entry != null) s += " [" + Entry.Definition + "]";
                if (Kind != RowKind.Heading && Kind != RowKind.Custom) s += " = " + Value;
                if (Kind == RowKind.Choice) s += " {" + string.Join(" | ", Options) + "}";
                if (HighEndWarning) s += " (high-end: " + HighEndTitle + ")";
                return s + (Active ? "" : " (inactive)");
            }
        }

        /// <summary>A settings page; each builder call adds a row and returns the page.</summary>
        public sealed class Page
        {
            public string Id { get; }
            public string Title { get; }
            public string Tab { get; }
            public int Order { get; }
            public string VanillaTab { get; private set; }
            public readonly List<Row> Rows = new List<Row>();

            internal Page(string id, string title, string tab, int order) { Id = id; Title = title; Tab = tab; Order = order; }

            Page Add(Row r) { Rows.Add(r); return this; }
            static T Need<T>(T entry, string title) where T : class
                => entry ?? throw new ArgumentNullException(nameof(entry), "Settings row \"" + title + "\" has no config entry");

            /// <summary>Also shown in the game's own settings tab of that name.</summary>
            public Page ShowInVanillaTab(string tab) { VanillaTab = tab; return this; }

            public Page Heading(string title) => Add(new Row { Kind = RowKind.Heading, Label = title });
            public Page Info(string text) => Info(() => text);
            public Page Info(Func<string> text) => Add(new Row { Kind = RowKind.Info, Label = "", text = text });

            public Page Toggle(ConfigEntry<bool> entry, string title, string tip = null, Func<bool> active = null, bool indent = false)
            {
                Need(entry, title);
                return Add(new Row { Kind = RowKind.Toggle, Label = title, Tip = tip, Entry = entry, active = active, Indent = indent, text = () => entry.Value ? "on" : "off" });
            }

            public Page Slider(ConfigEntry<float> entry, string title, string tip, float min, float max,
                Func<float, string> format = null, Func<bool> active = null, bool indent = false, bool wholeNumbers = true)
                => SliderRow(Need(entry, title), title, tip, min, max, () => entry.Value, format, active, indent, wholeNumbers);

            public Page Slider(ConfigEntry<int> entry, string title, string tip, int min, int max,
                Func<float, string> format = null, Func<bool> active = null, bool indent = false)
                => SliderRow(Need(entry, title), title, tip, min, max, () => entry.Value, format, active, indent, true);

            Page SliderRow(ConfigEntryBase e, string title, string tip, float min, float max, Func<float> value,
                Func<float, string> format, Func<bool> active, bool indent, bool whole)
            {
                format = format ?? (v => v.ToString(System.Globalization.CultureInfo.InvariantCulture));
                return Add(new Row { Kind = RowKind.Slider, Label = title, Tip = tip, Entry = e, Min = min, Max = max, WholeNumbers = whole,
                                     active = active, Indent = indent, text = () => format(value()) });
            }

            public Page Choice<T>(ConfigEntry<T> entry, string title, string tip = null, Func<T, string> label = null,
                Func<T, string> valueTip = null, Func<bool> active = null, Func<T, bool> allowed = null, bool indent = false)
                where T : struct, Enum
            {
                Need(entry, title);
                Func<object, string> name = v => label != null ? label((T)v) : v.ToString();
                return Add(new Row { Kind = RowKind.Choice, Label = title, Tip = tip, Entry = entry, active = active, Indent = indent,
                                     label = name, text = () => name(entry.Value),
                                     valueTip = valueTip == null ? null : (Func<object, string>)(v => valueTip((T)v)),
                                     allowed = allowed == null ? null : (Func<object, bool>)(v => allowed((T)v)) });
            }

            /// <summary>A warning shown on the last row while its value is one that needs a high-end PC.</summary>
            public Page HighEnd(string title, string text, Func<object, bool> when)
            {
                var r = Rows.LastOrDefault(x => x.Entry != null) ?? throw new InvalidOperationException("HighEnd needs a row with a setting before it");
                r.HighEndTitle = title; r.HighEndText = text; r.highEnd = when;
                return this;
            }

            /// <summary>A row whose content the caller builds (under a parent, for a width, returning its height) when the page is drawn.</summary>
            public Page Custom(string title, Func<RectTransform, float, float> build, string tip = null)
                => Add(new Row { Kind = RowKind.Custom, Label = title, Tip = tip, build = build ?? throw new ArgumentNullException(nameof(build)) });

            public string Describe()
            {
                var s = new StringBuilder($"Page {Id} \"{Title}\" ({Tab}, order {Order}{(VanillaTab != null ? ", also in " + VanillaTab : "")})\n");
                foreach (var r in Rows) s.Append(r.Describe()).Append('\n');
                return s.ToString();
            }
        }
    }
}
