/*
 * Each frame, walks every non-player, non-boss character, caches its first child Animator in a
 * per-character State, and compares its distance from the main camera with the configured limit.
 * Crossing outward disables the animator so Unity stops driving it, and the loop then advances it
 * by hand with the time it has gathered, on one frame out of every Every. Crossing back inward
 * re-enables it. Turning the option off, losing the camera or destroying the component re-enables
 * every held animator and forgets all state, and entries of destroyed characters are pruned every
 * five seconds.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrileRio
{
    /// Creatures far away animate at a lower rate. Only how often their
    /// animators are computed changes - who is moving is decided by the same
    /// code as before. Off by default, because this is the one change where a
    /// quirk would be felt by the player rather than only seen in a screenshot.
    public class AnimThrottle : MonoBehaviour
    {
        /// <summary>
        /// Read every frame by Update, so Init must run before the component first updates.
        /// </summary>
        public static ConfigEntry<bool> On;
        public static ConfigEntry<float> Distance;
        public static ConfigEntry<int> Every;

        /// How many were held at a low rate on the last frame.
        public static int Throttled;

        /// <summary>
        /// Per-character record: Anim is looked up once and may be null, in which case the
        /// character is skipped from then on; Slow says whether this class has disabled it; Time is
        /// the seconds gathered since its last manual update.
        /// </summary>
        private class State
        {
            public Animator Anim;
            public bool Slow;
            public float Time;
        }

        /// <summary>
        /// Keyed by the character object; entries of destroyed characters stay here until Clean
        /// runs.
        /// </summary>
        private readonly Dictionary<Character, State> states = new Dictionary<Character, State>();
        /// <summary>
        /// Starts at zero, so the first enabled frame prunes straight away.
        /// </summary>
        private float cleanAt;

        public static void Init(ConfigFile c)
        {
            On = c.Bind("Animations", "Throttle distant animations", false,
                "Creatures far away animate at a lower rate (players and bosses never).");
            Distance = c.Bind("Animations", "Distance", 40f,
                new ConfigDescription("Meters from the camera beyond which creatures animate less often.",
                    new AcceptableValueRange<float>(15f, 150f)));
            Every = c.Bind("Animations", "Animate every (frames)", 3,
                new ConfigDescription("Distant creatures animate once every this many frames.",
                    new AcceptableValueRange<int>(2, 8)));
        }

        private void Update()
        {
            if (NearPlayers.IsServerOnly)
            {
                return;
            }

            var cam = Utils.GetMainCamera();
            if (!On.Value || cam == null)
            {
                if (states.Count > 0)
                {
                    ReleaseAll();
                }
                return;
            }

            Vector3 camPos = cam.transform.position;
            // Squared so the comparison needs no square root: a distance of 40 m gives 1600.
            float limit = Distance.Value * Distance.Value;
            int every = Every.Value;
            int frame = Time.frameCount;
            int slow = 0;
            float dt = Time.deltaTime;

            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c is Player || c.IsBoss())
                {
                    continue;
                }
                if (!states.TryGetValue(c, out State s))
                {
                    s = new State { Anim = c.GetComponentInChildren<Animator>() };
                    states[c] = s;
                }
                if (s.Anim == null)
                {
                    continue;
                }

                bool far = (c.transform.position - camPos).sqrMagnitude > limit;
                // Acts only on a change of side, so an animator is disabled or re-enabled once per
                // crossing rather than every frame.
                if (far != s.Slow)
                {
                    if (far)
                    {
                        Stop(s);
                    }
                    else
                    {
                        Release(s);
                    }
                }
                if (!far)
                {
                    continue;
                }

                // Counted whether or not it is computed on this frame, so Throttled is the number
                // held at a low rate, not the number updated.
                slow++;
                s.Time += dt;
                // Creatures are spread over the frames so all of them are not
                // computed in the same one.
                if ((frame + c.GetInstanceID()) % every != 0)
                {
                    continue;
                }
                // With every = 3, a creature whose instance ID is 2 runs on frames 100, 103, 106
                // and so on; the time gathered meanwhile, about 0.05 s at 60 fps, is applied in
                // one step and then reset.
                s.Anim.Update(s.Time);
                s.Time = 0f;
            }

            Throttled = slow;

            // Unscaled time keeps pruning at a five-second pace when the game's time scale
            // changes.
            if (Time.unscaledTime > cleanAt)
            {
                cleanAt = Time.unscaledTime + 5f;
                Clean();
            }
        }

        private static void Stop(State s)
        {
            // Keep the pose it stopped at instead of the bind pose.
            s.Anim.keepAnimatorStateOnDisable = true;
            s.Anim.enabled = false;
            s.Slow = true;
            // Time restarts from zero so the first manual update covers only frames spent far
            // away.
            s.Time = 0f;
        }

        private static void Release(State s)
        {
            // The animator can already be destroyed along with its character; the state is reset
            // either way.
            if (s.Anim != null)
            {
                s.Anim.enabled = true;
            }
            s.Slow = false;
            s.Time = 0f;
        }

        private void ReleaseAll()
        {
            foreach (State s in states.Values)
            {
                if (s.Slow)
                {
                    Release(s);
                }
            }
            // Clearing drops the cached animators too, so switching back on looks them up again.
            states.Clear();
            Throttled = 0;
        }

        private void Clean()
        {
            List<Character> dead = null;
            foreach (KeyValuePair<Character, State> kv in states)
            {
                // Unity's equality treats a destroyed object as null, so this finds characters
                // destroyed while still keyed.
                if (kv.Key == null)
                {
                    (dead ?? (dead = new List<Character>())).Add(kv.Key);
                }
            }
            if (dead != null)
            {
                foreach (Character c in dead)
                {
                    states.Remove(c);
                }
            }
        }

        /// <summary>
        /// Leaves no animator disabled when the component goes away.
        /// </summary>
        private void OnDestroy() => ReleaseAll();
    }
}
