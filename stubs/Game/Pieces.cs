// Stand-in for the game's building pieces and world objects: pieces and their wear, ships, beds,
// chests, doors, portals, crafting stations, cover, fire areas, shield generators, graves and items.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public interface IPlaced
{
}

public interface Hoverable
{
}

public interface Interactable
{
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Ocean = 256
    }
}

public class HitData
{
}

public class Switch : MonoBehaviour
{
}

public class TerrainModifier : MonoBehaviour
{
}

public class TerrainOp : MonoBehaviour
{
}

public class Floating : MonoBehaviour
{
}

/// <summary>
/// A build piece; its snap points are its children tagged "snappoint".
/// </summary>
public class Piece : MonoBehaviour, IPlaced
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    private static readonly List<Piece> s_allPieces = new List<Piece>();

    public bool m_groundPiece;
    public bool m_groundOnly;
    public bool m_cultivatedGroundOnly;
    public bool m_vegetationGroundOnly;
    public bool m_notOnWood;
    public bool m_notOnTiltingSurface;
    public bool m_noInWater;
    public bool m_noClipping;
    public bool m_waterPiece;
    public float m_extraPlacementDistance;
    public Requirement[] m_resources = new Requirement[0];

    private void Awake()
    {
        s_allPieces.Add(this);
    }

    private void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    /// <summary>
    /// Collects the snap points of placed pieces within the radius of the point.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void GetSnapPoints(Vector3 point, float radius, List<Transform> points, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
        {
            if (Player.IsPlacementGhost(piece.gameObject))
            {
                continue;
            }
            bool found = false;
            foreach (Transform child in piece.transform)
            {
                if (child.CompareTag("snappoint") && Vector3.Distance(point, child.position) <= radius)
                {
                    points.Add(child);
                    found = true;
                }
            }
            if (found)
            {
                pieces.Add(piece);
            }
        }
    }

    /// <summary>
    /// This stub does nothing here, while the game recolours the piece's renderers to mark a
    /// placement as invalid.
    /// </summary>
    public void SetInvalidPlacementHeightlight(bool enabled)
    {
    }

    /// <summary>
    /// Spawns the piece's resource items where it stands.
    /// </summary>
    public void DropResources()
    {
        foreach (Requirement requirement in m_resources)
        {
            for (int i = 0; i < requirement.m_amount; i++)
            {
                Object.Instantiate(requirement.m_resItem.gameObject, transform.position + Vector3.up * 0.5f, Quaternion.identity);
            }
        }
    }
}

/// <summary>
/// A piece's health and support.
/// </summary>
public class WearNTear : MonoBehaviour
{
    public enum MaterialType
    {
        Wood,
        Stone,
        Iron,
        HardWood,
        ClothWood,
        ClothStone,
        ClothIron
    }

    public bool m_supports = true;
    public bool m_noSupportWear;
    public bool m_staticPosition = true;
    public Vector3 m_comOffset;
    public float m_health = 100f;
    public MaterialType m_materialType;

    private ZNetView m_nview;
    private float m_support = 100f;
    private List<Renderer> m_renderers;
    private Heightmap.Biome m_biome;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_renderers = GetComponentsInChildren<Renderer>(true).ToList();
    }

    private void Update()
    {
        UpdateWear(Time.time);
    }

    /// <summary>
    /// The owner's support update; the ZDO is taken as present.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWear(float time)
    {
        if (m_nview.GetZDO().IsOwner())
        {
            UpdateSupport();
        }
    }

    /// <summary>
    /// Full support while resting on the ground (a Heightmap right below), none otherwise.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSupport()
    {
        // Support here is all or nothing from one short ray to a Heightmap, while the game passes
        // support from piece to piece and loses some of it for each material.
        bool grounded = Physics.Raycast(transform.position + Vector3.up * 0.1f, Vector3.down, out RaycastHit hit, 0.6f)
            && hit.collider.GetComponent<Heightmap>() != null;
        m_support = grounded ? 100f : 0f;
        m_nview.GetZDO().Set(ZDOVars.s_support, m_support);
    }

    public bool ApplyDamage(float damage, HitData hitData)
    {
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f)
        {
            Destroy(hitData, false);
        }
        return true;
    }

    /// <summary>
    /// Unless blocked, drops the piece's resources and its chest's items; then destroys it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Destroy(HitData hitData, bool blockDrop)
    {
        if (!blockDrop)
        {
            Piece piece = GetComponent<Piece>();
            if (piece != null)
            {
                piece.DropResources();
            }
            Container container = GetComponent<Container>();
            if (container != null)
            {
                container.DropAllItems();
            }
        }
        m_nview.Destroy();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
    }
}

/// <summary>
/// A ship's hull: its float collider and the players on board.
/// </summary>
public class Ship : MonoBehaviour
{
    public static List<Ship> s_currentShips = new List<Ship>();

