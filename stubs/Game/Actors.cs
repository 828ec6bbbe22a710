// Stands in for the game's creatures, players, building pieces and machines, and the game loop
// parts that drive them (MonoUpdaters, WearNTearUpdater): plain bodies doing the game's part, with
// counters the host reads to see what ran. Methods the plug-in patches are kept from inlining.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IUpdateAI { bool UpdateAI(float dt); }
public interface Interactable { }

public static class MonoUpdatersExtra
{
    /// <summary>Updates each AI through container, a copy of source, so source may change meanwhile.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void UpdateAI(List<IUpdateAI> container, List<IUpdateAI> source, float deltaTime)
    {
        container.AddRange(source);
        foreach (var a in container) a.UpdateAI(deltaTime);
        container.Clear();
    }
}

/// <summary>The game's fixed-step driver of AI, ships and floating objects.</summary>
public class MonoUpdaters : MonoBehaviour
{
    readonly List<IUpdateAI> container = new List<IUpdateAI>();
    void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        MonoUpdatersExtra.UpdateAI(container, BaseAI.Instances, dt);
        foreach (var s in Ship.Instances.ToList()) s.CustomFixedUpdate(dt);
        foreach (var f in Floating.Instances.ToList()) f.CustomFixedUpdate(dt);
    }
}

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;
    public static float DistanceSqr(Vector3 a, Vector3 b) => (a - b).sqrMagnitude;
    public static string GetPrefabName(GameObject go)
    {
        string n = go.name;
        int i = n.IndexOf('(');
        return (i >= 0 ? n.Substring(0, i) : n).Trim();
    }
}

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning }
    public float m_damage;
    public Vector3 m_point;
    public bool m_dodgeable = true, m_blockable = true;
    public HitType m_hitType;
    public ZDOID m_attacker;
    public Character GetAttacker() => Character.GetAllCharacters().FirstOrDefault(c => c.m_nview != null && c.m_nview.GetZDO() is ZDO z && z.m_uid.Equals(m_attacker));
}

public class Character : MonoBehaviour
{
    static readonly List<Character> s_characters = new List<Character>();
    public bool m_boss;
    public float m_health = 100f;
    public ZNetView m_nview;
    /// <summary>Hits taken, blocked and dodged, for the host to read.</summary>
    public int m_hits, m_blocked, m_dodged;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); s_characters.Add(this); }
    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;
    public bool IsBoss() => m_boss;
    public virtual bool IsBlocking() => false;
    public virtual bool IsDodgeInvincible() => false;

    /// <summary>Damage from a hit, as the owner of the character takes it: dodged, blocked or taken.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        if (hit.m_dodgeable && IsDodgeInvincible()) { m_dodged++; return; }
        if (hit.m_blockable && IsBlocking()) { m_blocked++; return; }
        m_hits++;
        m_health -= hit.m_damage;
    }
    public void Damage(HitData hit) => RPC_Damage(hit.m_attacker.UserID, hit);
}

public class Humanoid : Character
{
    public bool m_blocking, m_dodging;
    float m_blockTimer = -1f;
    public ItemDrop.ItemData m_rightItem;

    void Update() { if (m_blocking) m_blockTimer += Time.deltaTime; else m_blockTimer = -1f; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool IsBlocking() => m_blocking && m_blockTimer >= 0f;
    public override bool IsDodgeInvincible() => m_dodging;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();
    protected override void Awake() { base.Awake(); s_players.Add(this); }
    protected override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }
    public static List<Player> GetAllPlayers() => s_players;
    /// <summary>The owner writes where the player is into its network object each frame, as the game does.</summary>
    void FixedUpdate() { if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().SetPosition(transform.position); }
    public bool IsDead() => m_health <= 0f;
}

public class BaseAI : MonoBehaviour, IUpdateAI
{
    public static readonly List<IUpdateAI> Instances = new List<IUpdateAI>();
    Character m_character;
    Vector3 m_lastFindPathTarget;
    bool m_lastFindPathResult;
    float m_lastFindPathTime;
    public bool m_alerted;
    /// <summary>AI updates run, the time they covered, and path searches made, for the host to read.</summary>
    public int m_updates, m_pathSearches;
    public float m_updatedTime;

    void Awake() { m_character = GetComponent<Character>(); Instances.Add(this); }
    void OnDestroy() => Instances.Remove(this);
    public bool IsAlerted() => m_alerted;

    public bool UpdateAI(float dt)
    {
        m_updates++; m_updatedTime += dt;
        if (Player.m_localPlayer != null) FindPath(Player.m_localPlayer.transform.position);
        return true;
    }

    /// <summary>
    /// A path toward target: the last result within a second, or for nearly the same target within
    /// five; otherwise a search, the game's costly part, kept as the last result.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool FindPath(Vector3 target)
    {
        float age = Time.time - m_lastFindPathTime;
        if (m_lastFindPathTime > 0f && (age < 1f || age < 5f && Vector3.Distance(target, m_lastFindPathTarget) < 1f)) return m_lastFindPathResult;
        m_pathSearches++;
        m_lastFindPathTime = Time.time; m_lastFindPathTarget = target; m_lastFindPathResult = true;
        return true;
    }
}

