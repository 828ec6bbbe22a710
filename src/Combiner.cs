/*
 * Turns the building pieces the game reports into merged per-area meshes and undoes that again,
 * driven from Update on timers. Once a second Scan files each piece into a square chunk and marks
 * changed chunks dirty. Twice a second BuildMode turns chunks near a held build tool back to real
 * pieces. Each frame RebuildOne picks one settled dirty chunk, which Build hands to a native
 * background job or BuildNow merges through Unity, and FinishOne takes in one finished job. Both
 * paths call Restore before Apply, so a chunk never holds two merged roots, and the chunk and
 * piece dictionaries are the state they all share.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BrileRio;

// Merges the meshes of the built pieces in each area (a square chunk of the map) into one mesh per material, shadow setting, layer
// and LOD level, and stops the pieces' own renderers and LOD groups from drawing. The pieces themselves stay as they are; only how
// they are drawn changes. Pieces that are not networked, carry an interactable, move, light, animate, carry cloth or a skinned mesh,
// are small, or stand in the Ashlands or Deep North are never merged. While a build tool is held, the areas around the player are
// drawn for real again.
public class Combiner : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so it refers to the most recently woken instance.
    /// </summary>
    public static Combiner Instance;
    /// <summary>
    /// Per-area state: Real means the area currently shows its original pieces because a build tool
    /// is near, and a non-zero Job with its Pending plan means a native merge is running.
    /// </summary>
    class Chunk
    {
        public Vector2Int Key;
        public readonly HashSet<WearNTear> Pieces = new();
        public readonly List<Renderer> Hidden = new();
        public readonly List<Mesh> Meshes = new();
        public readonly List<LODGroup> LodGroups = new();
        public GameObject Root;
        /// <summary>
        /// Dirty starts true, so a new chunk is merged once it has settled.
        /// </summary>
        public bool Dirty = true, Real;
        public readonly List<Vector3> Changed = new();   // spots of changed pieces, handed on when the area is given back
        public ulong Job;
        public Plan Pending;
        /// <summary>
        /// DirtyAt is the earliest rebuild time after a change; RetryAt holds rebuilds back after a
        /// failed build.
        /// </summary>
        public float DirtyAt, RetryAt;
        public Renderer[] Drawn;            // the area's renderers the far-land hiding was last written to
        public GameObject DrawnOf;          // ... and the Root they belong to
        /// <summary>
        /// The value last written to the Drawn renderers' forceRenderingOff, so renderers are only
        /// touched when it flips.
        /// </summary>
        public bool FarHidden;
    }
    readonly Dictionary<Vector2Int, Chunk> chunks = new();
    /// <summary>
    /// A piece's key is computed only when it is first seen, so a piece that later moves stays
    /// filed under its old chunk.
    /// </summary>
    readonly Dictionary<WearNTear, Vector2Int> where = new();
    /// <summary>
    /// Last Look bitmask seen per piece, compared on each scan.
    /// </summary>
    readonly Dictionary<WearNTear, int> looks = new();
    /// <summary>
    /// Cached result of Why; a null value means the piece may be merged. It is only dropped when
    /// the piece disappears or in RestoreAll.
    /// </summary>
    readonly Dictionary<WearNTear, string> skipWhy = new();
    /// <summary>
    /// Filled only while WiresShadowsCompat.Present.
    /// </summary>
    readonly Dictionary<WearNTear, Vector3> spots = new();   // where each piece is, for when it is removed
    /// <summary>
    /// Number of live pieces per skip reason, rebuilt by Count.
    /// </summary>
    public static readonly Dictionary<string, int> Skipped = new();
    /// <summary>
    /// Interactable type names, matched exactly, that do not keep a piece out of the merge.
    /// </summary>
    static readonly HashSet<string> Cosmetic = new() { "BannerColorizer" };
    /// <summary>
    /// size starts at 0, so the first Update sees a chunk size change and sets it.
    /// </summary>
    float scanAt, buildCheckAt, farAt, size;
    public static int NativeBuilt, UnityBuilt, Areas, CombinedPieces, HiddenRenderers, Meshes, Unreadable, Rebuilds;
    void Awake() { Instance = this; }
    void OnDestroy() { RestoreAll(); }
    /// <summary>
    /// Enabling does nothing here; merging resumes through Update.
    /// </summary>
    public void SetEnabled(bool on) { if (!on) RestoreAll(); }

    void Update()
    {
        if (!Plugin.CombineMeshes.Value || Player.m_localPlayer == null || ZNetScene.instance == null)
        {
            // The Count check means RestoreAll, with its summary log, runs once when merging stops
            // rather than on every frame.
            if (chunks.Count > 0) RestoreAll();
            return;
        }
        // A new chunk size makes every existing key wrong, so everything is undone and the next
        // scans file all pieces again.
        if (!Mathf.Approximately(size, Plugin.ChunkSize.Value)) { RestoreAll(); size = Plugin.ChunkSize.Value; }
        if (Time.time >= scanAt) { scanAt = Time.time + 1; Scan(); }
        if (Time.time >= buildCheckAt) { buildCheckAt = Time.time + 0.5f; BuildMode(); }
        // RebuildOne and FinishOne each handle at most one chunk per frame, spreading the merge
        // cost over frames.
        RebuildOne();
        FinishOne();
        if (Time.time >= farAt) { farAt = Time.time + 0.25f; FarHandOver(); }
        WiresShadowsCompat.HandBackDone();
    }

    // When far-land handling owns the distant pieces, an area whose hidden originals it has mostly switched off (judged from a sample
    // of up to about sixteen of them) has its merged renderers switched off as well, and on again when they come back.
    void FarHandOver()
    {
        bool swapped = FarLandsCompat.OwnsFarPieces;
        foreach (var c in chunks.Values)
        {
            if (c.Root == null) continue;
            // A rebuild makes a new Root, so the cached renderers are fetched again and FarHidden
            // resets to false because fresh renderers start drawn.
            if (c.DrawnOf != c.Root) { c.Drawn = c.Root.GetComponentsInChildren<Renderer>(true); c.DrawnOf = c.Root; c.FarHidden = false; }
            bool far = false;
            if (swapped && c.Hidden.Count > 0)
            {
                // Example: 100 hidden renderers give step 6 and sample indices 0, 6, …, 96, which
                // is 17 samples, so at least 9 must be off. Below 32 renderers the step is 1 and
                // all are checked.
                int step = Mathf.Max(1, c.Hidden.Count / 16), taken = 0, gone = 0;
                for (int i = 0; i < c.Hidden.Count; i += step)
                {
                    var r = c.Hidden[i];
                    if (r == null) continue;
                    taken++;
                    if (r.forceRenderingOff) gone++;
                }
                // Destroyed renderers are not counted; with none left the area counts as not far.
                far = taken > 0 && gone * 2 > taken;
            }
            if (far == c.FarHidden) continue;
            c.FarHidden = far;
            foreach (var r in c.Drawn) if (r != null) r.forceRenderingOff = far;
        }
    }

    /// <summary>
    /// Example with size 64: x = -10 gives floor(-0.16) = -1, so negative coordinates get their own
    /// chunk instead of sharing chunk 0. World z becomes the key's y.
    /// </summary>
    Vector2Int KeyOf(Vector3 p) => new(Mathf.FloorToInt(p.x / size), Mathf.FloorToInt(p.z / size));
    /// <summary>
    /// Bitmask of the active wear models: 1 new, 2 worn, 4 broken. Any change means the merged mesh
    /// shows a stale state.
    /// </summary>
    static int Look(WearNTear w) => (w.m_new != null && w.m_new.activeSelf ? 1 : 0)
                                  | (w.m_worn != null && w.m_worn.activeSelf ? 2 : 0)
                                  | (w.m_broken != null && w.m_broken.activeSelf ? 4 : 0);
    // A changed chunk is left alone until it has been the same for a moment, so it is not rebuilt over and over while pieces are placed.
    void Dirty(Chunk c) { c.Dirty = true; c.DirtyAt = Time.time + 0.4f; }

    void Scan()
    {
        // New pieces are added to the chunk they stand in, pieces whose wear state changed mark their chunk for a rebuild, and pieces
        // that are gone are removed from their chunk, which is given back when it has no pieces left.
        foreach (var w in WearNTear.GetAllInstances())
        {
            if (w == null) continue;
            if (where.TryGetValue(w, out var key))
            {
                int look = Look(w);
                // In a Real chunk looks[w] is left unchanged, so the difference is still seen by a
                // later scan once the chunk is merged again.
                if (looks.TryGetValue(w, out int was) && was != look && chunks.TryGetValue(key, out var held) && !held.Real)
                {
                    looks[w] = look;
                    Dirty(held);
                    // A spot is recorded only when a merged root exists; Restore passes these
                    // spots on.
                    if (held.Root != null && WiresShadowsCompat.Present) held.Changed.Add(w.transform.position);
                }
            }
            else
            {
                // New pieces are filed by where they stand now.
                key = KeyOf(w.transform.position);
                where[w] = key;
                looks[w] = Look(w);
                if (WiresShadowsCompat.Present) spots[w] = w.transform.position;
                if (!chunks.TryGetValue(key, out var c)) chunks[key] = c = new Chunk { Key = key };
                c.Pieces.Add(w);
                Dirty(c);
            }
        }
        // Destroyed pieces compare equal to null while still being dictionary keys. They are
        // collected first because the dictionary cannot change while it is enumerated.
        List<WearNTear> gone = null;
        foreach (var kv in where)
            if (kv.Key == null) (gone ??= new List<WearNTear>()).Add(kv.Key);
        if (gone != null) foreach (var k in gone)
        {
            var key = where[k];
            where.Remove(k);
            looks.Remove(k);
            skipWhy.Remove(k);
            bool held = spots.TryGetValue(k, out var was);
            spots.Remove(k);
            if (chunks.TryGetValue(key, out var c))
            {
                // The removed piece's last known position is queued only if the area was merged.
                if (held && c.Root != null) c.Changed.Add(was);
                c.Pieces.Remove(k);
                // An emptied chunk is undone, its running job freed, and dropped; otherwise it is
                // rebuilt once it settles.
                if (c.Pieces.Count == 0) { Restore(c); chunks.Remove(key); }
                else Dirty(c);
            }
        }
        Areas = 0;
        foreach (var c in chunks.Values) if (c.Root != null) Areas++;
    }

    // While a build tool is equipped, the chunks within the build tool radius of the player are drawn for real again, so placing
    // pieces works on the real ones; they are merged again once the tool is put away or the player moves off.
    void BuildMode()
    {
        var l = Player.m_localPlayer;
        var cur = l.GetCurrentWeapon();
        bool building = Plugin.ShowRealWhileBuilding.Value && cur != null && cur.m_shared.m_buildPieces != null;
        Vector3 p = l.transform.position;
        float radius = Plugin.BuildToolRadius.Value;
        foreach (var kv in chunks)
        {
            var c = kv.Value;
            bool near = false;
            if (building)
            {
                // dx and dy are the horizontal distances from the player to the nearest point of
                // the chunk square, 0 on an axis the player is inside. Example: size 64, chunk x
                // 64..128, player x 50 gives max(14, 0, -78) = 14.
                var origin = new Vector2(c.Key.x * size, c.Key.y * size);
                float dx = Mathf.Max(new[] { origin.x - p.x, 0f, p.x - (origin.x + size) });
                float dy = Mathf.Max(new[] { origin.y - p.z, 0f, p.z - (origin.y + size) });
                near = dx * dx + dy * dy < radius * radius;
            }
            if (near && !c.Real)
            {
                c.Real = true;
                // Restore abandons a running native job, so its result is never applied to an area
                // that now shows real pieces.
                Restore(c);
            }
            else if (!near && c.Real) { c.Real = false; Dirty(c); }
        }
    }

    /// <summary>
    /// Picks, among dirty chunks that are not Real, have no job running and are past DirtyAt and
    /// RetryAt, the one whose centre is nearest the player. The centre takes the player's height,
    /// so only horizontal distance counts.
    /// </summary>
    void RebuildOne()
    {
        Chunk best = null;
        float bd = float.MaxValue;
        Vector3 p = Player.m_localPlayer.transform.position;
        foreach (var kv in chunks)
        {
            var c = kv.Value;
            if (!c.Dirty || c.Real || c.Job != 0 || Time.time < c.DirtyAt || Time.time < c.RetryAt) continue;
            Vector3 centre = new((c.Key.x + .5f) * size, p.y, (c.Key.y + .5f) * size);
            float d = (centre - p).sqrMagnitude;
            if (d < bd) { bd = d; best = c; }
        }
        if (best != null) Build(best);
    }

    // Why a piece is kept out of the merge, worked out once per piece and remembered (null when it may be merged): it must be
    // networked, carry no interactable that matters, not move, light, animate or carry cloth or a skinned mesh, not be small,
    // and not stand in the Ashlands or Deep North.
    string Why(WearNTear w)
    {
        if (skipWhy.TryGetValue(w, out var known)) return known;
        string why = null;
        // Checks run in order and only the first matching reason is kept.
        var nv = w.GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid()) why = "not networked";
        else if (Blocking(w) is { } ic) why = "interactable: " + ic.GetType().Name;
        else if (w.GetComponentInParent<Rigidbody>() || w.GetComponentInChildren<Rigidbody>(true)) why = "moves (ship, cart)";
        else if (w.GetComponentInChildren<Light>(true)) why = "light";
        else if (w.GetComponentInChildren<Animator>(true)) why = "animated";
        else if (w.GetComponentInChildren<SkinnedMeshRenderer>(true) || w.GetComponentInChildren<Cloth>(true)) why = "cloth / skinned";
        else if (DecorCull.Small(w)) why = "small piece (draw distance)";
        else
        {
            // The biome is read at the piece's position the first time it is checked.
            var b = Heightmap.FindBiome(w.transform.position);
            if (b is Heightmap.Biome.AshLands or Heightmap.Biome.DeepNorth) why = "Ashlands / Deep North";
        }
        skipWhy[w] = why;
        return why;
    }

    // The first interactable on the piece that keeps it out of the merge; the cosmetic ones listed in Cosmetic do not.
    static Component Blocking(WearNTear w)
    {
        foreach (var i in w.GetComponentsInChildren<Interactable>(true))
            if (i is Component c && !Cosmetic.Contains(c.GetType().Name)) return c;
        return null;
    }

    /// <summary>
    /// Mesh names already logged by DrawnAsMesh, so each is reported once.
    /// </summary>
    static readonly HashSet<string> misplaced = new();

    // Returns true when the renderer went into the area; a renderer that did not stays drawn on its own.
    static bool Add(Dictionary<Group, List<CombineInstance>> groups, MeshRenderer r, int level, Matrix4x4 toLocal, WearNTear w, HashSet<Renderer> ours = null)
    {
        // A disabled renderer is still taken when it is in ours. This covers renderers this area
        // disabled in its previous merge, which is still in place when the native path gathers.
        // BuildNow passes null because it has already re-enabled them.
        if (r == null || !r.enabled && (ours == null || !ours.Contains(r)) || !r.gameObject.activeInHierarchy) return false;
        // The wet look stays on the piece.
        if (w.m_wet != null && r.transform.IsChildOf(w.m_wet.transform)) return false;
        var mf = r.GetComponent<MeshFilter>();
        var mesh = mf != null ? mf.sharedMesh : null;
        // A property block sets values for this renderer alone, which the shared merged renderer
        // would not carry.
        if (mesh == null || !mesh.isReadable || r.HasPropertyBlock()) return false;
        var mats = r.sharedMaterials;
        if (mats.Length == 0) return false;
        // One unusable material keeps the whole renderer out, not just its submesh.
        foreach (var m in mats) if (m == null || SeeThrough(m)) return false;
        if (!DrawnAsMesh(r, mesh, mf.transform)) return false;
        // Vertices end up relative to the chunk's corner, which matches the Root that Apply places
        // at plan.Origin.
        var matrix = toLocal * mf.transform.localToWorldMatrix;
        // The shadow casting the renderer really has goes on to the merged mesh it becomes part of.
        var shadows = WiresShadowsCompat.RealShadows(r);
        // Each submesh is paired with the material at the same index, and any extra submeshes or
        // materials past the shorter count are left out. Renderers that share level, material,
        // shadow mode, shadow receiving and layer land in the same list.
        for (int i = 0; i < mesh.subMeshCount && i < mats.Length; i++)
        {
            var g = new Group { Level = level, Mat = mats[i], Shadows = shadows, Receive = r.receiveShadows, Layer = r.gameObject.layer };
            if (!groups.TryGetValue(g, out var list)) groups[g] = list = new List<CombineInstance>();
            list.Add(new CombineInstance { mesh = mesh, subMeshIndex = i, transform = matrix });
        }
        return true;
    }

    // Materials that draw transparent (by render queue, RenderType tag, blend keywords or their shader or material name) are not
    // merged; the result is remembered per material.
    static bool SeeThrough(Material m)
    {
        if (seeThrough.TryGetValue(m, out bool known)) return known;
        var rt = m.GetTag("RenderType", true, "");
        var id = ((m.shader != null ? m.shader.name : "") + " " + m.name).ToLowerInvariant();
        // Name checks match substrings of the lowercased shader and material names, so a material
        // named "WindowFrame" also counts as see-through.
        known = m.renderQueue >= 2500 || rt.IndexOf("Transparent", StringComparison.OrdinalIgnoreCase) >= 0
           || rt.IndexOf("Fade", StringComparison.OrdinalIgnoreCase) >= 0
           || m.IsKeywordEnabled("_ALPHABLEND_ON") || m.IsKeywordEnabled("_ALPHAPREMULTIPLY_ON")
           || id.Contains("glass") || id.Contains("transparent") || id.Contains("fade") || id.Contains("window");
        // The static cache survives RestoreAll, so each material is judged and logged only once.
        seeThrough[m] = known;
        if (known) Plugin.Log.LogInfo($"Combined meshes: '{m.name}' ({(m.shader != null ? m.shader.name : "no shader")}, queue {m.renderQueue}, " +
            $"{rt}) is see-through, kept as real pieces.");
        return known;
    }

    // Whether the renderer is drawn where its mesh, placed by its transform, would be: its bounds must agree with the mesh's bounds
    // in world space in both centre and size. A renderer drawn elsewhere is kept out of the merge, and its mesh is logged once.
    static bool DrawnAsMesh(Renderer r, Mesh mesh, Transform t)
    {
        var b = mesh.bounds;
        var m = t.localToWorldMatrix;
        Vector3 c = m.MultiplyPoint3x4(b.center);
        Vector3 e = b.extents;
        // World half-extents of the transformed box: each world axis sums the absolute matrix row
        // entries times the local extents. Example: extents (1,1,1), scale 2 and a 90° turn about
        // y give (2,2,2).
        Vector3 axis = new(Mathf.Abs(m.m00) * e.x + Mathf.Abs(m.m01) * e.y + Mathf.Abs(m.m02) * e.z,
                           Mathf.Abs(m.m10) * e.x + Mathf.Abs(m.m11) * e.y + Mathf.Abs(m.m12) * e.z,
                           Mathf.Abs(m.m20) * e.x + Mathf.Abs(m.m21) * e.y + Mathf.Abs(m.m22) * e.z);
        var rb = r.bounds;
        // Tolerances grow with size. For bounds with an extents magnitude of 10, the centre may be
        // off by less than 0.75 and the extents by less than 1.25.
        bool ok = (rb.center - c).magnitude < .25f + .05f * rb.extents.magnitude
            && (rb.extents - axis).magnitude < .25f + .1f * rb.extents.magnitude;
        if (!ok && misplaced.Add(mesh.name))
            Plugin.Log.LogInfo($"Combined meshes: '{Utils.GetPrefabName(r.transform.root.gameObject)}' renderer '{r.name}' (mesh '{mesh.name}') " +
                $"is drawn away from its mesh (centre off {(rb.center - c).magnitude:0.00} m, size {rb.size} vs {2 * axis}); kept as a real piece.");
        return ok;
    }

    void Build(Chunk c)
    {
        // Prevents a second job from starting while one is running.
        if (c.Job != 0) return;
        if (c.Real) { Restore(c); c.Dirty = false; return; }
        // When the native merger is usable (and not only running as a shadow check), the area is handed to it as a background job;
        // when it cannot take the area, Unity's own merge builds it right away.
        if (RustMeshes.Usable && !RustMeshes.Shadow.Value)
        {
            Plan plan = null;
            // The area's currently hidden renderers are passed as ours because its previous merge
            // is still in place while this job runs.
            try { plan = Gather(c, new HashSet<Renderer>(c.Hidden)); }
            catch (Exception e) { Plugin.Log.LogWarning($"Combined area {c.Key}: {e.Message}"); }
            // Nothing in the area can be merged: the pieces stay as they are and the area is marked as built.
            if (plan != null && plan.Groups.Count == 0) { Restore(c); c.Dirty = false; Count(); return; }
            bool ready = plan != null;
            // One mesh the native merger does not support sends the whole area to Unity's merge.
            if (ready) foreach (var g in plan.Groups.Values) foreach (var ci in g) if (!RustMeshes.Supports(ci.mesh)) { ready = false; break; }
            if (ready)
            {
                // Order fixes the group sequence, so result index i in FinishOne maps back to the
                // same group.
                plan.Order = new List<Group>(plan.Groups.Keys);
                var lists = new List<List<CombineInstance>>();
                foreach (var g in plan.Order) lists.Add(plan.Groups[g]);
                ulong job = RustMeshes.Start(lists);
                // While the job runs, the old merged root keeps drawing until FinishOne swaps it.
                // A job id of 0 means the job did not start, so the area falls through to
                // BuildNow.
                if (job != 0) { c.Job = job; c.Pending = plan; c.Dirty = false; return; }
            }
        }
        BuildNow(c);
    }

    // Takes in at most one finished native job per frame: a failed job is retried a second later, and when a mesh cannot be
    // collected the area is merged by Unity instead.
    void FinishOne()
    {
        foreach (var kv in chunks)
        {
            var c = kv.Value;
            if (c.Job == 0) continue;
            int state = RustMeshes.Poll(c.Job);
            // State 0 is still running; 1 is success.
            if (state == 0) continue;
            var plan = c.Pending; ulong job = c.Job; c.Job = 0; c.Pending = null;
            // A failed job is retried a second later. A job for an area that turned Real is only
            // freed.
            if (state != 1 || c.Real) { RustMeshes.Free(job); if (!c.Real) { c.Dirty = true; c.RetryAt = Time.time + 1f; } return; }
            // The old merge is removed only now, so the area is never left without a drawn mesh
            // while the job runs.
            Restore(c);
            var made = new Dictionary<Group, Mesh>();
            bool ok = true;
            for (int i = 0; i < plan.Order.Count && ok; i++)
            {
                var mesh = RustMeshes.Collect(job, i, $"RP_Area {c.Key.x},{c.Key.y}");
                if (mesh == null) ok = false; else made[plan.Order[i]] = mesh;
            }
            RustMeshes.Free(job);
            // Meshes already collected are destroyed before Unity merges the area instead.
            if (!ok) { foreach (var m in made.Values) UnityEngine.Object.Destroy(m); BuildNow(c); }
            else { Apply(c, plan, g => made[g]); NativeBuilt++; }
            return;
        }
    }

    /// <summary>
    /// Merges synchronously on the main thread.
    /// </summary>
    void BuildNow(Chunk c)
    {
        // Restore runs first, so the originals are enabled again and Gather needs no ours set.
        Restore(c);
        c.Dirty = false;
        if (c.Real) return;
        try
        {
            var plan = Gather(c, null);
            // With nothing mergeable the area stays restored and is not dirty.
            if (plan.Groups.Count == 0) return;
            Apply(c, plan, g =>
            {
                // 32-bit indices let one merged mesh exceed 65535 vertices.
                var mesh = new Mesh { name = $"RP_Area {c.Key.x},{c.Key.y}", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                // Merging submeshes yields the single submesh the one-material renderer draws, and
                // the CombineInstance matrices are applied.
                mesh.CombineMeshes(plan.Groups[g].ToArray(), true, true);
                if (RustMeshes.Shadow.Value && Native.Ready) ShadowCheck(c, plan.Groups[g], mesh);
                return mesh;
            });
            UnityBuilt++;
        }
        catch (Exception e)
        {
            // After any exception the area is restored and held back for 30 seconds.
            Plugin.Log.LogWarning($"Combined area {c.Key}: {e.Message}; drawing it normally for 30 s");
            Restore(c);
            c.Dirty = true;
            c.RetryAt = Time.time + 30f;
        }
        finally { Count(); }
    }

    /// <summary>
    /// Runs the native merger on the same list, blocking for up to 5 seconds while polling, and
    /// compares its mesh with Unity's before destroying its own copy.
    /// </summary>
    static void ShadowCheck(Chunk c, List<CombineInstance> list, Mesh unity)
    {
        foreach (var ci in list) if (!RustMeshes.Supports(ci.mesh)) return;
        var lists = new List<List<CombineInstance>> { list };
        ulong job = RustMeshes.Start(lists);
        if (job == 0) return;
        var until = DateTime.UtcNow.AddSeconds(5);
        int state; while ((state = RustMeshes.Poll(job)) == 0 && DateTime.UtcNow < until) System.Threading.Thread.Sleep(0);
        var mine = state == 1 ? RustMeshes.Collect(job, 0, "shadow") : null;
        RustMeshes.Free(job);
        RustMeshes.Compare(unity, mine, $"area {c.Key.x},{c.Key.y} ({list.Count} parts)");
        if (mine != null) UnityEngine.Object.Destroy(mine);
    }

    Plan Gather(Chunk c, HashSet<Renderer> ours)
    {
        var plan = new Plan();
        // The chunk's minimum corner at height 0.
        plan.Origin = new Vector3(c.Key.x * size, 0, c.Key.y * size);
        var toLocal = Matrix4x4.Translate(-plan.Origin);
        var groups = plan.Groups;
        var hide = plan.Hide;
        var withLod = new List<(WearNTear, Renderer[], int)>();
        int levels = 0;
        // Each LOD level's renderers of a piece go into that level of the area, and the piece's transition heights, relative to its
        // own size, are noted per level; renderers outside any LOD group are drawn at every level.
        foreach (var w in c.Pieces)
        {
            if (w == null || Why(w) != null) continue;
            // Only the first LOD group found in a piece's children is used.
            var lod = w.GetComponentInChildren<LODGroup>(true);
            var own = new HashSet<Renderer>();
            if (lod != null)
            {
                // The piece's LOD group is switched off only when the merge takes all its renderers.
                bool allTaken = true;
                var lods = lod.GetLODs();
                // The LOD group's world size, at least 0.5, divides the transition heights so they
                // are relative to the piece. Example: size 4 at scale 1.5 gives span 6, and a
                // height of 0.3 becomes 0.05.
                float span = Mathf.Max(.5f, lod.size * Mathf.Max(lod.transform.lossyScale.x, lod.transform.lossyScale.y, lod.transform.lossyScale.z));
                for (int i = 0; i < lods.Length; i++)
                {
                    if (lods[i].renderers == null) continue;
                    foreach (var r in lods[i].renderers)
                    {
                        if (r == null) continue;
                        // Recorded even if not merged, so the loop below does not add it again
                        // outside the LOD levels.
                        own.Add(r);
                        if (r is MeshRenderer mr && Add(groups, mr, i, toLocal, w, ours)) hide.Add(r);
                        else allTaken = false;
                    }
                    while (plan.Heights.Count <= i) plan.Heights.Add(new List<float>());
                    plan.Heights[i].Add(lods[i].screenRelativeTransitionHeight / span);
                }
                if (lods.Length > levels) levels = lods.Length;
                if (allTaken) plan.LodGroups.Add(lod);
                if (lods.Length > 0) withLod.Add((w, lods[lods.Length - 1].renderers, lods.Length));
            }
            // Only active renderers outside the piece's LOD group are taken, at level -1, which
            // Apply parents directly under Root where no LOD level governs them.
            foreach (var mr in w.GetComponentsInChildren<MeshRenderer>(false))
                if (!own.Contains(mr) && Add(groups, mr, -1, toLocal, w, ours)) hide.Add(mr);
        }
        // A piece with fewer LOD levels than the area keeps its last level's renderers in every level after it.
        foreach (var (w, keep, atFirst) in withLod)
        {
            // Example: in an area with 3 levels, a piece with 2 has its level-1 renderers added
            // again at level 2. They are already in hide from the first pass.
            for (int i = atFirst; i < levels; i++)
            {
                if (keep == null) continue;
                foreach (var r in keep)
                    if (r is MeshRenderer mr) Add(groups, mr, i, toLocal, w, ours);
            }
        }
        plan.Levels = levels;
        return plan;
    }

    void Apply(Chunk c, Plan plan, Func<Group, Mesh> make)
    {
        int levels = plan.Levels;
        c.Root = new GameObject($"RP_Area {c.Key.x},{c.Key.y}");
        // Matches the toLocal offset used in Add.
        c.Root.transform.position = plan.Origin;
        var lodRoots = new Transform[levels];
        for (int i = 0; i < levels; i++)
        {
            var t = new GameObject("LOD" + i).transform;
            t.SetParent(c.Root.transform, false);
            lodRoots[i] = t;
        }
        foreach (var kv in plan.Groups)
        {
            var mesh = make(kv.Key);
            // Frees the CPU copy of the mesh, so it is no longer readable.
            mesh.UploadMeshData(true);
            c.Meshes.Add(mesh);
            var go = new GameObject(kv.Key.Mat.name) { layer = kv.Key.Layer };
            // Level -1 groups sit under Root itself.
            go.transform.SetParent(kv.Key.Level >= 0 ? lodRoots[kv.Key.Level] : c.Root.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = kv.Key.Mat;
            mr.shadowCastingMode = kv.Key.Shadows;
            mr.receiveShadows = kv.Key.Receive;
        }
        if (levels > 0)
        {
            var lod = c.Root.AddComponent<LODGroup>();
            var lods = new LOD[levels];
            // The placeholder heights only need to be descending for this first SetLODs.
            // RecalculateBounds then gives lod.size for the real heights below.
            for (int i = 0; i < levels; i++) lods[i] = new LOD(0.5f / (i + 1), lodRoots[i].GetComponentsInChildren<Renderer>());
            lod.SetLODs(lods);
            lod.RecalculateBounds();
            // Each level switches at the pieces' average relative transition height scaled to the area's size, or at half the level
            // before it when none of its pieces has one, and always a little below the level before it.
            float top = 1f;
            for (int i = 0; i < levels; i++)
            {
                // Example: averages 0.05 and 0.01 with an area size of 64 give 3.2, clamped to
                // 0.98, and then 0.64, which stays under 0.98 × 0.98.
                float h = i < plan.Heights.Count && plan.Heights[i].Count > 0 ? Average(plan.Heights[i]) * lod.size : top * .5f;
                h = Mathf.Clamp(h, 0.0005f, top * .98f);
                top = h;
                lods[i].screenRelativeTransitionHeight = h;
            }
            // While far-land handling owns the distant pieces, the last level is never culled by distance.
            if (FarLandsCompat.OwnsFarPieces) lods[levels - 1].screenRelativeTransitionHeight = 0;
            lod.SetLODs(lods);
        }
        // The pieces' own LOD groups and the renderers the merge took over stop drawing.
        foreach (var lg in plan.LodGroups) if (lg != null) lg.enabled = false;
        c.LodGroups.AddRange(plan.LodGroups);
        foreach (var r in plan.Hide) if (r != null) r.enabled = false;
        // Kept on the chunk so Restore can turn them back on.
        c.Hidden.AddRange(plan.Hide);
        Rebuilds++;
        Count();
    }

    /// <summary>
    /// The list must not be empty; Apply checks its Count first.
    /// </summary>
    static float Average(List<float> l) { float s = 0; foreach (var x in l) s += x; return s / l.Count; }

    static readonly Dictionary<UnityEngine.Material, bool> seeThrough = new();
    /// <summary>
    /// Frees running jobs, undoes every area and clears all tracking, so the next Scan files every
    /// piece and judges it again. The build counters are logged and then reset.
    /// </summary>
    public void RestoreAll()
    {
        foreach (var kv in chunks)
        {
            var c = kv.Value;
            Restore(c);
        }
        RustMeshes.Summary();
        if (NativeBuilt + UnityBuilt > 0) Plugin.Log.LogInfo($"Combined meshes: {NativeBuilt} area builds merged by BrileRio, {UnityBuilt} by Unity.");
        NativeBuilt = UnityBuilt = 0;
        chunks.Clear();
        where.Clear();
        looks.Clear();
        skipWhy.Clear();
        spots.Clear();
        WiresShadowsCompat.HandBackDone();
        Count();
    }
    /// <summary>
    /// Undoes Apply. It re-enables the hidden renderers and reports each to the compat layer,
    /// passes on changed spots only if a merged root existed, re-enables the pieces' LOD groups,
    /// and destroys the merged meshes and root. On an area with nothing merged it only clears its
    /// lists. A native job still running for the area is freed first, so it is never applied.
    /// </summary>
    static void Restore(Chunk c)
    {
        if (c.Job != 0) { RustMeshes.Free(c.Job); c.Job = 0; c.Pending = null; }
        foreach (var r in c.Hidden) if (r != null) { r.enabled = true; WiresShadowsCompat.HandedBack(r); }
        c.Hidden.Clear();
        if (c.Changed.Count > 0) { if (c.Root != null) WiresShadowsCompat.PiecesChanged(c.Changed); c.Changed.Clear(); }
        foreach (var lg in c.LodGroups) if (lg != null) lg.enabled = true;
        c.LodGroups.Clear();
        foreach (var m in c.Meshes) if (m != null) UnityEngine.Object.Destroy(m);
        c.Meshes.Clear();
        if (c.Root != null) UnityEngine.Object.Destroy(c.Root);
        c.Root = null;
    }
    void Count()
    {
        HiddenRenderers = CombinedPieces = Areas = Meshes = Unreadable = 0;
        Skipped.Clear();
        // A piece with several hidden renderers is counted once.
        var seen = new HashSet<WearNTear>();
        foreach (var c in chunks.Values)
        {
            if (c.Root != null) Areas++;
            Meshes += c.Meshes.Count;
            HiddenRenderers += c.Hidden.Count;
            foreach (var r in c.Hidden)
                if (r != null && r.GetComponentInParent<WearNTear>() is { } w) seen.Add(w);
        }
        CombinedPieces = seen.Count;
        foreach (var kv in skipWhy)
            if (kv.Value != null && kv.Key != null) Skipped[kv.Value] = Skipped.TryGetValue(kv.Value, out int n) ? n + 1 : 1;
    }
    /// <summary>
    /// Key of one merged mesh, compared by its field values. A Level of -1 means outside any LOD
    /// level.
    /// </summary>
    struct Group
    {
        public int Level;
        public Material Mat;
        public UnityEngine.Rendering.ShadowCastingMode Shadows;
        public bool Receive;
        public int Layer;
    }
    /// <summary>
    /// Result of Gather. Order is set only on the native path.
    /// </summary>
    class Plan
    {
        public int Levels;
        public Vector3 Origin;
        public readonly Dictionary<Group, List<CombineInstance>> Groups = new();
        public readonly List<Renderer> Hide = new();
        public readonly List<LODGroup> LodGroups = new();
        public readonly List<List<float>> Heights = new();
        public List<Group> Order;
    }
}