    public BoxCollider m_floatCollider;

    private List<Player> m_players = new List<Player>();
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void FixedUpdate()
    {
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    /// <summary>
    /// This stub leaves the body empty, while the game moves the ship and applies its buoyancy and
    /// forces here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
    }

    private void OnDestroy()
    {
        s_currentShips.Remove(this);
    }
}

/// <summary>
/// A bed: claimed by the first player to use it, then their spawn point.
/// </summary>
public class Bed : MonoBehaviour, Hoverable, Interactable
{
    public Transform m_spawnPoint;

    public Vector3 GetSpawnPoint() => m_spawnPoint != null ? m_spawnPoint.position : transform.position;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsCurrent()
    {
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        return profile.HaveCustomSpawnPoint() && Vector3.Distance(profile.GetCustomSpawnPoint(), GetSpawnPoint()) < 1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat)
        {
            return false;
        }
        ZDO zdo = GetComponent<ZNetView>().GetZDO();
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        long owner = zdo.GetLong(ZDOVars.s_owner, 0L);
        if (owner == 0L)
        {
            zdo.Set(ZDOVars.s_owner, profile.GetPlayerID());
            return true;
        }
        if (owner != profile.GetPlayerID())
        {
            return false;
        }
        profile.SetCustomSpawnPoint(GetSpawnPoint());
        return true;
    }
}

/// <summary>
/// A chest: the prefab names of its items, kept in its ZDO.
/// </summary>
public class Container : MonoBehaviour, Hoverable, Interactable
{
    public List<string> m_items = new List<string>();

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (InventoryGui.instance != null)
        {
            InventoryGui.instance.Show(this);
        }
        return true;
    }

    public void AddItem(string prefabName)
    {
        m_items.Add(prefabName);
        GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_items, string.Join(",", m_items));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Load()
    {
        string items = GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_items, "");
        m_items = items.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroyed()
    {
        DropAllItems();
    }

    internal void DropAllItems()
    {
        foreach (string item in m_items)
        {
            Object.Instantiate(ZNetScene.instance.GetPrefab(item), transform.position + Vector3.up, Quaternion.identity);
        }
        m_items.Clear();
    }
}

public class Door : MonoBehaviour
{
    private int m_state;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetState(int state)
    {
        m_state = state;
    }
}

/// <summary>
/// A portal, sending a player to the exit of the portal its ZDO is connected to.
/// </summary>
public class TeleportWorld : MonoBehaviour
{
    public float m_exitDistance = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        ZDO zdo = GetComponent<ZNetView>().GetZDO();
        ZDO target = ZDOMan.instance.GetZDO(zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        if (target == null)
        {
            return;
        }
        Quaternion rot = target.GetRotation();
        Vector3 exit = target.GetPosition() + rot * Vector3.forward * m_exitDistance + Vector3.up;
        player.TeleportTo(exit, rot, true);
    }
}

/// <summary>
/// How much of the sky a point sees: rays in 17 fixed directions.
/// </summary>
public static class Cover
{
    private static readonly Vector3[] s_rays = BuildRays();

    private static Vector3[] BuildRays()
    {
        List<Vector3> rays = new List<Vector3> { Vector3.up };
        for (int i = 0; i < 8; i++)
        {
            Quaternion yaw = Quaternion.Euler(0f, i * 45f, 0f);
            rays.Add(yaw * Vector3.forward);
            rays.Add(yaw * new Vector3(0f, 1f, 1f).normalized);
        }
        return rays.ToArray();
    }

    /// <summary>
    /// The share of rays that hit something within 30 m, and whether the one straight up did.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float rayStartOffset = 0.5f)
    {
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        int hits = 0;
        underRoof = false;
        foreach (Vector3 dir in s_rays)
        {
            if (Physics.Raycast(startPos + dir * rayStartOffset, dir, 30f, mask))
            {
                hits++;
                underRoof |= dir == Vector3.up;
            }
        }
        coverPercentage = hits / (float)s_rays.Length;
    }
}

