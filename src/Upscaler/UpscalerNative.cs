/*
 * Binds the native upscaling library and wraps its exports for the rest of the mod. Load confirms
 * the DLL sits in the mod folder and resolves it through a P/Invoke method emitted at run time,
 * first by absolute path and then by a path relative to Unity's x86_64 plugins folder. It then
 * checks the ABI number, installs the log callback and caches the event ids and feature flags.
 * Every public wrapper tests Loaded first, so calls made before a successful Load return 0, -1,
 * false or an empty string. Several setters keep the last values sent in static fields and skip
 * the native call when nothing changed.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace BrileRio.Upscaler
{
    /// <summary>Bindings for the native BravilorUpscaler.dll.</summary>
    internal static class UpscalerNative
    {
        /// <summary>
        /// Load compares the version the DLL reports against this number; any other value leaves
        /// Loaded false and Why naming both numbers.
        /// </summary>
        public const int Abi = 7;

        /// <summary>
        /// Set true only as the last step of Load, after every export call there has returned.
        /// </summary>
        public static bool Loaded { get; private set; }
        public static bool FsrReady { get; private set; }
        /// <summary>There is a DLSS file in the game folder or in the mod folder.</summary>
        public static bool DlssFile { get; private set; }

        /// <summary>The DLSS model preset last sent to the native side; only sent
        /// again when it changes.</summary>
        static int presetSent = -1;
        public static void DlssPreset(int preset)
        {
            // Example: DlssPreset(3) sends 3 and stores it, and a second DlssPreset(3) returns
            // here. presetSent is stored only after the native call returns, so a call that throws
            // is tried again next time.
            if (!Loaded || preset == presetSent) return;
            try { rup_dlss_preset(preset); presetSent = preset; } catch { }
        }

        /// <summary>The native DLSS state, 0 when the DLL is not loaded.</summary>
        public static int DlssState {
            get { try { return Loaded ? rup_dlss_state() : 0; } catch { return 0; } }
        }
        public static bool Xess12Ready { get; private set; }
        public static bool Xess11Ready { get; private set; }
        /// <summary>
        /// Empty after a successful Load; otherwise holds the reason the last Load stopped.
        /// </summary>
        public static string Why = "not loaded yet";
        /// <summary>Diagnostics for the settings page: which route loaded the DLL,
        /// or why it failed.</summary>
        public static string LoadRoute = "";

        /// <summary>
        /// The event pointer and ids are read from the DLL during Load and stay zero if Load
        /// stopped before reaching those calls.
        /// </summary>
        public static IntPtr EventFunc;
        public static int EventUpscale;
        public static int EventRelease;
        public static int EventFgPrep;
        public static int EventVrs;

        // ---- native exports --------------------------------------------------

        /// <summary>The native log. Level 2 and above are written as warnings.</summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void LogFn(int level, [MarshalAs(UnmanagedType.LPStr)] string msg);
        static LogFn logKeep; // MUST be held: unmanaged code keeps the callback

        /// <summary>
        /// These imports name the module without a path; Load runs CallThrough before any of them,
        /// so the module has already been loaded from an explicit path when the first of them
        /// binds.
        /// </summary>
        [DllImport("BravilorUpscaler", CallingConvention = CallingConvention.Cdecl)]
        static extern int rup_abi_version();
        [DllImport("BravilorUpscaler", CallingConvention = CallingConvention.Cdecl)]
        static extern void rup_set_log(LogFn log);
        [DllImport("BravilorUpscaler", CallingConvention = CallingConvention.Cdecl)]
        static extern int rup_status(out int unityLoaded, out int hasD3D12);
        /// <summary>
        /// The Unicode char set passes folder paths as UTF-16, so non-ASCII characters in a path
        /// reach the native side intact.
        /// </summary>
        [DllImport("BravilorUpscaler", CallingConvention = CallingConvention.Cdecl,
                   CharSet = CharSet.Unicode)]
        static extern int rup_fsr_load(string folder);
        [DllImport("BravilorUpscaler", CallingConvention = CallingConvention.Cdecl,
                   CharSet = CharSet.Unicode)]
        static extern void rup_dlss_set_folder(string folder);
        [DllImport("BravilorUpscaler", CallingConvention = CallingConvention.Cdecl,
                   CharSet = CharSet.Unicode)]
        static extern void rup_dlss_set_search(string folder);
        [DllImport("BravilorUpscaler", CallingConvention = CallingConvention.Cdecl)]
        static extern int rup_dlss_state();
        [DllImport("BravilorUpscaler", CallingConvention = CallingConvention.Cdecl)]
        static extern void rup_dlss_preset(int preset);
        [DllImport("BravilorUpscaler", CallingConvention = CallingConvention.Cdecl,
                   CharSet = CharSet.Unicode)]
        static extern int rup_xess_load(string folder);
        [DllImport("BravilorUpscaler", CallingConvention = CallingConvention.Cdecl)]
        static extern int rup_has_d3d11();
        [DllImport("BravilorUpscaler", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr rup_event_func();
        [DllImport("BravilorUpscaler", CallingConvention = CallingConvention.Cdecl)]
        static extern int rup_event_upscale();
        [DllImport("BravilorUpscaler", CallingConvention = CallingConvention.Cdecl)]
        static extern int rup_event_release();
        [DllImport("BravilorUpscaler", CallingConvention = CallingConvention.Cdecl)]
        static extern int rup_event_fgprep();
        [DllImport("BravilorUpscaler", CallingConvention = CallingConvention.Cdecl)]
        static extern void rup_counters(out int dispatched, out int failed, out int lastError);
        [DllImport("BravilorUpscaler", CallingConvention = CallingConvention.Cdecl)]
        static extern int rup_fg_install();
        [DllImport("BravilorUpscaler", CallingConvention = CallingConvention.Cdecl)]
        static extern int rup_event_vrs();
        [DllImport("BravilorUpscaler", CallingConvention = CallingConvention.Cdecl)]
        static extern int rup_vrs_install();
        [DllImport("BravilorUpscaler", CallingConvention = CallingConvention.Cdecl)]
        static extern void rup_vrs_off();
        [DllImport("BravilorUpscaler", CallingConvention = CallingConvention.Cdecl)]
        static extern int rup_vrs_passes();
        [DllImport("BravilorUpscaler", CallingConvention = CallingConvention.Cdecl)]
        static extern void rup_fg_counters(out int presents, out int indexReads, out int generated, out int error);
        [DllImport("BravilorUpscaler", CallingConvention = CallingConvention.Cdecl)]
        static extern void rup_fg_debug(out int why, out float intervalMs, out int prepared);
        /// <summary>
        /// Returns the state code, and the six out values carry the details that SlStatus exposes.
        /// </summary>
        [DllImport("BravilorUpscaler", CallingConvention = CallingConvention.Cdecl)]
        static extern int rup_sl_status(out int why, out int maxMultiplier, out int dynamic,
                                        out int presented, out int status, out int tagged);
        [DllImport("BravilorUpscaler", CallingConvention = CallingConvention.Cdecl)]
        static extern void rup_sl_options(int mode, int multiplier, float target);
        [DllImport("BravilorUpscaler", CallingConvention = CallingConvention.Cdecl)]
        static extern void rup_sl_sim_start(uint frame);
        [DllImport("BravilorUpscaler", CallingConvention = CallingConvention.Cdecl)]
        static extern void rup_sl_sim_end(uint frame);
        [DllImport("BravilorUpscaler", CallingConvention = CallingConvention.Cdecl)]
        static extern void rup_sl_dynres(int on, int width, int height);
        [DllImport("BravilorUpscaler", CallingConvention = CallingConvention.Cdecl)]
        static extern void rup_crumbs(out int mainT, out int renderT, out int presentT);
        [DllImport("BravilorUpscaler", CallingConvention = CallingConvention.Cdecl)]
        static extern void rup_sl_bypass(int on);

        /// <summary>The reason the last frame-generation submission was skipped.</summary>
        public static int FgWhy() {
            if (!Loaded) return 0;
            // Only the skip reason is used; the interval and the prepared flag are discarded.
            rup_fg_debug(out int why, out _, out _);
            return why;
        }

        /// <summary>The one diagnostic line for frame generation: presents, index reads,
        /// generated frames, errors, the last skip reason, the interval in ms and whether
        /// the frame's inputs were prepared.</summary>
        public static string FgDebug() {
            if (!Loaded) return "";
            // Makes two native reads per call; the interval is formatted to one decimal, so 16.666
            // ms shows as 16.7.
            rup_fg_counters(out int a, out int b, out int c, out int d);
            rup_fg_debug(out int why, out float ms, out int prepared);
            return $"presents {a}, index reads {b}, generated {c}, error {d}, " +
                   $"last skip {why}, interval {ms:0.0} ms, prepared {prepared}";
        }

        public static bool FgInstall() {
            // True only when the native side returns exactly 1; any other value, or an exception,
            // gives false.
            try { return Loaded && rup_fg_install() == 1; } catch { return false; }
        }

        /// <summary>presents / index reads / generated / error, for diagnostics.</summary>
        public static void FgCounters(out int presents, out int indexReads, out int generated, out int error) {
            // The outputs are zeroed first so that a caller gets all zeros when the DLL is not
            // loaded.
            presents = indexReads = generated = error = 0;
            if (Loaded) rup_fg_counters(out presents, out indexReads, out generated, out error);
        }

        public static int SlState()
        {
            // Keeps only the return value and discards all six details.
            try { return Loaded ? rup_sl_status(out _, out _, out _, out _, out _, out _) : 0; }
            catch { return 0; }
        }

        public static int SlStatus(out int why, out int max, out int dynamic, out int presented,
                                   out int status, out int tagged)
        {
            // The outputs are zeroed first, so the not-loaded case yields zeros everywhere.
            tagged = status = presented = dynamic = max = why = 0;
            try { return Loaded ? rup_sl_status(out why, out max, out dynamic,
                                                out presented, out status, out tagged) : 0; }
            catch { return 0; }
        }

        /// <summary>
        /// slMode starts at -1, so the first call sends unless it passes mode -1, multiplier 0 and
        /// target 0.
        /// </summary>
        static int slMode = -1, slMul; static float slTarget;
        /// <summary>Only pushed to the native side if mode, multiplier or target
        /// actually changed.</summary>
        public static void SlOptions(int mode, int multiplier, float target) {
            // Target is compared with exact float equality, so any change, however small, is sent.
            if (!Loaded || (mode == slMode && multiplier == slMul && target == slTarget)) return;
            // The cache is updated before the native call, so a call that throws is not repeated
            // for the same values (unlike DlssPreset).
            slMode = mode; slMul = multiplier; slTarget = target;
            try { rup_sl_options(mode, multiplier, target); } catch { }
        }


        /// <summary>Latched: only writes on a change.</summary>
        static int slDyn = -1, slDynW, slDynH;
        public static void SlDynRes(bool on, int width, int height) {
            int v = on ? 1 : 0;
            // Example: SlDynRes(true, 1920, 1080) sends once, and a repeat returns here; changing
            // only the width to 2560 sends again.
            if (!Loaded || (v == slDyn && width == slDynW && height == slDynH)) return;
            slDyn = v; slDynW = width; slDynH = height;
            try { rup_sl_dynres(v, width, height); } catch { }
        }


        /// <summary>Breadcrumbs from the main thread, the render thread and the present;
        /// -1 when they cannot be read.</summary>
        public static void Crumbs(out int m, out int r, out int p) {
            // -1 marks an unread value; it stays -1 if the DLL is not loaded or the call throws.
            m = r = p = -1;
            try { if (Loaded) rup_crumbs(out m, out r, out p); } catch { }
        }



        /// <summary>
        /// Both forward the caller's frame number unchanged and swallow any exception.
        /// </summary>
        public static void SlSimStart(uint frame) { try { if (Loaded) rup_sl_sim_start(frame); } catch { } }
        public static void SlSimEnd(uint frame) { try { if (Loaded) rup_sl_sim_end(frame); } catch { } }

        static int slBypass = -1;
        public static void SlBypass(bool on) {
            int v = on ? 1 : 0;
            // slBypass starts at -1, so the first call sends whichever value it gets.
            if (!Loaded || v == slBypass) return;
            slBypass = v;
            try { rup_sl_bypass(v); } catch { }
        }

        /// <summary>The native status, -1 when the DLL is not loaded.</summary>
        public static int Status(out int unityLoaded, out bool d3d12)
        {
            // The outputs are given defaults before the early return so they are always assigned.
            unityLoaded = 0; d3d12 = false;
            if (!Loaded) return -1;
            // The native int flag becomes a bool: any nonzero value means D3D12.
            int rc = rup_status(out unityLoaded, out int d); d3d12 = d != 0;
            return rc;
        }

        public static bool HasD3D11 {
            get { try { return Loaded && rup_has_d3d11() != 0; } catch { return false; } }
        }

        public static bool VrsInstall() {
            // True only for a native result of exactly 1.
            try { return Loaded && rup_vrs_install() == 1; } catch { return false; }
        }
        public static void VrsOff() { try { if (Loaded) rup_vrs_off(); } catch { } }
        public static int VrsPasses() { try { return Loaded ? rup_vrs_passes() : 0; } catch { return 0; } }

        public static void Load(string modDir)
        {
            // Load the exact file beside this managed DLL.
            string dll = Path.Combine(modDir, "BravilorUpscaler.dll");
            // A missing file returns before any native call, so LoadRoute stays empty and only Why
            // explains the failure.
            if (!File.Exists(dll))
            {
                Why = "BravilorUpscaler.dll is missing";
                return;
            }
            // -1 means no version was read by either route.
            int v = -1;
            // Try the absolute path first, then one relative to Unity's plugins folder.
            foreach (string loadAs in new[] { dll, RelativeToGamePlugins(dll) })
            {
                // RelativeToGamePlugins returns null when no relative path can be built, and that
                // route is skipped.
                if (string.IsNullOrEmpty(loadAs)) continue;
                // The first route that succeeds records its name and breaks the loop; a failure
                // records the exception type and moves on. If both routes fail, LoadRoute keeps
                // the last failure.
                try { v = CallThrough(loadAs); LoadRoute = loadAs == dll ? "full path" : "relative path"; }
                catch (Exception e) { LoadRoute = "failed: " + e.GetType().Name; continue; }
                break;
            }
            try
            {
                // When neither route read a version, the name-only import is tried; if that
                // throws, the catch below puts the message in Why.
                if (v < 0) v = rup_abi_version();
                // A mismatch returns before the log, events or features are set up, so Loaded
                // stays false.
                if (v != Abi) { Why = $"BravilorUpscaler.dll is version {v}, this mod needs {Abi}"; return; }
                logKeep = (level, msg) =>
                {
                    if (level >= 2) Plugin.Log.LogWarning("[upscaler] " + msg);
                    else Plugin.Log.LogInfo("[upscaler] " + msg);
                };
                // Installed before the FSR, XeSS and DLSS setup calls, so anything they log
                // through it reaches the mod log.
                rup_set_log(logKeep);

                EventFunc = rup_event_func();
                EventUpscale = rup_event_upscale();
                EventRelease = rup_event_release();
                EventFgPrep = rup_event_fgprep();
                EventVrs = rup_event_vrs();
                FsrReady = rup_fsr_load(modDir) == 1;
                // Bit flags: 1 marks XeSS 1.2 and 2 marks XeSS 1.1. For example, 3 sets both, and
                // 2 sets only Xess11Ready.
                int xe = rup_xess_load(modDir);
                Xess12Ready = (xe & 1) != 0;
                Xess11Ready = (xe & 2) != 0;

                // Where the DLSS files may live: the game folder, or the mod folder.
                string gameDir = BepInEx.Paths.GameRootPath;
                // Only file existence is checked here; the native side is separately given the mod
                // folder and the game folder.
                DlssFile = File.Exists(Path.Combine(gameDir, "nvngx_dlss.dll"))
                        || File.Exists(Path.Combine(modDir, "nvngx_dlss.dll"));
                rup_dlss_set_folder(modDir);
                rup_dlss_set_search(gameDir);

                // Set last, so an exception in any call above leaves Loaded false, while flags
                // already set above keep their values.
                Loaded = true; Why = "";
            }
            catch (Exception e) { Why = "BravilorUpscaler.dll failed: " + e.Message; }
        }

        /// <summary>Call an export on an explicit module path through a P/Invoke
        /// method defined in a dynamic assembly.</summary>
        static int CallThrough(string dll)
        {
            // Each call defines a fresh run-only dynamic assembly, so the P/Invoke can name a
            // module path chosen at run time rather than one fixed in a DllImport attribute.
            var asm = System.AppDomain.CurrentDomain.DefineDynamicAssembly(
                new System.Reflection.AssemblyName("BravilorUpscalerBridge"),
                System.Reflection.Emit.AssemblyBuilderAccess.Run);
            var mod = asm.DefineDynamicModule("BravilorUpscalerBridge");
            var type = mod.DefineType("Bridge",
                System.Reflection.TypeAttributes.Public |
                System.Reflection.TypeAttributes.Abstract |
                System.Reflection.TypeAttributes.Sealed);
            // The dll argument becomes the P/Invoke module name. The method is public, so the
            // later GetMethod call with default binding finds it.
            var method = type.DefinePInvokeMethod(
                "rup_abi_version", dll,
                System.Reflection.MethodAttributes.Public |
                System.Reflection.MethodAttributes.Static |
                System.Reflection.MethodAttributes.PinvokeImpl,
                System.Reflection.CallingConventions.Standard,
                typeof(int), System.Type.EmptyTypes,
                System.Runtime.InteropServices.CallingConvention.Cdecl,
                System.Runtime.InteropServices.CharSet.Ansi);
            // PreserveSig returns the native int as it is, rather than treating it as an HRESULT.
            method.SetImplementationFlags(method.GetMethodImplementationFlags() |
                System.Reflection.MethodImplAttributes.PreserveSig);
            var bridge = type.CreateType();
            // The first invoke loads the module and binds the export; a load or binding failure
            // throws to Load, which tries the next route.
            return (int)bridge.GetMethod("rup_abi_version").Invoke(null, null);
        }

        static string RelativeToGamePlugins(string path)
        {
            try
            {
                // Application.dataPath is the game's data folder, so the base becomes its
                // Plugins/x86_64 subfolder.
                string plugins = Path.Combine(UnityEngine.Application.dataPath, "Plugins", "x86_64");
                // The trailing separator makes the Uri a directory, so the relative path is
                // computed from inside x86_64 rather than from its parent.
                var baseUri = new Uri(plugins + Path.DirectorySeparatorChar);
                // Example: base C:\Game\Game_Data\Plugins\x86_64\ and a DLL in
                // C:\Game\BepInEx\plugins\Mod give
                // ..\..\..\BepInEx\plugins\Mod\BravilorUpscaler.dll. Unescaping turns %20 back into
                // spaces.
                var relUri = baseUri.MakeRelativeUri(new Uri(path));
                string rel = Uri.UnescapeDataString(relUri.ToString())
                    .Replace('/', Path.DirectorySeparatorChar);
                // On another drive or host MakeRelativeUri yields an absolute URI or a rooted path,
                // which is rejected so that route is skipped.
                return relUri.IsAbsoluteUri || Path.IsPathRooted(rel) ? null : rel;
            }
            catch { return null; }
        }

        /// <summary>What the upscaler saw: how many frames it dispatched and how many failed.
        /// This is how you tell "the event is not firing" from "FSR is failing" during a test.</summary>
        public static void Counters(out int dispatched, out int failed, out int lastError)
        {
            // Zeroed first so that callers get zeros when the DLL is not loaded.
            dispatched = failed = lastError = 0;
            if (Loaded) rup_counters(out dispatched, out failed, out lastError);
        }
    }
}