public class Piece : MonoBehaviour { public string m_name; }

public class WearNTear : MonoBehaviour
{
    static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    public GameObject m_new, m_worn, m_broken, m_wet;
    public bool m_ground;
    public float m_maxSupport = 100f, m_supportLoss = 20f;
    float m_support;
    bool m_clearCachedSupport;
    List<WearNTear> m_supportWearNTear = new List<WearNTear>();
    /// <summary>Calls made, for the host to read.</summary>
    public int m_supportUpdates, m_coverUpdates, m_ashUpdates;

    /// <summary>Finds what holds it up, as the game does: the ground under it, and the pieces its box touches.</summary>
    void Awake()
    {
        var box = GetComponent<Renderer>().bounds;
        m_ground = box.min.y <= 0f;
        foreach (var w in s_allInstances) if (w && box.Intersects(w.GetComponent<Renderer>().bounds)) AddNeighbour(w);
        s_allInstances.Add(this);
    }
    void OnDestroy() => s_allInstances.Remove(this);
    public static List<WearNTear> GetAllInstances() => s_allInstances;
    public void AddNeighbour(WearNTear w) { m_supportWearNTear.Add(w); w.m_supportWearNTear.Add(this); }

    float GetSupport() => m_ground ? m_maxSupport : m_support;

    /// <summary>Support from the ground, or the best neighbour's less the loss.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateSupport()
    {
        m_supportUpdates++;
        float best = 0f;
        foreach (var n in m_supportWearNTear) if (n) best = Mathf.Max(best, n.GetSupport() - m_supportLoss);
        m_support = m_ground ? m_maxSupport : best;
        m_clearCachedSupport = false;
    }
    public void RunSupport() => UpdateSupport();
    public void UpdateCover(float dt) => m_coverUpdates++;
    public void UpdateAshlandsMaterialValues(float time) => m_ashUpdates++;
}

/// <summary>The game's wear loop: a few pieces' support each frame, and a pass over all of them a second.</summary>
public class WearNTearUpdater : MonoBehaviour
{
    int m_updatesPerFrame = 50, index;
    float m_sleepUntil, m_sleepUntilNext;
    public Texture2D m_ashlandsWearTexture;
    public static int BigPasses;

    void Update() => UpdateWearNTear(Time.time);

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateWearNTear(float time)
    {
        var list = WearNTear.GetAllInstances();
        if (m_sleepUntilNext == m_sleepUntil)
        {
            BigPasses++;
            foreach (var w in list) { w.UpdateCover(Time.deltaTime); w.UpdateAshlandsMaterialValues(time); }
            Shader.SetGlobalTexture(Shader.PropertyToID("_AshlandsWearTexture"), m_ashlandsWearTexture);
            m_sleepUntilNext = time + 1f;
        }
        else if (time >= m_sleepUntilNext) m_sleepUntil = m_sleepUntilNext;
        for (int i = 0; i < m_updatesPerFrame && list.Count > 0; i++) list[index++ % list.Count].RunSupport();
    }
}

public class Ship : MonoBehaviour
{
    public static readonly List<Ship> Instances = new List<Ship>();
    Rigidbody m_body;
    ZNetView m_nview;
    List<Player> m_players = new List<Player>();
    public int m_steps;
    void Awake() { m_body = GetComponent<Rigidbody>(); m_nview = GetComponent<ZNetView>(); Instances.Add(this); }
    void OnDestroy() => Instances.Remove(this);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float dt) { m_steps++; if (m_body != null) m_body.WakeUp(); }
}

public class Floating : MonoBehaviour
{
    public static readonly List<Floating> Instances = new List<Floating>();
    Rigidbody m_body;
    public int m_steps;
    void Awake() { m_body = GetComponent<Rigidbody>(); Instances.Add(this); }
    void OnDestroy() => Instances.Remove(this);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float dt) { m_steps++; if (m_body != null) m_body.WakeUp(); }
}

/// <summary>A crop: checks its growth every ten seconds.</summary>
public class Plant : MonoBehaviour
{
    float m_updateTime;
    public int m_checks;
    void Update() => SUpdate();
    [MethodImpl(MethodImplOptions.NoInlining)]
    void SUpdate()
    {
        if (Time.time < m_updateTime) return;
        m_updateTime = Time.time + 10f;
        m_checks++;
    }
}

public class Smelter : MonoBehaviour, Interactable
{
    public int m_updates;
    void Update() => UpdateSmelter();
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateSmelter() => m_updates++;
}