/// <summary>
/// An area with effects; burning ones keep their bounds from when they woke.
/// </summary>
public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0,
        Heat = 1,
        Fire = 2,
        Burning = 8
    }

    private static List<KeyValuePair<Bounds, EffectArea>> s_BurningAreas = new List<KeyValuePair<Bounds, EffectArea>>();

    public Type m_type;

    private void Awake()
    {
        Collider collider = GetComponent<Collider>();
        if ((m_type & Type.Burning) != 0 && collider != null)
        {
            s_BurningAreas.Add(new KeyValuePair<Bounds, EffectArea>(collider.bounds, this));
        }
    }

    private void OnDestroy()
    {
        s_BurningAreas.RemoveAll(entry => entry.Value == this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsPointPlus025InsideBurningArea(Vector3 p)
    {
        return GetBurningAreaPointPlus025(p) != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static EffectArea GetBurningAreaPointPlus025(Vector3 p)
    {
        foreach (KeyValuePair<Bounds, EffectArea> entry in s_BurningAreas)
        {
            Bounds bounds = entry.Key;
            bounds.Expand(0.25f);
            if (bounds.Contains(p))
            {
                return entry.Value;
            }
        }
        return null;
    }
}

/// <summary>
/// A crafting station that may need a roof and a fire nearby.
/// </summary>
public class CraftingStation : MonoBehaviour
{
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire;
    public Transform m_roofCheckPoint;

    private bool m_haveFire;

    private void Update()
    {
        m_haveFire = Physics.OverlapSphere(transform.position, 1.5f)
            .Any(collider => collider.GetComponentInParent<EffectArea>() is EffectArea area && (area.m_type & (EffectArea.Type.Heat | EffectArea.Type.Fire)) != 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckUsable(Player player, bool showMessage)
    {
        if (m_craftRequireRoof)
        {
            Cover.GetCoverForPoint(m_roofCheckPoint != null ? m_roofCheckPoint.position : transform.position, out float cover, out bool underRoof, 0.5f);
            if (!underRoof || cover < 0.7f)
            {
                if (showMessage)
                {
                    player.Message(MessageHud.MessageType.Center, "$msg_stationneedroof");
                }
                return false;
            }
        }
        if (m_craftRequireFire && !m_haveFire)
        {
            if (showMessage)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_needfire");
            }
            return false;
        }
        return true;
    }
}

/// <summary>
/// The screen effect that draws shield domes; keeps what it was given last.
/// </summary>
public class ShieldDomeImageEffect : MonoBehaviour
{
    public ShieldGenerator m_generator;
    public Vector3 m_position;
    public float m_radius;
    public float m_fuel;
    public float m_lastHitTime;

    public void SetShieldData(ShieldGenerator generator, Vector3 position, float radius, float fuel, float lastHitTime)
    {
        m_generator = generator;
        m_position = position;
        m_radius = radius;
        m_fuel = fuel;
        m_lastHitTime = lastHitTime;
    }
}

public class ShieldGenerator : MonoBehaviour
{
    private static ShieldDomeImageEffect m_shieldDomeEffect;
    public static int m_instanceChangeID;

    public GameObject m_shieldDome;

    private float m_lastFuel = 1f;
    private float m_radius = 10f;
    private float m_lastHitTime;

    /// <summary>
    /// This stub leaves Update empty, while the game updates the shield's fuel and passes the dome
    /// data on to ShieldDomeImageEffect.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
    }
}

/// <summary>
/// A player's grave: floats in water, is lifted back when it fell through the ground.
/// </summary>
public class TombStone : MonoBehaviour
{
    public GameObject m_floater;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            UpdateFloater();
            PositionCheck();
        }
    }

    public void Setup(string ownerName, long ownerUID)
    {
        m_nview.GetZDO().Set(ZDOVars.s_ownerName, ownerName);
        m_nview.GetZDO().Set(ZDOVars.s_owner, ownerUID);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateFloater()
    {
        bool inWater = Physics.CheckSphere(transform.position, 0.5f, LayerMask.GetMask("Water"), QueryTriggerInteraction.Collide);
        m_nview.GetZDO().Set(ZDOVars.s_inWater, inWater);
        if (m_floater != null)
        {
            m_floater.SetActive(inWater);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PositionCheck()
    {
        if (ZoneSystem.instance != null && ZoneSystem.instance.FindFloor(transform.position, out float floor) && transform.position.y < floor - 1f)
        {
            transform.position = new Vector3(transform.position.x, floor + 0.5f, transform.position.z);
            m_nview.GetZDO().Set(ZDOVars.s_spawnPoint, transform.position);
        }
    }
}

/// <summary>
/// An item lying in the world, or hung up as a piece.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    public bool IsPiece()
    {
        ZNetView view = GetComponent<ZNetView>();
        return view != null && view.IsValid() && view.GetZDO().GetBool(ZDOVars.s_piece, false);
    }
}

/// <summary>
/// A floating object whose body is its terrain dummy's.
/// </summary>
public class FloatingTerrain : MonoBehaviour
{
    public FloatingTerrainDummy m_dummy;

    private void Start()
    {
        InvokeRepeating("UpdateTerrain", 0f, 0.24f);
    }

    public static Rigidbody GetBody(GameObject obj)
    {
        FloatingTerrain floating = obj.GetComponent<FloatingTerrain>();
        return floating != null && floating.m_dummy != null ? floating.m_dummy.GetComponent<Rigidbody>() : null;
    }

    private void UpdateTerrain()
    {
        if (m_dummy != null)
        {
            m_dummy.transform.position = transform.position;
        }
    }
}

public class FloatingTerrainDummy : MonoBehaviour
{
    public FloatingTerrain m_parent;
}
