// Stand-in for the game's characters and session: Character, Player, the profile, Game's spawn loop,
// camera, input, map, inventory window and environment.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Imitates the game's player-side types: input values and scene singletons are plain statics set
/// from outside or in Awake, and Character finds its ground with a short downward raycast. Player's
/// placement, hover, teleport, save and load code runs on simplified rules. Game counts a respawn
/// wait in Update, then instantiates the player prefab at the chosen point and loads the saved data
/// into it. InventoryGui drops its container once the local player is farther away than the close
/// distance.
/// </summary>
public class MessageHud
{
    public enum MessageType
    {
        Center = 2
    }
}

/// <summary>
/// Input values, set from the host side.
/// </summary>
public static class ZInput
{
    public static Vector2 s_mouseDelta;
    public static float s_joyRightStickX;
    public static float s_joyRightStickY;
    public static float s_mouseScrollWheel;

    public static Vector2 GetMouseDelta() => s_mouseDelta;
    public static float GetJoyRightStickX() => s_joyRightStickX;
    public static float GetJoyRightStickY() => s_joyRightStickY;
    public static float GetMouseScrollWheel() => s_mouseScrollWheel;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake()
    {
        instance = this;
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    private void Awake()
    {
        instance = this;
    }

    public void ForceInstantEnvironmentSwitch()
    {
    }
}

public class Character : MonoBehaviour
{
    private Vector3 m_moveDir;
    private Rigidbody m_lastGroundBody;
    private Collider m_lastGroundCollider;
    private float m_maxAirAltitude;
    private bool m_groundContact;

    /// <summary>
    /// Swimming and death are set from the host side.
    /// </summary>
    public bool m_swimming;
    public bool m_dead;

    private void FixedUpdate()
    {
        UpdateGroundContact(Time.fixedDeltaTime);
    }

