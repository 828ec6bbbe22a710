/*
 * Loads the optional native helper library at runtime, binds each of its exports to a delegate
 * field, and exposes thin wrappers for terrain edits, mesh combining, detail-level building,
 * arrival-time prediction and lag checks. Load opens the file, checks its ABI number against Abi,
 * binds every rr_ export, sets the hybrid-core policy and calls rr_init; Ready turns true only
 * after all of that succeeds. Every wrapper calls through the delegate fields, so Reload can swap
 * in a freshly built library by rebinding them and callers reach the new code unchanged. A failure
 * in Load leaves Ready false and writes the reason into Status.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace BrileRio
{
    internal static unsafe class Native
    {
        /// <summary>
        /// Signature of the logging callback handed to rr_init: a severity level and a UTF-8
        /// message given as a pointer plus a byte count, which OnLog reads by that count.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void LogFn(int level, IntPtr utf8, int len);

        /// <summary>
        /// Must equal the number rr_abi_version returns; Load and Reload refuse a library reporting
        /// any other number, including 0 for a library without that export.
        /// </summary>
        public const uint Abi = 9;
        /// <summary>Which cores a render thread may run on (preferred where both kinds exist, in any case).</summary>
        public enum CoreKind
        {
            /// <summary>
            /// These numeric values are passed unchanged as an int to rr_cpu_pin_current, so they
            /// must match the native side's numbering.
            /// </summary>
            Performance = 0,
            Efficiency = 1,
            /// <summary>No core choice.</summary>
            Any = 2,
        }

        /// <summary>Keeps the logging delegate alive while the native library holds it.</summary>
        private static LogFn logKeep;
        private const string Lib = "brilerio";

        // ---- Delegates (replaced by a hot reload: Reload rebinds them) ----
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint D_rr_abi_version();
        /// <summary>
        /// Each delegate type mirrors one native export with the cdecl calling convention; Marshal
        /// builds the bound delegate from this type, so a mismatch in parameters or convention
        /// corrupts the call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int D_rr_init(LogFn log, int threads);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void D_rr_set_hybrid(int on);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int D_rr_cpu_info(int* perf, int* eff);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int D_rr_cpu_pin_current(int kind);

        /// <summary>Setting: whether threads may be pinned to a core class on a hybrid CPU.</summary>
        public static ConfigEntry<bool> Hybrid;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void D_rr_shutdown();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int D_rr_terrain_edit_heights(
            float* heights, byte* modified, float* levelDelta, float* smoothDelta, int n);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int D_rr_terrain_edit_paint(
            byte* mask, byte* modified, float* paint, int n);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int D_rr_mesh_register(int id,
            int nVerts, float* verts, float* normals, float* tangents, float* colors, float* uv0, float* uv1,
            int nSub, int* subCounts, uint* indices);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void D_rr_mesh_forget_all();
        /// <summary>
        /// The job handle is written through the last pointer; the poll, info, copy and free
        /// exports take that value.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int D_rr_mesh_combine_start(
            RrInstance* instances, int n, int nGroups, ulong* handle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int D_rr_mesh_combine_poll(ulong handle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int D_rr_mesh_combine_info(
            ulong handle, int group, int* nVerts, int* nIndices, uint* channels);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int D_rr_mesh_combine_copy(ulong handle,
            int group, float* verts, float* normals, float* tangents, float* colors, float* uv0, float* uv1, uint* indices);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void D_rr_mesh_combine_free(ulong handle);
        /// <summary>
        /// Like the combine job, this writes a handle that the poll, result and free exports take.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int D_rr_lod_start(RrLodMesh* meshes,
            int n, float* ratios, int nLevels, float maxError, ulong* handle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int D_rr_lod_poll(ulong handle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int D_rr_lod_result(ulong handle, int mesh,
            int level, int* subCounts, int nSub, uint* indices, int cap);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void D_rr_lod_free(ulong handle);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int D_rr_predict_eta(float px, float pz,
            float vx, float vz, float* seedX, float* seedZ, int nSeeds, float seedEta, float* xs, float* zs, int n,
            PredictParams* p, float* eta);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int D_rr_lag_push(LagSample* s);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void D_rr_lag_clear();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int D_rr_lag_judge(double now,
            float rewind, float hx, float hy, float hz, LagTuning* t, LagVerdict* v);

        /// <summary>
        /// Bind fills these through reflection: every static non-public delegate field whose name
        /// starts with rr_ is looked up as an export of that exact name, so adding such a field
        /// makes the export required and renaming one stops the library from loading.
        /// </summary>
        private static D_rr_abi_version rr_abi_version;
        private static D_rr_init rr_init;
        private static D_rr_set_hybrid rr_set_hybrid;
        private static D_rr_cpu_info rr_cpu_info;
        private static D_rr_cpu_pin_current rr_cpu_pin_current;
        private static D_rr_shutdown rr_shutdown;
        private static D_rr_terrain_edit_heights rr_terrain_edit_heights;
        private static D_rr_terrain_edit_paint rr_terrain_edit_paint;
        private static D_rr_mesh_register rr_mesh_register;
        private static D_rr_mesh_forget_all rr_mesh_forget_all;
        private static D_rr_mesh_combine_start rr_mesh_combine_start;
        private static D_rr_mesh_combine_poll rr_mesh_combine_poll;
        private static D_rr_mesh_combine_info rr_mesh_combine_info;
        private static D_rr_mesh_combine_copy rr_mesh_combine_copy;
        private static D_rr_mesh_combine_free rr_mesh_combine_free;
        private static D_rr_lod_start rr_lod_start;
        private static D_rr_lod_poll rr_lod_poll;
        private static D_rr_lod_result rr_lod_result;
        private static D_rr_lod_free rr_lod_free;
        private static D_rr_predict_eta rr_predict_eta;
        private static D_rr_lag_push rr_lag_push;
        private static D_rr_lag_clear rr_lag_clear;
        private static D_rr_lag_judge rr_lag_judge;

        /// <summary>
        /// Worker count passed to rr_init, kept so Reload starts the new library with the same
        /// value.
        /// </summary>
        private static int threadCount;

        /// <summary>
        /// SetLastError lets Load read the failure code through Marshal.GetLastWin32Error when
        /// LoadLibraryW returns null.
        /// </summary>
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryW(string path);

        [DllImport("kernel32", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);

        /// <summary>
        /// dlopen and dlsym are used on every platform that is not Win32NT.
        /// </summary>
        [DllImport("libdl.so.2", EntryPoint = "dlopen")]
        private static extern IntPtr DlOpen(string file, int flags);

        [DllImport("libdl.so.2", EntryPoint = "dlsym")]
        private static extern IntPtr DlSym(IntPtr handle, string name);

        /// <summary>
        /// Set true only at the end of a fully successful Load; Shutdown and Reload failures after
        /// the old library was stopped set it back to false.
        /// </summary>
        public static bool Ready { get; private set; }
        /// <summary>How many performance and how many efficiency cores the native library reports
        /// (both 0 when it reports none).</summary>
        public static int PerfCores { get; private set; }

        /// <summary>See <see cref="PerfCores"/>.</summary>
        public static int EffCores { get; private set; }

        /// <summary>Pin the calling thread to the preferred core class when the machine is hybrid and the
        /// setting is on. Cheap; safe to call at the top of every background thread entry.</summary>
        public static bool PinCurrent(CoreKind kind)
        {
            // Pinning is skipped when the library is not running, the setting is absent or off, or
            // rr_cpu_info reported no performance cores or failed.
            if (!Ready || Hybrid == null || !Hybrid.Value || PerfCores == 0)
            {
                return false;
            }

            try
            {
                // Only a native return of 1 counts as pinned; exceptions are swallowed so a thread
                // entry never fails over pinning.
                return rr_cpu_pin_current((int)kind) == 1;
            }
            catch
            {
                return false;
            }
        }

        // ---- Operations (rebind through the delegates: always the current library) ----

        public static int TerrainEditHeights(float[] heights, bool[] modified, float[] levelDelta, float[] smoothDelta)
        {
            // The heights array sets n; the other three must hold at least n entries, or -2 is
            // returned without calling native code. A null array throws here.
            int n = heights.Length;
            if (modified.Length < n || levelDelta.Length < n || smoothDelta.Length < n)
            {
                return -2;
            }

            // fixed pins the arrays so the garbage collector cannot move them during the native
            // call; an empty array yields a null pointer with n = 0. A C# bool takes one byte, so
            // the bool array is passed as bytes.
            fixed (float* h = heights)
            fixed (bool* m = modified)
            fixed (float* l = levelDelta)
            fixed (float* s = smoothDelta)
            {
                return rr_terrain_edit_heights(h, (byte*)m, l, s, n);
            }
        }

        public static int TerrainEditPaint(byte[] mask, bool[] modified, Color[] paint)
        {
            // Here modified sets n; mask needs four bytes per entry and paint one Color per entry,
            // so n = 100 requires at least 400 mask bytes and 100 colors.
            int n = modified.Length;
            if (mask.Length < n * 4 || paint.Length < n)
            {
                return -2;
            }

            fixed (byte* mk = mask)
            fixed (bool* m = modified)
            fixed (Color* p = paint)
            {
                // A Unity Color is four consecutive floats (r, g, b, a), so the pinned Color array
                // goes over as 4n floats.
                return rr_terrain_edit_paint(mk, (byte*)m, (float*)p, n);
            }
        }

        /// <summary>
        /// Raw-pointer wrapper: the caller must keep every buffer valid and unmoved for the call;
        /// the wrapper only forwards through the current delegate.
        /// </summary>
        public static int MeshRegister(int id, int nVerts, float* verts, float* normals, float* tangents,
            float* colors, float* uv0, float* uv1, int nSub, int* subCounts, uint* indices)
        {
            return rr_mesh_register(id, nVerts, verts, normals, tangents, colors, uv0, uv1, nSub, subCounts, indices);
        }

        public static void MeshForgetAll()
        {
            rr_mesh_forget_all();
        }

        /// <summary>
        /// The handle written here is the value MeshCombinePoll, MeshCombineInfo, MeshCombineCopy
        /// and MeshCombineFree take.
        /// </summary>
        public static int MeshCombineStart(RrInstance* p, int n, int groups, ulong* handle)
        {
            return rr_mesh_combine_start(p, n, groups, handle);
        }

        public static int MeshCombinePoll(ulong h)
        {
            return rr_mesh_combine_poll(h);
        }

        public static int MeshCombineInfo(ulong h, int g, int* nv, int* ni, uint* ch)
        {
            return rr_mesh_combine_info(h, g, nv, ni, ch);
        }

        public static int MeshCombineCopy(ulong h, int g, float* v, float* n, float* t, float* c, float* u0, float* u1,
            uint* i)
        {
            return rr_mesh_combine_copy(h, g, v, n, t, c, u0, u1, i);
        }

        public static void MeshCombineFree(ulong h)
        {
            rr_mesh_combine_free(h);
        }

        /// <summary>
        /// The handle written here is the value LodPoll, LodResult and LodFree take.
        /// </summary>
        public static int LodStart(RrLodMesh* meshes, int n, float* ratios, int nLevels, float maxError, ulong* handle)
        {
            return rr_lod_start(meshes, n, ratios, nLevels, maxError, handle);
        }

        public static int LodPoll(ulong h)
        {
            return rr_lod_poll(h);
        }

        public static int LodResult(ulong h, int mesh, int level, int* subCounts, int nSub, uint* indices, int cap)
        {
            return rr_lod_result(h, mesh, level, subCounts, nSub, indices, cap);
        }

        public static void LodFree(ulong h)
        {
            rr_lod_free(h);
        }

        public static int PredictEta(Vector2 player, Vector2 vel, float[] seedX, float[] seedZ, int nSeeds,
            float seedEta, float[] xs, float[] zs, int n, PredictParams p, float[] eta)
        {
            // Both coordinate lists and eta must hold n entries and both seed lists nSeeds
            // entries; otherwise -2 comes back with no native call.
            if (xs.Length < n || zs.Length < n || eta.Length < n || seedX.Length < nSeeds || seedZ.Length < nSeeds)
            {
                return -2;
            }

            fixed (float* sx = seedX)
            fixed (float* sz = seedZ)
            fixed (float* px = xs)
            fixed (float* pz = zs)
            fixed (float* pe = eta)
            {
                // Vector2.y is passed as the z argument. p is this method's by-value copy, so its
                // address stays valid for the synchronous call.
                return rr_predict_eta(player.x, player.y, vel.x, vel.y, sx, sz, nSeeds, seedEta, px, pz, n, &p, pe);
            }
        }

        public static int LagPush(LagSample s)
        {
            // s is the method's own copy; its address is only used for this call.
            return rr_lag_push(&s);
        }

        public static void LagClear()
        {
            rr_lag_clear();
        }

        public static int LagJudge(double now, float rewind, Vector3 hit, LagTuning t, out LagVerdict v)
        {
            // The native side writes into this local verdict, which is then copied to the out
            // parameter along with the return code.
            LagVerdict verdict;
            int r = rr_lag_judge(now, rewind, hit.x, hit.y, hit.z, &t, &verdict);
            v = verdict;
            return r;
        }

        // ---- Library management ----

        private static bool Windows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        private static IntPtr Open(string file)
        {
            // RTLD_NOW makes dlopen resolve every symbol at load, so a library with unresolved
            // dependencies fails here rather than at a later call.
            return Windows ? LoadLibraryW(file) : DlOpen(file, 2 /* RTLD_NOW */);
        }

        private static IntPtr Sym(IntPtr lib, string name)
        {
            return Windows ? GetProcAddress(lib, name) : DlSym(lib, name);
        }

        /// <summary>Fires after a successful <see cref="Reload"/> re-init.</summary>
        public static event Action Reloaded;

        /// <summary>
        /// Returns the name of the first delegate field with no matching export, or null once every
        /// field is assigned. Example: if rr_lag_judge is absent the result is "rr_lag_judge" and
        /// every field keeps its previous delegate. rr_abi_version is bound here as well, since its
        /// field carries the prefix.
        /// </summary>
        private static string Bind(IntPtr lib)
        {
            // Resolve every export and check before binding any field: a partial bind would leave mixed pointers.
            var found = new Dictionary<FieldInfo, Delegate>();
            foreach (FieldInfo f in typeof(Native).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
            {
                if (!f.Name.StartsWith("rr_") || !typeof(Delegate).IsAssignableFrom(f.FieldType))
                {
                    continue;
                }

                IntPtr p = Sym(lib, f.Name);
                if (p == IntPtr.Zero)
                {
                    return f.Name;
                }

                // The delegate is built with the field's own type, so its calling convention comes
                // from that type's attribute.
                found[f] = Marshal.GetDelegateForFunctionPointer(p, f.FieldType);
            }

            foreach (KeyValuePair<FieldInfo, Delegate> kv in found)
            {
                kv.Key.SetValue(null, kv.Value);
            }

            return null;
        }

        /// <summary>
        /// Calls the version export through a one-off delegate without touching the fields, so a
        /// mismatched library is rejected before anything is rebound; an absent export yields 0.
        /// </summary>
        private static uint AbiOf(IntPtr lib)
        {
            IntPtr p = Sym(lib, "rr_abi_version");
            return p == IntPtr.Zero
                ? 0
                : ((D_rr_abi_version)Marshal.GetDelegateForFunctionPointer(p, typeof(D_rr_abi_version)))();
        }

        /// <summary>Load the native library from the plugin's folder and initialize it. Anything that goes wrong
        /// leaves the systems on their game-code paths.</summary>
        public static void Load(string folder)
        {
            try
            {
                string path = Path.Combine(folder, Windows ? "brilerio.dll" : "libbravilor_performance.so");
                // A missing file is reported in Status and the game's code paths stay in use.
                if (!File.Exists(path))
                {
                    Status = "missing (" + Path.GetFileName(path) + "), game code used";
                    return;
                }

                IntPtr lib = Open(path);
                if (lib == IntPtr.Zero)
                {
                    Status = "could not load (error " + Marshal.GetLastWin32Error() + "), game code used";
                    return;
                }

                uint abi = AbiOf(lib);
                if (abi != Abi)
                {
                    Status = string.Format("ABI {0}, this mod needs {1}: game code used", abi, Abi);
                    return;
                }

                string missing = Bind(lib);
                if (missing != null)
                {
                    Status = "export " + missing + " missing, game code used";
                    return;
                }

                // Stored in a static field before init so the garbage collector keeps the callback
                // alive while native code holds its pointer; Reload passes this same instance.
                logKeep = OnLog;
                // Leaves two processors free with at least one worker: 8 logical processors give 6
                // threads, 2 or fewer give 1.
                threadCount = Math.Max(1, Environment.ProcessorCount - 2);
                // Policy set before init.
                rr_set_hybrid(Hybrid != null && Hybrid.Value ? 1 : 0);
                int rc = rr_init(logKeep, threadCount);
                // Any nonzero return is a failure and Ready stays false.
                if (rc != 0)
                {
                    Status = "init failed (" + rc + "), game code used";
                    return;
                }

                int pc;
                int ec;
                // A zero return means the counts are valid; otherwise both properties stay 0,
                // which makes PinCurrent a no-op.
                if (rr_cpu_info(&pc, &ec) == 0)
                {
                    PerfCores = pc;
                    EffCores = ec;
                }

                Ready = true;
                // Example result: "ready (ABI 9, 6 threads, hybrid CPU: 8 performance + 4
                // efficiency cores)"; the hybrid part appears only when performance cores were
                // reported.
                Status = string.Format("ready (ABI {0}, {1} threads", abi, threadCount)
                    + (PerfCores > 0 ? string.Format(", hybrid CPU: {0} performance + {1} efficiency cores",
                        PerfCores, EffCores) : "") + ")";
            }
            catch (Exception e)
            {
                // An exception from loading or any native call here leaves Ready false and records
                // its type and message.
                Ready = false;
                Status = "failed: " + e.GetType().Name + " " + e.Message + ", game code used";
            }
        }

        /// <summary>
        /// Counts reload attempts that reach the copy step; it numbers the temporary files and the
        /// success message.
        /// </summary>
        private static int reloads;

        /// <summary>Hot reload: load the freshly built library from a temporary copy (so the build can
        /// overwrite the original), shut the old one down, rebind, init, and tell the listeners.</summary>
        public static string Reload(string builtFile)
        {
            try
            {
                if (!Ready)
                {
                    return "the native library isn't running";
                }

                if (!File.Exists(builtFile))
                {
                    return "no file at " + builtFile;
                }

                // A distinct name per process and attempt, such as brilerio_live_1234_3.dll, makes
                // the loader open a new module instead of returning the one already loaded from
                // the same path.
                string temp = Path.Combine(Path.GetTempPath(),
                    "brilerio_live_" + Process.GetCurrentProcess().Id + "_" + (++reloads)
                    + Path.GetExtension(builtFile));
                File.Copy(builtFile, temp, true);
                IntPtr lib = Open(temp);
                if (lib == IntPtr.Zero)
                {
                    return "could not load the new library";
                }

                // A mismatched ABI is caught before the running library is shut down, so that
                // library keeps working.
                uint abi = AbiOf(lib);
                if (abi != Abi)
                {
                    return string.Format("the new library is ABI {0}, this mod needs {1} (rebuild the mod too)",
                        abi, Abi);
                }

                // Old instance down before rebinding.
                try
                {
                    // The old library is stopped before its delegates are replaced; an exception
                    // from it is ignored so the new library still gets bound.
                    rr_shutdown();
                }
                catch
                {
                }

                // The old library is already shut down at this point, so a failure here cannot
                // fall back to it and Ready turns false.
                string missing = Bind(lib);
                if (missing != null)
                {
                    Ready = false;
                    return "export " + missing + " missing: native systems off until restart";
                }

                // The hybrid setting is read again, so a change since Load applies to the new
                // library; logKeep and threadCount carry over from Load.
                rr_set_hybrid(Hybrid != null && Hybrid.Value ? 1 : 0);
                int rc = rr_init(logKeep, threadCount);
                if (rc != 0)
                {
                    Ready = false;
                    return "init failed (" + rc + "): native systems off until restart";
                }

                try
                {
                    // Listeners run only after a successful init; their exceptions are logged as
                    // warnings and the reload still reports success.
                    Reloaded?.Invoke();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Native reload listener: " + e.Message);
                }

                Plugin.Log.LogInfo(string.Format("Native library reloaded from {0} (reload {1}).", builtFile, reloads));
                return "reloaded (" + reloads + ")";
            }
            catch (Exception e)
            {
                return "failed: " + e.Message;
            }
        }

        /// <summary>
        /// Calls native shutdown only while running; Ready ends false either way, even if the
        /// native call throws.
        /// </summary>
        public static void Shutdown()
        {
            try
            {
                if (Ready)
                {
                    rr_shutdown();
                }
            }
            catch
            {
            }

            Ready = false;
        }

        /// <summary>
        /// Copies len bytes out of the native buffer, decodes them as UTF-8, and logs level 2 and
        /// above as warnings, lower levels as info. Every exception is swallowed so none propagates
        /// back into the native caller.
        /// </summary>
        private static void OnLog(int level, IntPtr utf8, int len)
        {
            try
            {
                var bytes = new byte[len];
                Marshal.Copy(utf8, bytes, 0, len);
                string msg = "[native] " + Encoding.UTF8.GetString(bytes);
                if (level >= 2)
                {
                    Plugin.Log.LogWarning(msg);
                }
                else
                {
                    Plugin.Log.LogInfo(msg);
                }
            }
            catch
            {
            }
        }

        /// <summary>Shown by the display features when they fall back: states the real reason.</summary>
        public static string Status { get; private set; } = "not loaded";

        /// <summary>
        /// Passed by pointer, so field order and sizes must match the native struct: T at 0, X to Z
        /// at 8 to 19, the four bytes at 20 to 23, BlockTimer at 24; the two pad bytes keep
        /// BlockTimer on a four-byte boundary.
        /// </summary>
        public struct LagSample
        {
            public double T;
            public float X;
            public float Y;
            public float Z;
            public byte Blocking;
            public byte Invincible;
            public byte Pad0;
            public byte Pad1;
            public float BlockTimer;
        }

        public struct LagTuning
        {
            public float MaxRewind;
            public float Jitter;
            public float JitterFrac;
            public float Height;
            public float Radius;
            public float ReachSlack;
        }

        /// <summary>
        /// Written by rr_lag_judge; the three flags plus Pad fill four bytes so BlockTimer and
        /// Rewind sit at offsets 4 and 8.
        /// </summary>
        public struct LagVerdict
        {
            public byte Ghost;
            public byte Blocking;
            public byte Dodged;
            public byte Pad;
            public float BlockTimer;
            public float Rewind;
        }

        /// <summary>
        /// Passed by pointer from PredictEta; the five floats must stay in this order to match the
        /// native layout.
        /// </summary>
        public struct PredictParams
        {
            public float Near;
            public float PathSecs;
            public float PathRadius;
            public float MinSpeed;
            public float WalkSpeed;
        }

        /// <summary>
        /// m holds 16 floats inline rather than a reference, so an array of these is one contiguous
        /// block the native side can read through a single pointer.
        /// </summary>
        public struct RrInstance
        {
            public int mesh;
            public int submesh;
            public int group;
            public fixed float m[16];
        }

        /// <summary>
        /// Holds raw pointers, so the memory each one points at must stay valid and unmoved at
        /// least for the LodStart call.
        /// </summary>
        public struct RrLodMesh
        {
            public float* Positions;
            public int NVerts;
            public uint* Indices;
            public int* SubCounts;
            public int NSub;
        }
    }
}
