// Stands in for the maker's core library (BravilorCore): loading-bar steps that log their progress.
using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace BravilorCore
{
    public static class RhLoading
    {
        static readonly ManualLogSource log = new ManualLogSource("Loading");
        static readonly List<Step> open = new List<Step>();
        /// <summary>Steps begun and not yet ended.</summary>
        public static Step[] Open { get { lock (open) return open.ToArray(); } }

        /// <summary>A step of the loading bar; weight is its share of the bar.</summary>
        public static Step Begin(string label, float weight) => Add(new Step(label, weight));

        internal static T Add<T>(T s) where T : Step
        {
            lock (open) open.Add(s);
            log.LogInfo(s.Label + ": started");
            return s;
        }

        public class Step
        {
            readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
            int quarter;
            public string Label { get; }
            public float Weight { get; }
            public float Progress { get; private set; }
            public string Text { get; private set; }
            public bool Ended { get; private set; }

            protected internal Step(string label, float weight) { Label = label; Weight = weight; }

            /// <summary>Progress from 0 to 1; logged at each quarter and whenever the text changes.</summary>
            public void Set(float progress, string text = null)
            {
                if (Ended) return;
                Progress = Math.Max(0f, Math.Min(1f, progress));
                int q = (int)(Progress * 4f);
                bool said = text != null && text != Text;
                if (said) Text = text;
                if (q > quarter || said)
                {
                    quarter = Math.Max(quarter, q);
                    log.LogInfo($"{Label}: {Progress * 100f:0}%" + (Text != null ? " (" + Text + ")" : ""));
                }
            }

            public void End()
            {
                if (Ended) return;
                Ended = true;
                lock (open) open.Remove(this);
                log.LogInfo($"{Label}: done in {clock.Elapsed.TotalSeconds:0.0} s");
            }
        }
    }
}