    /// <summary>
    /// A short ray down from the feet finds the ground collider and its body.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGroundContact(float dt)
    {
        m_groundContact = false;
        m_lastGroundCollider = null;
        m_lastGroundBody = null;
        int mask = LayerMask.GetMask("Default", "Default_small", "static_solid", "terrain", "vehicle", "piece");
        RaycastHit[] hits = Physics.RaycastAll(transform.position + Vector3.up * 0.5f, Vector3.down, 0.7f, mask, QueryTriggerInteraction.Ignore);
        foreach (RaycastHit hit in hits.OrderBy(h => h.distance))
        {
            if (hit.collider.transform.IsChildOf(transform))
            {
                continue;
            }
            m_groundContact = true;
            m_lastGroundCollider = hit.collider;
            m_lastGroundBody = hit.collider.attachedRigidbody;
            m_maxAirAltitude = transform.position.y;
            break;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Ship GetStandingOnShip()
    {
        // Always returns null in this stub, whatever the character stands on, unlike the game's
        // method, which reports the ship under the character's feet.
        return null;
    }

    public bool IsOnGround() => m_groundContact;
    public bool IsSwimming() => m_swimming;
    public bool IsDead() => m_dead;
    public virtual bool IsTeleporting() => false;
    public Collider GetLastGroundCollider() => m_lastGroundCollider;

    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    public enum PlacementStatus
    {
        Valid,
        Invalid,
        NoBuildZone,
        PrivateZone
    }

    public static Player m_localPlayer;

    private static List<IPlaced> m_placed = new List<IPlaced>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_maxPlaceDistance = 5f;
    public float m_placeRotationDegrees = 22.5f;
    public Transform m_eye;
    public GameObject m_tombstone;

    private string m_playerName = "Player";
    private long m_playerID;
    private int m_manualSnapPoint = -1;
    private int m_placeRotation;
    private PlacementStatus m_placementStatus;
    private GameObject m_placementGhost;
    private int m_placeRayMask;
    private int m_placeWaterRayMask;
    private RaycastHit[] m_raycastHoverHits = new RaycastHit[64];
    private Ship m_controlledShip;
    private bool m_noPlacementCost;
    private string m_lastMessage;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;
    private Vector3 m_teleportFromPos;
    private Quaternion m_teleportFromRot;
    private float m_teleportTimer;
    private bool m_teleporting;

    private void Awake()
    {
        m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
        m_placeWaterRayMask = m_placeRayMask | LayerMask.GetMask("Water");
    }

    private void Update()
    {
        UpdateTeleport(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    public string GetPlayerName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public Ship GetControlledShip() => m_controlledShip;
    public bool NoCostCheat() => m_noPlacementCost;
    public override bool IsTeleporting() => m_teleporting;

    public void ResetCloth()
    {
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        // Only keeps the text in this stub; nothing is shown on screen, unlike the game's player,
        // which displays the message on the HUD.
        m_lastMessage = msg;
    }

    public static bool IsPlacementGhost(GameObject obj)
    {
        return m_localPlayer != null && obj != null && m_localPlayer.m_placementGhost == obj;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    /// <summary>
    /// Leaves the player's tombstone where they stand.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateTombStone()
    {
        GameObject stone = Object.Instantiate(m_tombstone, transform.position, transform.rotation);
        TombStone tombStone = stone.GetComponent<TombStone>();
        tombStone.Setup(GetPlayerName(), GetPlayerID());
    }

    /// <summary>
    /// Places the ghost at the aimed point and decides whether it may be built there.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null)
        {
            return;
        }
        Piece piece = m_placementGhost.GetComponent<Piece>();
        if (!PieceRayTest(out Vector3 point, out Vector3 normal, out Piece hitPiece, out Heightmap heightmap, out Collider waterSurface, piece.m_waterPiece))
        {
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }

        m_placementStatus = PlacementStatus.Valid;
        m_placementGhost.transform.position = point;
        m_placementGhost.transform.rotation = Quaternion.Euler(0f, m_placeRotationDegrees * m_placeRotation, 0f);

        WearNTear hitWear = hitPiece != null ? hitPiece.GetComponent<WearNTear>() : null;
        if ((piece.m_groundOnly || piece.m_groundPiece || piece.m_cultivatedGroundOnly || piece.m_vegetationGroundOnly) && heightmap == null)
        {
            m_placementStatus = PlacementStatus.Invalid;
        }
        else if (piece.m_notOnWood && hitWear != null && hitWear.m_materialType == WearNTear.MaterialType.Wood)
        {
            m_placementStatus = PlacementStatus.Invalid;
        }
        else if (piece.m_noInWater && waterSurface != null)
        {
            m_placementStatus = PlacementStatus.Invalid;
        }
        else if (piece.m_noClipping && TestGhostClipping(m_placementGhost, 0.2f))
        {
            m_placementStatus = PlacementStatus.Invalid;
        }
        piece.SetInvalidPlacementHeightlight(m_placementStatus != PlacementStatus.Valid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        point = Vector3.zero;
        normal = Vector3.up;
        piece = null;
        heightmap = null;
        waterSurface = null;
        // Always reports no hit in this stub, so UpdatePlacementGhost marks every ghost Invalid
        // and returns before moving it or running the later checks. The game's method casts a ray
        // from the camera to find the aimed point and what lies there.
        return false;
    }

    /// <summary>
    /// True when a solid collider of the ghost overlaps another object's collider.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TestGhostClipping(GameObject ghost, float maxPenetration)
    {
        Collider[] overlaps = new Collider[64];
        foreach (Collider collider in ghost.GetComponentsInChildren<Collider>())
        {
            if (collider.isTrigger)
            {
                continue;
            }
            Bounds bounds = collider.bounds;
            Vector3 halfExtents = Vector3.Max(bounds.extents - Vector3.one * maxPenetration, Vector3.zero);
            int count = Physics.OverlapBoxNonAlloc(bounds.center, halfExtents, overlaps, Quaternion.identity, m_placeRayMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                if (!overlaps[i].transform.IsChildOf(ghost.transform))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Fills the hover hits nearest first from the camera; the first one is hovered.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = null;
        hoverCreature = null;
        Array.Clear(m_raycastHoverHits, 0, m_raycastHoverHits.Length);
        if (GameCamera.instance == null)
        {
            return;
        }
        Transform cam = GameCamera.instance.transform;
        RaycastHit[] hits = Physics.RaycastAll(cam.position, cam.forward, 50f)
            .Where(hit => !hit.collider.transform.IsChildOf(transform))
            .OrderBy(hit => hit.distance)
            .Take(m_raycastHoverHits.Length)
            .ToArray();
        hits.CopyTo(m_raycastHoverHits, 0);
        if (hits.Length == 0)
        {
            return;
        }
        Collider first = hits[0].collider;
        Hoverable hoverable = first.GetComponentInParent<Hoverable>();
        if (hoverable != null)
        {
            hover = ((MonoBehaviour)hoverable).gameObject;
        }
        else
        {
            hover = first.attachedRigidbody != null ? first.attachedRigidbody.gameObject : first.gameObject;
        }
        hoverCreature = hover.GetComponent<Character>();
    }

    /// <summary>
    /// Builds the piece at the pose and keeps it as the one just placed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        GameObject built = Object.Instantiate(piece.gameObject, pos, rot);
        m_placed.Clear();
        m_placed.Add(built.GetComponent<Piece>());
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        m_customData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string key = pkg.ReadString();
            m_customData[key] = pkg.ReadString();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting())
        {
            return false;
        }
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportFromPos = transform.position;
        m_teleportFromRot = transform.rotation;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    /// <summary>
    /// After two seconds and once the target area is ready, puts the player there.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting)
        {
            return;
        }
        m_teleportTimer += dt;
        if (m_teleportTimer > 2f && ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(m_teleportTargetPos))
        {
            transform.SetPositionAndRotation(m_teleportTargetPos, m_teleportTargetRot);
            m_teleporting = false;
        }
    }
}

/// <summary>
/// A character's saved state: id, spawn and logout points, and the player data last saved.
/// </summary>
public class PlayerProfile
{
    private readonly long m_playerID;
    private Vector3? m_customSpawnPoint;
    private Vector3? m_logoutPoint;
    private byte[] m_playerData;

    public PlayerProfile(long playerID)
    {
        m_playerID = playerID;
    }

    public long GetPlayerID() => m_playerID;
    public bool HaveCustomSpawnPoint() => m_customSpawnPoint.HasValue;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint ?? Vector3.zero;
    public void SetCustomSpawnPoint(Vector3 point) => m_customSpawnPoint = point;
    public void ClearCustomSpawnPoint() => m_customSpawnPoint = null;
    public bool HaveLogoutPoint() => m_logoutPoint.HasValue;
    public Vector3 GetLogoutPoint() => m_logoutPoint ?? Vector3.zero;
    public void SetLogoutPoint(Vector3 point) => m_logoutPoint = point;

    public void SavePlayerData(Player player)
    {
        ZPackage pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    public void LoadPlayerData(Player player)
    {
        if (m_playerData != null)
        {
            player.Load(new ZPackage(m_playerData));
        }
    }
}

/// <summary>
/// The session: the profile, the portal prefabs and the search for a spawn point.
/// </summary>
public class Game : MonoBehaviour
{
    public static Game instance;

    public HashSet<int> PortalPrefabHash = new HashSet<int>();
    public GameObject m_playerPrefab;

    private PlayerProfile m_playerProfile = new PlayerProfile(1L);
    private float m_respawnWait;
    private float m_respawnLoadDuration = 8f;
    private bool m_respawnAfterDeath;
    private bool m_requestRespawn;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        if (m_requestRespawn && FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, Time.deltaTime))
        {
            m_requestRespawn = false;
            SpawnPlayer(point);
        }
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public void SavePlayerProfile(bool setLogoutPoint, bool ignoreTimer = false)
    {
        if (Player.m_localPlayer != null)
        {
            if (setLogoutPoint)
            {
                m_playerProfile.SetLogoutPoint(Player.m_localPlayer.transform.position);
            }
            m_playerProfile.SavePlayerData(Player.m_localPlayer);
        }
    }

    /// <summary>
    /// The delay argument is ignored in this stub, and the request takes effect at once, unlike the
    /// game's method, which waits that long first. Spawning here waits only on
    /// m_respawnLoadDuration, which is 8 seconds by default.
    /// </summary>
    public void RequestRespawn(float delay, bool afterDeath = false)
    {
        m_respawnAfterDeath = afterDeath;
        _RequestRespawn();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void _RequestRespawn()
    {
        m_requestRespawn = true;
        m_respawnWait = 0f;
    }

    /// <summary>
    /// Once the load time passed: the logout point, else the custom spawn point, else the world's start.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        m_respawnWait += dt;
        usedLogoutPoint = false;
        point = Vector3.zero;
        if (m_respawnWait <= m_respawnLoadDuration)
        {
            return false;
        }
        if (m_playerProfile.HaveLogoutPoint())
        {
            point = m_playerProfile.GetLogoutPoint();
            usedLogoutPoint = true;
        }
        else if (m_playerProfile.HaveCustomSpawnPoint())
        {
            point = m_playerProfile.GetCustomSpawnPoint();
        }
        // With neither point set, the point stays at the origin; no start location is looked up in
        // this stub.
        return true;
    }

    private void SpawnPlayer(Vector3 point)
    {
        GameObject go = Object.Instantiate(m_playerPrefab, point, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        player.SetLocalPlayer();
        m_playerProfile.LoadPlayerData(player);
    }
}

public class Minimap : MonoBehaviour
{
    public class PinData
    {
        public Vector3 m_pos;
    }

    public static Minimap instance;

    private PinData m_spawnPointPin = new PinData();

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateProfilePins()
    {
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        if (profile != null && profile.HaveCustomSpawnPoint())
        {
            m_spawnPointPin.m_pos = profile.GetCustomSpawnPoint();
        }
    }
}

/// <summary>
/// The inventory window; an open container closes when the player walks away from it.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public float m_autoCloseDistance = 4f;

    private Container m_currentContainer;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        if (Player.m_localPlayer != null)
        {
            UpdateContainer(Player.m_localPlayer);
        }
    }

    public void Show(Container container) => m_currentContainer = container;
    public bool IsContainerOpen() => m_currentContainer != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateContainer(Player player)
    {
        if (m_currentContainer != null && Vector3.Distance(m_currentContainer.transform.position, player.transform.position) > m_autoCloseDistance)
        {
            m_currentContainer = null;
        }
    }
}