public class Fireplace : MonoBehaviour, Interactable
{
    public int m_checks;
    /// <summary>The smoke it gives off while burning, a puff every half second.</summary>
    public EffectList m_smokeEffects = new EffectList();
    float m_smokeAt;
    void Update()
    {
        CheckEnv();
        if (Time.time < m_smokeAt) return;
        m_smokeAt = Time.time + 0.5f;
        m_smokeEffects.Create(transform.position + Vector3.up, Quaternion.identity);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void CheckEnv() => m_checks++;
}

/// <summary>A light that obeys the game's limits: only the nearest m_lightLimit shine, the nearest m_shadowLimit cast shadows (-1: no limit).</summary>
public class LightLod : MonoBehaviour
{
    public static int m_lightLimit = -1, m_shadowLimit = -1;
    static readonly List<LightLod> s_lights = new List<LightLod>();
    Light m_light;
    LightShadows m_shadows;
    void Awake() { m_light = GetComponent<Light>(); m_shadows = m_light.shadows; s_lights.RemoveAll(l => !l); s_lights.Add(this); }
    void OnDestroy() => s_lights.Remove(this);
    /// <summary>The first light ranks them all by distance from the camera, once a frame.</summary>
    void Update()
    {
        var cam = Camera.main;
        if (s_lights[0] != this || cam == null) return;
        int i = 0;
        foreach (var l in s_lights.OrderBy(l => (l.transform.position - cam.transform.position).sqrMagnitude).ToList())
        {
            l.m_light.enabled = m_lightLimit < 0 || i < m_lightLimit;
            l.m_light.shadows = m_shadowLimit < 0 || i < m_shadowLimit ? l.m_shadows : LightShadows.None;
            i++;
        }
    }
}

public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new GameObject[m_effectPrefabs.Length];
        for (int i = 0; i < made.Length; i++)
        {
            made[i] = Object.Instantiate(m_effectPrefabs[i]);
            made[i].name = m_effectPrefabs[i].name;
            made[i].transform.position = basePos;
            made[i].SetActive(true);
        }
        return made;
    }
}

/// <summary>A smoke puff: gone after its time to live.</summary>
public class Smoke : MonoBehaviour
{
    static readonly List<Smoke> live = new List<Smoke>();
    public float m_ttl = 10f;
    float m_time;
    void Update() { if ((m_time += Time.deltaTime) > m_ttl) Destroy(gameObject); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() => live.Add(this);
    void OnDestroy() => live.Remove(this);
    /// <summary>Live puffs (those of an ended world drop out).</summary>
    public static int GetTotalSmoke() { live.RemoveAll(s => !s); return live.Count; }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public int m_stack = 1, m_quality = 1;
        public SharedData m_shared = new SharedData();
        public class SharedData { public int m_maxStackSize = 1; public object m_buildPieces; }
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    /// <summary>Each drop holds its own copy of the prefab's item, as the engine copies it.</summary>
    void Awake() => m_itemData = m_itemData.Clone();

    /// <summary>Takes the stack saved in the drop's network data.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        var zdo = GetComponent<ZNetView>()?.GetZDO();
        if (zdo != null) m_itemData.m_stack = zdo.GetInt("stack", m_itemData.m_stack);
    }

    public void Save() => GetComponent<ZNetView>()?.GetZDO()?.Set("stack", m_itemData.m_stack);
}

public class Hud : MonoBehaviour { public static Hud instance; public CanvasGroup m_loadingScreen; void Awake() => instance = this; }
/// <summary>The game's 3D view buffer: the rows it renders, the screen's height until a setting changes it.</summary>
public class UpscaledFrameBuffer : MonoBehaviour { public static uint m_targetResolutionVertical; void Awake() => m_targetResolutionVertical = (uint)Screen.height; }
public class EnvMan : MonoBehaviour { public static EnvMan instance; public Light m_dirLight; void Awake() => instance = this; }

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    public float m_amountScale = 1f;
    public int m_clears, m_placed;
    void Awake() => instance = this;
    public void ClearAll() => m_clears++;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate() => m_placed = Mathf.RoundToInt(100 * m_amountScale);
}

[System.Flags] public enum AssetMemoryUsagePolicy { Default = 0, DisableAssetUnloading = 1 }
public class Settings : MonoBehaviour { public static AssetMemoryUsagePolicy AssetMemoryUsagePolicy; }

public class Game : MonoBehaviour
{
    public static Game instance;
    void Awake() => instance = this;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }
}

public class FejdStartup : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] void Start() { } }

// Kinds of objects the server's ownership rules tell apart by their components.
public class Vagon : MonoBehaviour { }
public class Fish : MonoBehaviour { }
public class Pickable : MonoBehaviour, Interactable { }
public class Container : MonoBehaviour, Interactable { }
public class PrivateArea : MonoBehaviour, Interactable { }
public class ItemStand : MonoBehaviour, Interactable { }
public class ArmorStand : MonoBehaviour, Interactable { }
public class Sadle : MonoBehaviour, Interactable { }
public class Fermenter : MonoBehaviour, Interactable { }
public class CookingStation : MonoBehaviour, Interactable { }
public class Beehive : MonoBehaviour, Interactable { }
public class SapCollector : MonoBehaviour, Interactable { }
