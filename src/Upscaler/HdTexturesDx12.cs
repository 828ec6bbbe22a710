/*
 * Under Direct3D 12, Init looks up another texture mod's loader by reflection and patches its
 * texture-loading coroutine only when every member it needs was found. The prefix starts Load on
 * the plugin's own object and hands the caller an empty enumerator, so the original loader never
 * runs. Load shows the mod's notice and runs its scan, then reads each bundle directory twice:
 * once to total the sizes and pick a size cap with PickCap, then to load each texture through
 * LoadDirect or, failing that, through the mod's own method, yielding a frame after enough bytes
 * or time. The static reflection fields and Size are filled by Init and only read afterwards. The
 * mod's custom-texture, armor and menu steps follow once every bundle is read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using BravilorCore;
using Unity.Collections;
using UnityEngine;

namespace BrileRio.Upscaler
{
    /// <summary>
    /// Replaces HD Valheim Textures' texture loading under DirectX 12. Instead of loading everything in
    /// one go, it reads each texture from the bundle file and hands it to the renderer on the spot,
    /// letting a frame be drawn now and then. Textures may be loaded at a smaller size so the whole set
    /// fits the graphics card.
    /// </summary>
    internal static class HdTexturesDx12
    {
        /// <summary>What it may load: the sharpest size that fits about half of the graphics card's
        /// memory (Automatic), every texture at full size (Full), or a set size everywhere.</summary>
        public enum HdSize { Automatic, Full, Max2048, Max1024 }

        /// <summary>What Automatic may use: the rest is left for the game.</summary>
        private const float CardShare = 0.45f;
        /// <summary>A frame is drawn each time this many bytes have been loaded or this many milliseconds
        /// have passed since the last one.</summary>
        private const long BudgetPerFrame = 256L << 20;
        private const double MsPerFrame = 50;
        /// <summary>Where the structures and fields it reads are, in the other mod's own code.</summary>
        private static Type tPatches, tCopy, tReplacer, tStream, tItem, tType;
        /// <summary>
        /// Each stays null when Init can't find it; Load uses them unchecked, relying on Init's
        /// all-found test before patching, except the reader members, which hasReader tests.
        /// </summary>
        private static FieldInfo fMod, fReplacer, fHud, fMainPath, fOverridePath, fTextures;
        private static MethodInfo mEnableHud, mDisableHud, mGetCustom, mLoadBundle, mLoadCustom, mReadDir, mArmor, mMenu, mUnload;
        private static PropertyInfo pValid, pLength, pName, pWidth, pHeight, pLinear, pOffset;

        /// <summary>The size that was chosen, as last logged.</summary>
        public static string Status { get; private set; } = "";
        /// <summary>
        /// True once the patch class is found, even if patching was then skipped for missing
        /// members.
        /// </summary>
        public static bool Present => tPatches != null;

        /// <summary>
        /// Reused by every LoadDirect call; each call fills and empties it with no yield in
        /// between, so one texture's bytes never mix with another's.
        /// </summary>
        private static readonly byte[] chunk = new byte[4 << 20];
        /// <summary>
        /// Bound by Init only once the other mod is found; PickCap reads it.
        /// </summary>
        public static ConfigEntry<HdSize> Size;

        /// <summary>Bytes of a DXT5 texture of this size with all its smaller levels.</summary>
        static long Chain(int w, int h)
        {
            // Each level adds 16 bytes per 4x4 block, counting at least one block per side. For
            // 8x8: 64 + 16 (4x4) + 16 (2x2) + 16 (1x1) = 112.
            long total = 0;
            while (true)
            {
                total += (long)Math.Max(1, (w + 3) / 4) * Math.Max(1, (h + 3) / 4) * 16;
                // Checked after adding, so the 1x1 level is counted and the loop ends there.
                // Non-square sides keep halving to 1 independently, e.g. 8x2 gives 32+16+16+16 =
                // 80.
                if (w <= 1 && h <= 1) break;
                w = Math.Max(1, w / 2);
                h = Math.Max(1, h / 2);
            }
            return total;
        }

        /// <summary>How many levels a texture goes down to stay within the cap.</summary>
        static int Drops(int w, int h, int cap)
        {
            var drops = 0;
            // Halving stops once either side is 4 or less, so thin textures never drop even above
            // the cap: 8192x4096 with cap 2048 gives 2, but 8192x4 gives 0.
            while (Math.Max(w, h) > cap && w > 4 && h > 4) { w /= 2; h /= 2; drops++; }
            return drops;
        }

        /// <summary>The largest size cap whose estimate fits the card's share, or the last one tried.</summary>
        static int PickCap(List<(int w, int h, long len)> items, out long estimate)
        {
            // Automatic tries from full size downward; each fixed setting has a single cap.
            var caps = Size.Value == HdSize.Full ? new[] { int.MaxValue }
                : Size.Value == HdSize.Max2048 ? new[] { 2048 }
                : Size.Value == HdSize.Max1024 ? new[] { 1024 }
                : new[] { int.MaxValue, 4096, 2048, 1024 };
            // graphicsMemorySize is in MB; with 8192 MB the budget is about 3686 MB.
            var budget = (long)(SystemInfo.graphicsMemorySize * 1024L * 1024L * CardShare);
            estimate = 0;
            foreach (var cap in caps)
            {
                estimate = 0;
                foreach (var o in items)
                {
                    var d = Drops(o.w, o.h, cap);
                    // Each dropped level quarters the stored bytes: a 64 MB texture dropped twice
                    // counts as 4 MB.
                    estimate += o.len >> (2 * d);
                }
                // The first cap under budget wins; the last cap is returned even when over budget,
                // so Automatic never goes below 1024.
                if (estimate <= budget || cap == caps[caps.Length - 1]) return cap;
            }
            return caps[caps.Length - 1];
        }

        /// <summary>Reads a texture straight from the bundle file, skipping the levels above the kept
        /// size, and adds it to the other mod's textures. False if it can't be read this way.</summary>
        static bool LoadDirect(object replacer, object item, FileStream fs, int drops)
        {
            var w = (int)pWidth.GetValue(item); var h = (int)pHeight.GetValue(item);
            var offset = (long)pOffset.GetValue(item);
            var length = Convert.ToInt64(pLength.GetValue(item));
            // Only power-of-two sides are read this way; 1000 gives a non-zero AND and falls back
            // to the mod's loader.
            if ((w & (w - 1)) != 0 || (h & (h - 1)) != 0) return false;
            long skip = 0;
            // The dropped levels come before the kept ones in the stored data, so their bytes are
            // skipped. 4096x4096 with one drop skips 1024*1024*16 = 16 MiB and keeps a 2048 chain.
            for (var k = 0; k < drops; k++)
            {
                skip += (long)Math.Max(1, (w + 3) / 4) * Math.Max(1, (h + 3) / 4) * 16;
                w /= 2; h /= 2;
            }
            var size = Chain(w, h);
            // Rejects items whose stored bytes after the skip are too few for the kept chain, or a
            // chain too large for the int read counter.
            if (length - skip < size || size > int.MaxValue) return false;
            // Created with its full level chain so the raw buffer has the same layout as Chain
            // counts.
            var tex = new Texture2D(w, h, TextureFormat.DXT5, true, (bool)pLinear.GetValue(item));
            var data = tex.GetRawTextureData<byte>();
            // Confirms Unity's buffer matches the counted layout before any bytes are written.
            if (data.Length != size) { UnityEngine.Object.Destroy(tex); return false; }
            // Set on every call, so a previous failed read leaves no stale position.
            fs.Position = offset + skip;
            var done = 0;
            while (done < size)
            {
                var read = fs.Read(chunk, 0, (int)Math.Min(chunk.Length, size - done));
                // A short file destroys the half-filled texture and falls back to the mod's
                // loader.
                if (read <= 0) { UnityEngine.Object.Destroy(tex); return false; }
                NativeArray<byte>.Copy(chunk, 0, data, done, read);
                done += read;
            }
            tex.name = (string)pName.GetValue(item);
            tex.anisoLevel = 16;
            tex.filterMode = FilterMode.Trilinear;
            // No levels are recomputed since all were read; the texture is made unreadable, which
            // lets Unity drop its CPU-side copy.
            tex.Apply(false, true);
            ((IDictionary)fTextures.GetValue(replacer))[tex.name] = tex;
            return true;
        }

        public static void Init(Harmony harmony)
        {
            // On any other renderer nothing is looked up, Present stays false and the mod loads as
            // it normally does.
            if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Direct3D12) return;
            tPatches = AccessTools.TypeByName("NS_HDValheimTextures.HarmonyPatches");
            if (tPatches == null) return;
            // Every lookup is guarded because a missing type leaves its members unresolvable.
            tCopy = AccessTools.Inner(tPatches, "ObjectDB_CopyOtherDB");
            tReplacer = AccessTools.TypeByName("NS_HDValheimTextures.TextureReplacer");
            tStream = AccessTools.TypeByName("NS_HDValheimTextures.BundleTools.BundleStream");
            tItem = AccessTools.TypeByName("NS_HDValheimTextures.BundleTools.CBDirectoryItem");
            tType = tReplacer != null ? AccessTools.Inner(tReplacer, "TextureType") : null;
            var tMod = AccessTools.TypeByName("NS_HDValheimTextures.Mod");
            fMod = AccessTools.Field(tPatches, "Mod");
            fReplacer = tMod != null ? AccessTools.Field(tMod, "TextureReplacer") : null;
            fHud = tMod != null ? AccessTools.Field(tMod, "Hud") : null;
            fMainPath = tReplacer != null ? AccessTools.Field(tReplacer, "m_MainBundlePath") : null;
            fOverridePath = tReplacer != null ? AccessTools.Field(tReplacer, "m_OverrideBundlePath") : null;
            pLength = tItem != null ? AccessTools.Property(tItem, "Length") : null;
            mUnload = AccessTools.Method(tPatches, "Unload");

            Size = Plugin.Instance.Config.Bind("Loading", "HD texture size", HdSize.Automatic,
                "HD Valheim Textures (DirectX 12): how big its textures may load. Automatic: the sharpest size that fits about half of the graphics card's memory, so the game never runs out. Full: every texture at full size (needs a card with more memory than the set: 28 GB).");

            // What reading a texture straight from the bundle file needs.
            if (tItem != null)
            {
                pName = AccessTools.Property(tItem, "Name"); pWidth = AccessTools.Property(tItem, "Width");
                pHeight = AccessTools.Property(tItem, "Height"); pLinear = AccessTools.Property(tItem, "Linear");
                pOffset = AccessTools.Property(tItem, "Offset");
            }
            fTextures = tReplacer != null ? AccessTools.Field(tReplacer, "m_Textures") : null;
            mGetCustom = tReplacer != null ? AccessTools.Method(tReplacer, "GetCustomTextures") : null;
            mLoadBundle = tReplacer != null ? AccessTools.Method(tReplacer, "LoadBundleTexture") : null;
            mLoadCustom = tReplacer != null ? AccessTools.Method(tReplacer, "LoadCustomTextures") : null;
            mReadDir = tStream != null ? AccessTools.Method(tStream, "ReadDirectory") : null;
            pValid = tStream != null ? AccessTools.Property(tStream, "IsValid") : null;
            mArmor = tCopy != null ? AccessTools.Method(tCopy, "ReplaceObjectDBArmorTextures") : null;
            mMenu = tCopy != null ? AccessTools.Method(tCopy, "ReplaceMenuSceneTextures") : null;
            var tHud = fHud?.FieldType;
            mEnableHud = tHud != null ? AccessTools.Method(tHud, "EnableHud") : null;
            mDisableHud = tHud != null ? AccessTools.Method(tHud, "DisableHud") : null;
            var original = tCopy != null ? AccessTools.Method(tCopy, "LoadTextures") : null;
            // One missing member leaves the original loader unpatched.
            if (original == null || fMod == null || fReplacer == null || fHud == null || fMainPath == null
                || fOverridePath == null || pLength == null || mUnload == null || tType == null
                || mGetCustom == null || mLoadBundle == null || mLoadCustom == null || mReadDir == null
                || pValid == null || mArmor == null || mMenu == null || mEnableHud == null || mDisableHud == null)
            {
                Plugin.Log.LogWarning("HD Valheim Textures on DirectX 12: this version's loading steps weren't all found, so it loads as before (it may run out of memory on DX12).");
                return;
            }
            // Prefix is found by its name, so renaming it leaves this lookup null.
            harmony.Patch(original: original,
                prefix: new HarmonyMethod(typeof(HdTexturesDx12).GetMethod("Prefix", BindingFlags.NonPublic | BindingFlags.Static)));
            Plugin.Log.LogInfo("HD Valheim Textures on DirectX 12: its textures load over several frames.");
        }

        /// <summary>
        /// Returning false skips the original; the empty enumerator ends at once for its caller
        /// while Load runs as a separate coroutine.
        /// </summary>
        static bool Prefix(ref IEnumerator __result)
        {
            Plugin.Instance.StartCoroutine(Load());
            __result = Nothing();
            return false;
        }

        static IEnumerator Nothing() { yield break; }

        static IEnumerator Load()
        {
            var mod = fMod.GetValue(null);
            var replacer = fReplacer.GetValue(mod);
            var hud = fHud.GetValue(mod);
            // The notice is shown and a frame drawn before the slow scan starts.
            mEnableHud.Invoke(hud, null);
            yield return new WaitForEndOfFrame();
            // The other mod's own scan first, so its list (and anything else the loading relies on) is
            // filled the same way.
            mGetCustom.Invoke(replacer, null);
            yield return new WaitForEndOfFrame();

            var clock = Stopwatch.StartNew();
            var replaced = 0;
            // The mod's loader is called with this enum value for its texture type.
            var ddsType = Enum.Parse(tType, "DDS");
            // The labels appear in the log and are passed to the mod's loader.
            var sources = new[] { ("main", (string)fMainPath.GetValue(replacer)), ("material override", (string)fOverridePath.GetValue(replacer)) };
            long bytesTotal = 0, bytesDone = 0;
            var sizes = new List<(int w, int h, long len)>();
            var hasReader = pName != null && pWidth != null && pHeight != null && pLinear != null && pOffset != null && fTextures != null;
            foreach (var source in sources)
            {
                if (string.IsNullOrEmpty(source.Item2) || !File.Exists(source.Item2)) continue;
                // This pass only reads directories to total bytes and collect sizes; an invalid
                // bundle adds nothing here and is handled in the second pass.
                using (var probe = (IDisposable)Activator.CreateInstance(tStream, new object[] { source.Item2, FileAccess.Read }))
                    if ((bool)pValid.GetValue(probe))
                        foreach (var item in (IEnumerable)mReadDir.Invoke(probe, null))
                        {
                            var ln = Convert.ToInt64(pLength.GetValue(item));
                            bytesTotal += ln;
                            if (hasReader) sizes.Add(((int)pWidth.GetValue(item), (int)pHeight.GetValue(item), ln));
                        }
            }
            // The size cap the whole set is loaded with; without the direct reader everything loads at
            // full size the other mod's way.
            var estimate = bytesTotal;
            // Without the reader the estimate stays at the full byte total and no texture is
            // dropped.
            var safeCap = hasReader ? PickCap(sizes, out estimate) : int.MaxValue;
            if (hasReader)
                Status = safeCap == int.MaxValue
                    ? string.Format("Full size ({0:0.0} GB).", bytesTotal / 1073741824.0)
                    : string.Format("Up to {0} px ({1:0.0} GB of {2:0.0} GB, to fit this graphics card).", safeCap, estimate / 1073741824.0, bytesTotal / 1073741824.0);
            Plugin.Log.LogInfo("HD Valheim Textures (DirectX 12): " + (hasReader ? Status : "size budget unavailable (its loader changed), full size."));
            var smaller = 0;
            // Ended in the finally below, which also runs on the yield break and on exceptions.
            var step = RhLoading.Begin("Loading HD textures", 5f);
            try
            {
                foreach (var source in sources)
                {
                    if (string.IsNullOrEmpty(source.Item2) || !File.Exists(source.Item2)) continue;
                    using (var bundle = (IDisposable)Activator.CreateInstance(tStream, new object[] { source.Item2, FileAccess.Read }))
                    using (var raw = hasReader ? new FileStream(source.Item2, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan) : null)
                    {
                        // An invalid header unloads everything and hides the notice; the remaining
                        // bundles and the closing steps are skipped.
                        if (!(bool)pValid.GetValue(bundle))
                        {
                            Plugin.Log.LogWarning("HD Valheim Textures: " + source.Item1 + " bundle header not valid, unloading it (as it does itself).");
                            mUnload.Invoke(null, null);
                            mDisableHud.Invoke(hud, null);
                            yield break;
                        }
                        long drawnNow = 0;
                        var loadStart = Stopwatch.StartNew();

                        foreach (var item in (IEnumerable)mReadDir.Invoke(bundle, null))
                        {
                            // Textures of any size keep every level when there is no cap.
                            int d = safeCap == int.MaxValue ? 0 : Drops((int)pWidth.GetValue(item), (int)pHeight.GetValue(item), safeCap);
                            // Read straight from the file where possible, otherwise the other mod's own way.
                            if (raw != null && LoadDirect(replacer, item, raw, d)) { replaced++; if (d > 0) smaller++; }
                            else { var args = new object[] { item, bundle, replaced, ddsType, source.Item1 }; mLoadBundle.Invoke(replacer, args); replaced = (int)args[2]; }
                            // Let the screen draw a frame now and then.
                            long ln = Convert.ToInt64(pLength.GetValue(item));
                            // Every item's stored length counts, however it was loaded.
                            drawnNow += ln; bytesDone += ln;
                            // A frame is yielded after 256 MiB or 50 ms since the last one; five
                            // 60 MiB items with little elapsed time yield after the fifth.
                            if (drawnNow >= BudgetPerFrame || loadStart.Elapsed.TotalMilliseconds >= MsPerFrame)
                            {
                                drawnNow = 0;
                                // Progress is the fraction of bytes done across both bundles.
                                step.Set(bytesTotal > 0 ? (float)bytesDone / bytesTotal : 0f, null);
                                yield return null;
                                // Restarted after the yield, so the timer counts only loading
                                // work, not the drawn frame.
                                loadStart.Restart();
                            }
                        }
                    } // raw and bundle open only while their bundle is being read
                }
            }
            finally
            {
                step.End();
            }
            // Back to the game's own steps once every bundle is read.
            var customArgs = new object[] { replaced };
            // The count goes in and comes back through the argument array.
            mLoadCustom.Invoke(replacer, customArgs);
            replaced = (int)customArgs[0];
            Plugin.Log.LogInfo(string.Format("HD Valheim Textures (DirectX 12): loaded {0} replacement textures ({1} one size down or more) in {2:0.0} s.", replaced, smaller, clock.Elapsed.TotalSeconds));
            // The armor setup and the menu's own textures last, as the other mod does.
            mArmor.Invoke(null, null);
            mMenu.Invoke(null, null);
            // An error while hiding the notice is only logged, so loading still ends normally.
            try { mDisableHud.Invoke(hud, null); }
            catch (Exception e) { Plugin.Log.LogDebug("HD Valheim Textures notice already gone: " + (e.InnerException?.Message ?? e.Message)); }
            // One more frame lets the screen draw without the notice before the coroutine ends.
            yield return null;
        }
    }
}
