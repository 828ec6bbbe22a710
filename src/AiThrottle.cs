/*
 * Replaces the game's AI update loop with a Harmony prefix that walks the same creature lists but
 * decides per BaseAI whether to update it this tick. Each creature gets an entry in a weak table
 * holding its cached Character and the seconds it has not yet been handed; far, calm, non-boss
 * creatures accumulate deltaTime and update only once Every ticks' worth has built up.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrileRio
{
    /// <summary>Creature AI called far from any player less often. Distant calm characters (animals in the
    /// world, tamed animals in their pens, monsters idling far away) are updated every few ticks instead of
    /// every tick, with the accumulated time passed along so their timers keep running.
    ///
    /// Alerted characters and bosses are never throttled, and the seconds only accumulate for characters
    /// explicitly throttled, so a creature that wakes up gets its pending time and the normal cadence on the
    /// next tick.</summary>
    public static class AiThrottle
    {
        public static ConfigEntry<bool> On;
        public static ConfigEntry<float> Distance;
        public static ConfigEntry<int> Every;
        private class Acc
        {
            public float Time;
            public Character Character;
        }

        /// <summary>
        /// ConditionalWeakTable ties each entry to its BaseAI without keeping it alive, so entries
        /// vanish with their creatures.
        /// </summary>
        private static readonly ConditionalWeakTable<BaseAI, Acc> accs = new ConditionalWeakTable<BaseAI, Acc>();
        /// <summary>
        /// Number of creatures on the throttled path in the last pass, including those whose update
        /// came due.
        /// </summary>
        public static int Throttled;

        public static void Init(ConfigFile c)
        {
            On = c.Bind("Creature AI", "Throttle distant creature AI", false,
                "Calm creatures far from you (animals, tamed creatures in pens, idle monsters) think less "
                + "often. Alerted creatures and bosses always think at full speed.");
            Distance = c.Bind("Creature AI", "Distance", 40.0f,
                new ConfigDescription("Meters from you beyond which calm creatures are throttled.",
                    new AcceptableValueRange<float>(20.0f, 150.0f)));
            Every = c.Bind("Creature AI", "Update every (ticks)", 4,
                new ConfigDescription(
                    "Throttled creatures think once every this many AI ticks (vanilla: every tick, 20 a second).",
                    new AcceptableValueRange<int>(2, 10)));
        }

        // The game's own handler is replaced outright: the same iteration over both lists, with a per-creature
        // decision inside.
        [HarmonyPatch(typeof(MonoUpdatersExtra), nameof(MonoUpdatersExtra.UpdateAI))]
        private static class Loop
        {
            private static bool Prefix(List<IUpdateAI> container, List<IUpdateAI> source, float deltaTime)
            {
                if (!On.Value || !NearPlayers.Any)
                {
                    return true; // off, or no player on this server instance: the game's code runs untouched
                }

                // Squared distance avoids a square root: 40 m gives 1600. due is how long a
                // throttled creature waits, such as 4 ticks of 0.05 s giving 0.2 s.
                float far = Distance.Value * Distance.Value;
                float due = Every.Value * deltaTime;
                int skipped = 0;
                // The loop walks container, a filled copy of source that is cleared afterward, so
                // source changing during an update does not disturb the walk.
                container.AddRange(source);
                foreach (IUpdateAI a in container)
                {
                    // Non-BaseAI entries, and ones Unity reports destroyed, are updated normally
                    // with no table lookup.
                    if (!(a is BaseAI ai) || ai == null)
                    {
                        a.UpdateAI(deltaTime);
                        continue;
                    }

                    // The Character is looked up once per creature; a creature without one is
                    // never throttled.
                    Acc acc = accs.GetValue(ai, _ => new Acc
                                                     {
                                                         Character = ai.GetComponent<Character>()
                                                     });
                    Character character = acc.Character;
                    if (character != null && !character.IsBoss() && !ai.IsAlerted()
                        && NearPlayers.SqrDistance(ai.transform.position) > far)
                    {
                        skipped++;
                        acc.Time += deltaTime;
                        // The small margin absorbs float error: four additions of 0.05 can land
                        // just short of 0.2.
                        if (acc.Time + 0.0001f >= due)
                        {
                            float t = acc.Time;
                            acc.Time = 0;
                            a.UpdateAI(t);
                        }

                        continue;
                    }

                    // Example: a creature with 0.1 s pending that comes within range updates with
                    // 0.15 s on a 0.05 s tick, and its pending time resets to 0.
                    float d = deltaTime + acc.Time;
                    acc.Time = 0;
                    a.UpdateAI(d);
                }

                container.Clear();
                Throttled = skipped;
                // Returning false makes Harmony skip the game's own method, since this loop has
                // already run every update.
                return false;
            }
        }
    }
}
