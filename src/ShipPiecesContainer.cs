/*
 * Keeps the objects built on or resting on a ship parented to it, and mirrors their poses into
 * their network ZDOs so other peers and later loads place them the same way. Awake and Start give
 * the ship its UUID, cache its hull colliders and build deck snap points. RegisterPiece parents a
 * piece, turns off its own buoyancy and transform sync, stores its parent keys and local pose in
 * its ZDO and indexes it. FixedUpdate drains attachment queues, syncs ZDOs on movement and on a
 * timer, scans for loose cargo and, on the server, pulls unloaded piece ZDOs back to ship-relative
 * poses. When the ship dies, DestroyAllAttachedPieces releases cargo and tombstones and destroys
 * or drops the other pieces, with m_isDestroyingPieces stopping further support checks and cargo
 * scans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ShipBuildingMod
{
    /// <summary>
    /// Sits on the ship's root object next to its Ship, ZNetView and Rigidbody, and owns the shared
    /// piece list that every method below reads or edits.
    /// </summary>
    public class ShipPiecesContainer : MonoBehaviour
    {
        /// <summary>
        /// Empty until InitUUID runs; it is the main key for ShipRegistry, ShipPieceZdoIndex and
        /// PieceAttachmentQueue.
        /// </summary>
        public string ShipUUID = "";
        /// <summary>
        /// Its string form is a second key, looked up next to ShipUUID in the index and the
        /// attachment queue.
        /// </summary>
        public ZDOID ShipZDOID = ZDOID.None;
        /// <summary>
        /// Can hold entries whose objects are gone; SyncZDOPositions and RecheckAllPiecesSupport
        /// prune them.
        /// </summary>
        private readonly List<ZNetView> m_attachedPieces = new List<ZNetView>();
        public Ship ShipComponent;
        public readonly List<Transform> DeckSnapPoints = new List<Transform>();
        /// <summary>
        /// Local deck height for snap points and the cargo scan box; recomputed from the float
        /// collider when one exists.
        /// </summary>
        public float DeckY = 0.35f;
        /// <summary>
        /// Starts at a sector no real position maps to, so the first comparison in FixedUpdate
        /// counts as a change.
        /// </summary>
        private Vector2s m_lastSector = new Vector2s(short.MinValue, short.MinValue);
        private float m_syncTimer;
        private float m_cargoScanTimer;
        /// <summary>
        /// Starts 30 s in the past so Time.time minus it already passes the 5 s gate, and the first
        /// server tick runs recovery at once.
        /// </summary>
        private float m_lastRecoverCheck = -30f;
        /// <summary>
        /// Set each FixedUpdate from the pose change since the last sync point, not since the last
        /// tick.
        /// </summary>
        public bool HasMovedRecently { get; private set; } = true;
        private Vector3 m_lastSyncedPos = Vector3.zero;
        private Quaternion m_lastSyncedRot = Quaternion.identity;
        private bool m_wasMoving;
        /// <summary>
        /// Set by DestroyAllAttachedPieces; while true, support rechecks and cargo scans return at
        /// once and a second call to the destroy routine returns too.
        /// </summary>
        private bool m_isDestroyingPieces;
        /// <summary>
        /// Blocks a nested RecheckAllPiecesSupport while a pass is running.
        /// </summary>
        private bool m_isRecheckingSupport;
        /// <summary>
        /// Grown by doubling in UpdateCargoPhysics when a query fills it, up to 1024 entries.
        /// </summary>
        private Collider[] m_cargoBuffer = new Collider[64];
        /// <summary>
        /// One item can have several colliders in the overlap results, so each ZNetView is handled
        /// once per scan.
        /// </summary>
        private readonly HashSet<ZNetView> m_seenCargo = new HashSet<ZNetView>();
        private Collider[] m_cachedShipColliders = Array.Empty<Collider>();

        /// <summary>
        /// Exposes the live list itself, which is how RegisterPiece removes a piece from another
        /// container.
        /// </summary>
        public List<ZNetView> AttachedPieces => m_attachedPieces;

        /// <summary>
        /// Reflection handles, resolved once per type, for game methods invoked by name: creating
        /// an object from a ZDO, loading and destroying a container, and destroying a WearNTear
        /// piece.
        /// </summary>
        private static readonly MethodInfo s_createObject = AccessTools.Method(typeof(ZNetScene), "CreateObject", new Type[] { typeof(ZDO) });
        private static readonly MethodInfo s_loadContainer = AccessTools.Method(typeof(Container), "Load");
        private static readonly MethodInfo s_destroyContainer = AccessTools.Method(typeof(Container), "OnDestroyed");
        private static readonly MethodInfo s_destroyPiece = AccessTools.Method(typeof(WearNTear), "Destroy");

        /// <summary>
        /// Leaves the component disabled when the object has no network ZDO, so no later update
        /// touches an unsynced ship.
        /// </summary>
        private void Awake()
        {
            ZNetView shipView = GetComponent<ZNetView>();
            if (shipView == null || shipView.GetZDO() == null)
            {
                enabled = false;
                return;
            }

            ShipComponent = GetComponent<Ship>();
            m_lastSyncedPos = transform.position;
            m_lastSyncedRot = transform.rotation;
            CacheShipColliders();

            Rigidbody rb = GetComponent<Rigidbody>();
            if (rb != null)
            {
                // Assigning the current value pins the centre of mass, so Unity stops recomputing
                // it as piece colliders are parented under the ship.
                rb.centerOfMass = rb.centerOfMass;
                // The inertia tensor and its rotation are pinned the same way, but only when the
                // tensor is nonzero, so a zero tensor is never fixed in place.
                if (rb.inertiaTensor != Vector3.zero)
                {
                    rb.inertiaTensor = rb.inertiaTensor;
                    rb.inertiaTensorRotation = rb.inertiaTensorRotation;
                }
            }

            // Any child named _CargoCatchFloor is removed when the container wakes.
            Transform oldCatchFloor = transform.Find("_CargoCatchFloor");
            if (oldCatchFloor != null)
            {
                UnityEngine.Object.Destroy(oldCatchFloor.gameObject);
            }

            // ShipComponent is set above, so both the UUID registration and the deck grid sizing
            // can read it.
            InitUUID();
            CreateDeckSnapPoints();
        }

        /// <summary>
        /// Keeps only colliders whose nearest ZNetView is the ship's own, inactive ones included;
        /// colliders of attached pieces sit under their own ZNetView and are left out. With no
        /// ShipComponent the old cache stays.
        /// </summary>
        public void CacheShipColliders()
        {
            if (ShipComponent != null)
            {
                ZNetView myView = ShipComponent.GetComponent<ZNetView>();
                List<Collider> cols = new List<Collider>();
                foreach (Collider c in ShipComponent.GetComponentsInChildren<Collider>(true))
                {
                    if (c.GetComponentInParent<ZNetView>() == myView)
                    {
                        cols.Add(c);
                    }
                }
                m_cachedShipColliders = cols.ToArray();
            }
        }

        /// <summary>
        /// Rebuilds lazily when the cache is empty, so a ship with no qualifying colliders rescans
        /// on every call.
        /// </summary>
        public Collider[] GetCachedShipColliders()
        {
            if (m_cachedShipColliders == null || m_cachedShipColliders.Length == 0)
            {
                CacheShipColliders();
            }
            return m_cachedShipColliders;
        }

        /// <summary>
        /// Runs after every Awake has finished, so the UUID and collider cache are refreshed, the
        /// current sector is recorded for movement checks, and pieces that were queued for this
        /// UUID before the ship existed are attached.
        /// </summary>
        private void Start()
        {
            ZNetView shipView = GetComponent<ZNetView>();
            if (shipView == null || shipView.GetZDO() == null)
            {
                enabled = false;
                return;
            }

            InitUUID();
            CacheShipColliders();
            if (ZoneSystem.instance != null)
            {
                m_lastSector = ZoneSystem.GetZone(transform.position);
            }
            
            if (!string.IsNullOrEmpty(ShipUUID))
            {
                PieceAttachmentQueue.CheckPending(ShipUUID, ShipComponent);
            }
        }

        /// <summary>
        /// Called from Awake, Start and every FixedUpdate. ShipUUID is kept unless it is empty or
        /// the ZDO holds a different non-empty value; only then does the registry supply one. For
        /// example, a stored empty string with ShipUUID already set keeps the current UUID. The
        /// ship is registered again on every call.
        /// </summary>
        public void InitUUID()
        {
            ZNetView shipView = GetComponent<ZNetView>();
            if (shipView && shipView.GetZDO() != null)
            {
                ShipZDOID = shipView.GetZDO().m_uid;
                string stored = shipView.GetZDO().GetString(ShipBuildPlugin.HashShipUUID, "");
                if (string.IsNullOrEmpty(ShipUUID) || (!string.IsNullOrEmpty(stored) && stored != ShipUUID))
                {
                    ShipUUID = ShipRegistry.GetOrCreateShipUUID(shipView.GetZDO());
                }
                ShipRegistry.RegisterShip(ShipUUID, ShipComponent);
            }
        }

        /// <summary>
        /// Unregisters only if the registry still maps this UUID to this Ship, so a newer ship
        /// object that took over the same UUID stays registered.
        /// </summary>
        private void OnDestroy()
        {
            if (ShipRegistry.ShipsByUUID.TryGetValue(ShipUUID, out Ship currentRegisteredShip))
            {
                if (currentRegisteredShip == ShipComponent)
                {
                    ShipRegistry.UnregisterShip(ShipUUID);
                }
            }

            // During shutdown the scene or network is gone, so no piece handling is attempted.
            if (ZNetScene.instance == null || ZNet.instance == null)
            {
                return;
            }

            ZNetView shipView = GetComponent<ZNetView>();
            // Counts as a kill only when this peer owns the ship and its ZDO health is at or below
            // zero (100 when unset); any other removal syncs piece poses into their ZDOs and
            // unparents the pieces instead.
            bool isServerDestroyed = shipView != null && shipView.IsValid() && shipView.IsOwner() && shipView.GetZDO().GetFloat(ZDOVars.s_health, 100f) <= 0f;
            if (isServerDestroyed)
            {
                DestroyAllAttachedPieces();
                return;
            }

            SyncZDOPositions();
            for (int i = 0; i < m_attachedPieces.Count; i++)
            {
                ZNetView child = m_attachedPieces[i];
                if (child != null)
                {
                    child.transform.SetParent(null);
                }
            }
        }

        /// <summary>
        /// Order matters: unloaded pieces are first spawned so they can be handled, then item drops
        /// in the hierarchy are released, then each listed piece is detached and either released or
        /// destroyed, and finally the queues are cleared so nothing reattaches to the dead ship.
        /// </summary>
        public void DestroyAllAttachedPieces()
        {
            if (m_isDestroyingPieces) return;
            m_isDestroyingPieces = true;

            // Pieces can be indexed under either the UUID or the ZDOID string, so both sets are
            // merged.
            HashSet<ZDOID> allIndexedPieces = new HashSet<ZDOID>();

            string[] keysToCheck = new string[] { ShipUUID, ShipZDOID.ToString() };
            foreach (string key in keysToCheck)
            {
                HashSet<ZDOID> set = ShipPieceZdoIndex.GetPieces(key);
                if (set != null)
                    allIndexedPieces.UnionWith(set);
            }

            foreach (ZDOID id in allIndexedPieces)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                // A piece with no live instance is owned by this peer, its ZDO is moved to the
                // ship-relative pose built from its stored local position and Euler rotation, and
                // the game's CreateObject spawns it so the loop below can process it.
                if (zdo != null && ShipPiecePrefabValidator.IsShipPieceZDO(zdo))
                {
                    ZNetView nv = ZNetScene.instance.FindInstance(zdo);
                    if (nv == null)
                    {
                        zdo.SetOwner(ZDOMan.GetSessionID());
                        ShipPieceZdoHelper.MovePieceZDO(zdo, transform.TransformPoint(zdo.GetVec3(ShipBuildPlugin.HashLocalPos, Vector3.zero)), transform.rotation * Quaternion.Euler(zdo.GetVec3(ShipBuildPlugin.HashLocalRot, Vector3.zero)));
                        GameObject go = (GameObject)s_createObject.Invoke(ZNetScene.instance, new object[] { zdo });
                        nv = go != null ? go.GetComponent<ZNetView>() : null;
                    }

                    if (nv != null && !m_attachedPieces.Contains(nv))
                    {
                        m_attachedPieces.Add(nv);
                    }
                }
            }

            // If the player's spawn point was a bed on this ship, it is cleared.
            if (ShipNavigationManager.CurrentSpawnShipUUID == ShipUUID)
            {
                ShipNavigationManager.ClearShipSpawnBed();
            }

            // Every ItemDrop under the ship becomes a normal world item again: solid colliders,
            // hull collisions restored, gravity, floating and transform sync back on, and its ZDO
            // parent key, index entry and position updated.
            ItemDrop[] itemDrops = GetComponentsInChildren<ItemDrop>(true);
            Collider[] shipColliders = GetCachedShipColliders();

            foreach (ItemDrop itemDrop in itemDrops)
            {
                if (itemDrop != null)
                {
                    itemDrop.transform.SetParent(null);
                    foreach (Collider itemCol in itemDrop.GetComponentsInChildren<Collider>(true))
                    {
                        if (itemCol != null)
                        {
                            if (itemCol.isTrigger)
                            {
                                itemCol.isTrigger = false;
                            }
                            foreach (Collider hullCol in shipColliders)
                            {
                                if (hullCol && hullCol != itemCol)
                                {
                                    Physics.IgnoreCollision(hullCol, itemCol, false);
                                }
                            }
                        }
                    }
                    
                    Rigidbody itemRb = itemDrop.GetComponent<Rigidbody>();
                    if (itemRb != null)
                    {
                        itemRb.isKinematic = false;
                        itemRb.useGravity = true;
                    }
                    Floating itemFloating = itemDrop.GetComponent<Floating>();
                    if (itemFloating != null) itemFloating.enabled = true;
                    ShipAttachmentPhysics.Resume(itemDrop.gameObject);
                    var itemZs = itemDrop.GetComponent<ZSyncTransform>();
                    if (itemZs != null) itemZs.enabled = true;
                    ZNetView itemNv = itemDrop.GetComponent<ZNetView>();
                    if (itemNv != null && itemNv.IsValid())
                    {
                        itemNv.ClaimOwnership();
                        itemNv.GetZDO().Set(ShipBuildPlugin.HashShipParent, "");
                        ShipPieceZdoIndex.Remove(itemNv.GetZDO().m_uid);
                        ShipPieceZdoHelper.MovePieceZDO(itemNv.GetZDO(), itemDrop.transform.position, itemDrop.transform.rotation);
                    }
                }
            }

            // Works on a copy, so the list is not changed under the loop by the destruction calls.
            List<ZNetView> piecesCopy = new List<ZNetView>(m_attachedPieces);
            for (int i = piecesCopy.Count - 1; i >= 0; i--)
            {
                ZNetView pieceView = piecesCopy[i];
                if (pieceView == null || !pieceView.IsValid())
                {
                    continue;
                }

                // Ownership is claimed first so the ZDO writes and destruction below are made by
                // this peer.
                pieceView.ClaimOwnership();

                Container[] containers = pieceView.GetComponentsInChildren<Container>(true);
                foreach (Container container in containers)
                {
                    // Each container loads its inventory from the ZDO before the piece is detached
                    // or destroyed.
                    s_loadContainer.Invoke(container, null);
                }

                pieceView.GetZDO().Set(ShipBuildPlugin.HashShipParent, "");
                ShipPieceZdoIndex.Remove(pieceView.GetZDO().m_uid);
                pieceView.transform.SetParent(null, true);

                ItemDrop pieceItem = pieceView.GetComponent<ItemDrop>();
                // Loose items on the ship are not destroyed: their physics is resumed, the ship
                // tag removed and the ZDO moved to where they are now.
                if (pieceItem != null && ShipAttachmentPhysics.IsLooseItem(pieceItem))
                {
                    ShipAttachmentPhysics.Resume(pieceView.gameObject);
                    Floating f = pieceView.GetComponent<Floating>();
                    if (f != null) f.enabled = true;
                    var zs = pieceView.GetComponent<ZSyncTransform>();
                    if (zs != null) zs.enabled = true;
                    ShipPieceTag tag = pieceView.GetComponent<ShipPieceTag>();
                    if (tag != null) UnityEngine.Object.Destroy(tag);
                    ShipPieceZdoHelper.MovePieceZDO(pieceView.GetZDO(), pieceView.transform.position, pieceView.transform.rotation);
                    continue;
                }

                // Tombstones survive too: they become dynamic bodies with gravity, collide with
                // the hull again, and their ZDO spawn point and position are set to their current
                // spot.
                TombStone tombStone = pieceView.GetComponent<TombStone>();
                if (tombStone != null)
                {
                    pieceView.transform.SetParent(null);
                    Rigidbody rb = tombStone.GetComponent<Rigidbody>();
                    if (rb != null)
                    {
                        rb.isKinematic = false;
                        rb.useGravity = true;
                    }
                    
                    Collider tombCol = tombStone.GetComponentInChildren<Collider>();
                    if (tombCol != null)
                    {
                        foreach (Collider hullCol in shipColliders)
                        {
                            if (hullCol && hullCol != tombCol)
                            {
                                Physics.IgnoreCollision(hullCol, tombCol, false);
                            }
                        }
                    }
                    Floating f = tombStone.GetComponent<Floating>();
                    if (f != null) f.enabled = true;
                    ShipAttachmentPhysics.Resume(tombStone.gameObject);
                    var zs = tombStone.GetComponent<ZSyncTransform>();
                    if (zs != null) zs.enabled = true;
                    ShipPieceTag tag = tombStone.GetComponent<ShipPieceTag>();
                    if (tag != null) UnityEngine.Object.Destroy(tag);
                    if (pieceView.GetZDO() != null)
                    {
                        pieceView.GetZDO().Set(ZDOVars.s_spawnPoint, tombStone.transform.position);
                        pieceView.GetZDO().SetPosition(tombStone.transform.position);
                    }
                    continue;
                }

                // Pieces with WearNTear go through the game's own destroy method, with null and
                // false as arguments.
                WearNTear wnt = pieceView.GetComponent<WearNTear>();
                if (wnt != null)
                {
                    s_destroyPiece.Invoke(wnt, new object[] { null, false });
                    continue;
                }

                // Non-item pieces without WearNTear drop their build resources, have their
                // containers run OnDestroyed, and are then removed from the network.
                if (pieceView.GetComponent<ItemDrop>() == null)
                {
                    Piece piece = pieceView.GetComponent<Piece>();
                    if (piece != null)
                    {
                        piece.DropResources();
                    }

                    Container[] containersToDestroy = pieceView.GetComponentsInChildren<Container>(true);
                    foreach (Container container in containersToDestroy)
                    {
                        s_destroyContainer.Invoke(container, null);
                    }

                    pieceView.Destroy();
                    continue;
                }

                // What reaches here is an ItemDrop that IsLooseItem rejected; it stays in the
                // world with floating, transform sync and gravity restored and its ship tag
                // removed.
                Floating fishFloating = pieceView.GetComponent<Floating>();
                if (fishFloating != null) fishFloating.enabled = true;
                var fishZs = pieceView.GetComponent<ZSyncTransform>();
                if (fishZs != null) fishZs.enabled = true;
                Rigidbody fishRb = pieceView.GetComponent<Rigidbody>();
                if (fishRb != null)
                {
                    fishRb.isKinematic = false;
                    fishRb.useGravity = true;
                }
                ShipPieceTag fishTag = pieceView.GetComponent<ShipPieceTag>();
                if (fishTag != null) UnityEngine.Object.Destroy(fishTag);
            }
            // Both queue keys are cleared so pending attachments never land on this ship.
            m_attachedPieces.Clear();
            PieceAttachmentQueue.ClearQueueForShip(ShipUUID);
            PieceAttachmentQueue.ClearQueueForShip(ShipZDOID.ToString());
        }

        /// <summary>
        /// Walks every ZNetView under the ship, not only listed pieces: each is unparented at its
        /// world pose, its tag drops the container link, and it is queued under the parent UUID
        /// from its ZDO so a ship object with that UUID can pick it up again through CheckPending.
        /// </summary>
        public void DetachBeforeNetworkRemoval()
        {
            SyncZDOPositions();
            if (ShipRegistry.ShipsByUUID.TryGetValue(ShipUUID, out Ship currentRegisteredShip))
            {
                if (currentRegisteredShip == ShipComponent)
                {
                    ShipRegistry.UnregisterShip(ShipUUID);
                }
            }

            foreach (ZNetView child in GetComponentsInChildren<ZNetView>(true))
            {
                if (child != null && child.gameObject != gameObject)
                {
                    child.transform.SetParent(null, true);
                    ShipPieceTag tag = child.GetComponent<ShipPieceTag>();
                    if (tag != null)
                    {
                        tag.Container = null;
                    }

                    if (child.IsValid())
                    {
                        string parentUUID = child.GetZDO().GetString(ShipBuildPlugin.HashShipParent, "");
                        PieceAttachmentQueue.Enqueue(parentUUID, child);
                    }
                }
            }
        }

        /// <summary>
        /// Nothing is built on a dedicated server. With no float collider, a 3 by 1 by 8 deck and
        /// DeckY 0.35 are assumed; otherwise DeckY sits a quarter of the box height above its
        /// centre, e.g. centre y 0.2 and height 1.2 give 0.5.
        /// </summary>
        public void CreateDeckSnapPoints()
        {
            if (ShipBuildPlugin.IsDedicatedServer)
            {
                return;
            }
            BoxCollider deckBox = ShipComponent ? ShipComponent.m_floatCollider : null;
            Vector3 s = deckBox ? deckBox.size : new Vector3(3f, 1f, 8f);
            DeckY = deckBox ? deckBox.center.y + deckBox.size.y * 0.25f : 0.35f;

            // An existing grid is reused: the list is rebuilt from its children tagged snappoint,
            // and no new points are made.
            Transform snapGridRoot = transform.Find("_DeckSnapGrid");
            if (snapGridRoot != null)
            {
                DeckSnapPoints.Clear();
                foreach (Transform child in snapGridRoot)
                {
                    if (child.CompareTag("snappoint"))
                    {
                        DeckSnapPoints.Add(child);
                    }
                }
                return;
            }

            GameObject gridRoot = new GameObject("_DeckSnapGrid");
            gridRoot.transform.SetParent(transform, false);
            // Half extents keep a margin from the box edges. For a 3 by 8 deck, halfX is 1 and
            // halfZ is 3, so x takes -1, 0, 1 and z takes -3 to 3, giving 21 points one metre
            // apart at DeckY.
            float halfX = Mathf.Max(0.5f, s.x * 0.5f - 0.5f);
            float halfZ = Mathf.Max(1f, s.z * 0.5f - 1f);
            DeckSnapPoints.Clear();
            for (float z = -halfZ; z <= halfZ; z += 1f)
            {
                for (float x = -halfX; x <= halfX; x += 1f)
                {
                    GameObject point = new GameObject("snappoint");
                    point.tag = "snappoint";
                    point.transform.SetParent(gridRoot.transform, false);
                    point.transform.localPosition = new Vector3(x, DeckY, z);
                    DeckSnapPoints.Add(point.transform);
                }
            }
        }

        /// <summary>
        /// Called both when building and when cargo is picked up. It moves the piece out of any
        /// other container, parents it at the given local pose, stops its own physics, rewrites its
        /// ZDO parent data and index entry, and rechecks support for the whole ship.
        /// </summary>
        public void RegisterPiece(ZNetView pieceView, Vector3 localPos, Quaternion localRot)
        {
            if (pieceView == null)
            {
                return;
            }
            ItemDrop itemDropComp = pieceView.GetComponent<ItemDrop>();
            bool isItemDrop = itemDropComp != null && ShipAttachmentPhysics.IsLooseItem(itemDropComp);
            ShipPieceTag tag = pieceView.GetComponent<ShipPieceTag>();
            if (tag != null && tag.Container != null && tag.Container != this)
            {
                tag.Container.AttachedPieces.Remove(pieceView);
            }

            // Repeat calls for the same piece only refresh its pose and settings; the list keeps
            // one entry.
            if (!m_attachedPieces.Contains(pieceView))
            {
                m_attachedPieces.Add(pieceView);
            }

            // Portals lose their mesh colliders and get one child, made once and found by name,
            // with two solid pillars at x ±0.75 that are 2.4 m tall, a top beam 1.9 m wide at y
            // 2.5, and a trigger box filling the opening.
            if (pieceView.GetComponent<TeleportWorld>() != null)
            {
                MeshCollider[] nodeColliders = pieceView.GetComponentsInChildren<MeshCollider>(true);
                foreach (MeshCollider nodeCollider in nodeColliders)
                {
                    nodeCollider.enabled = false;
                }

                Transform frameColsTransform = pieceView.transform.Find("_PortalFrameColliders");
                if (frameColsTransform == null)
                {
                    GameObject frameColsGameObject = new GameObject("_PortalFrameColliders");
                    frameColsGameObject.transform.SetParent(pieceView.transform, false);
                    frameColsGameObject.layer = pieceView.gameObject.layer;

                    BoxCollider leftPillar = frameColsGameObject.AddComponent<BoxCollider>();
                    leftPillar.center = new Vector3(-0.75f, 1.2f, 0f);
                    leftPillar.size = new Vector3(0.45f, 2.4f, 0.5f);

                    BoxCollider rightPillar = frameColsGameObject.AddComponent<BoxCollider>();
                    rightPillar.center = new Vector3(0.75f, 1.2f, 0f);
                    rightPillar.size = new Vector3(0.45f, 2.4f, 0.5f);

                    BoxCollider topBeam = frameColsGameObject.AddComponent<BoxCollider>();
                    topBeam.center = new Vector3(0f, 2.5f, 0f);
                    topBeam.size = new Vector3(1.9f, 0.5f, 0.5f);

                    BoxCollider insideTrigger = frameColsGameObject.AddComponent<BoxCollider>();
                    insideTrigger.isTrigger = true;
                    insideTrigger.center = new Vector3(0f, 1.3f, 0f);
                    insideTrigger.size = new Vector3(1.1f, 2f, 0.3f);
                }
            }
            else if (!isItemDrop && pieceView.GetComponent<TombStone>() == null)
            {
                // Concave mesh colliders are made convex, since Unity supports only convex mesh
                // colliders on a non-kinematic Rigidbody and these now ride on the ship's body.
                MeshCollider[] pieceCollidersArray = pieceView.GetComponentsInChildren<MeshCollider>(true);
                foreach (MeshCollider c in pieceCollidersArray)
                {
                    if (!c.convex)
                    {
                        c.convex = true;
                    }
                }
            }

            pieceView.transform.SetParent(transform);
            pieceView.transform.localPosition = localPos;
            pieceView.transform.localRotation = localRot;
            // Scale is reset to one, so a parent scale is not compounded into the piece.
            pieceView.transform.localScale = Vector3.one;

            // The tag is how the cargo scan and other containers tell which ship holds this piece.
            ShipPieceTag tagComp = pieceView.GetComponent<ShipPieceTag>() ?? pieceView.gameObject.AddComponent<ShipPieceTag>();
            tagComp.Container = this;

            // Doors and any piece with an Animator get a ShipMechanismPhysics component, reused if
            // present, tied to this container.
            if (!isItemDrop && pieceView.GetComponent<Piece>() != null)
            {
                if (pieceView.GetComponent<Door>() != null || pieceView.GetComponentInChildren<Animator>(true) != null)
                {
                    (pieceView.GetComponent<ShipMechanismPhysics>() ??
                     pieceView.gameObject.AddComponent<ShipMechanismPhysics>()).Initialize(this);
                }
            }

            WearNTear wntComp = pieceView.GetComponent<WearNTear>();
            if (wntComp != null)
            {
                wntComp.m_noSupportWear = true;
                wntComp.m_staticPosition = false;
            }

            Piece pieceComp = pieceView.GetComponent<Piece>();
            if (pieceComp != null)
            {
                pieceComp.m_noInWater = false;
            }

            // Floating and ZSyncTransform are turned off so the piece moves only with the ship's
            // transform, not by its own buoyancy or network pose updates.
            Floating floatingComp = pieceView.GetComponent<Floating>();
            if (floatingComp != null)
            {
                floatingComp.enabled = false;
            }
            var zs = pieceView.GetComponent<ZSyncTransform>();
            if (zs != null) zs.enabled = false;
            TombStone tombStoneComp = pieceView.GetComponent<TombStone>();
            if (tombStoneComp != null || isItemDrop)
            {
                ShipAttachmentPhysics.Freeze(pieceView.gameObject);
            }
            // The tombstone's floater is hidden and its body made kinematic without gravity;
            // velocities are cleared only while it is still dynamic.
            if (tombStoneComp != null)
            {
                if (tombStoneComp.m_floater != null)
                {
                    tombStoneComp.m_floater.SetActive(false);
                }

                Rigidbody tombRb = tombStoneComp.GetComponent<Rigidbody>();
                if (tombRb != null)
                {
                    if (!tombRb.isKinematic)
                    {
                        tombRb.linearVelocity = Vector3.zero;
                        tombRb.angularVelocity = Vector3.zero;
                        tombRb.isKinematic = true;
                    }
                    tombRb.useGravity = false; 
                }
            }

            MaterialFixer.FixPieceMaterials(pieceView);
            // Renderers sample light probes at the ship's transform, except those under a Switch.
            if (!ShipBuildPlugin.IsDedicatedServer)
            {
                foreach (Renderer renderer in pieceView.GetComponentsInChildren<Renderer>(false))
                {
                    if (renderer.GetComponentInParent<Switch>() != null)
                    {
                        continue;
                    }
                    renderer.probeAnchor = ShipComponent.transform;
                    renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.BlendProbes;
                }
            }

            // Terrain modifiers and terrain ops are removed so a piece carried on a ship never
            // reshapes the ground.
            var tMods = pieceView.gameObject.GetComponentsInChildren<TerrainModifier>(true);
            foreach (var tm in tMods) { tm.enabled = false; UnityEngine.Object.Destroy(tm); }

            var tOps = pieceView.gameObject.GetComponentsInChildren<TerrainOp>(true);
            foreach (var t in tOps) { t.enabled = false; UnityEngine.Object.Destroy(t); }

            IgnoreCollisionsWithShipHull(pieceView.gameObject);
            // Loose items also turn into triggers that ignore every attached piece, so cargo does
            // not push against the structure.
            if (isItemDrop)
            {
                IgnoreCollisionsWithShipAndPieces(pieceView.gameObject);
            }

            // Tombstones ignore each collider in the ship hierarchy whose attached Rigidbody is
            // the ship's, which covers piece colliders that share that body.
            if (tombStoneComp != null)
            {
                Rigidbody boatRb = GetComponent<Rigidbody>();
                Collider[] boatCols = GetComponentsInChildren<Collider>(true);
                
                Collider[] tombCols = tombStoneComp.GetComponentsInChildren<Collider>(true);
                foreach (Collider boatCol in boatCols)
                {
                    if (boatCol == null) continue;
                    if (boatCol.attachedRigidbody != boatRb) continue;

                    foreach (Collider tc in tombCols)
                    {
                        if (tc != null && tc != boatCol)
                        {
                            Physics.IgnoreCollision(tc, boatCol, true);
                        }
                    }
                }
            }

            // Every mechanism refreshes its collision pairs, since a new collider was just added
            // to the ship.
            foreach (ZNetView attachedPiece in m_attachedPieces)
            {
                if (attachedPiece == null)
                {
                    continue;
                }
                ShipMechanismPhysics mechanism = attachedPiece.GetComponent<ShipMechanismPhysics>();
                if (mechanism != null)
                {
                    mechanism.RefreshCollisionPairs();
                }
            }

            if (pieceView.GetZDO() != null)
            {
                // Only the owner writes the ZDO: parent UUID, parent ZDOID string, local position,
                // local rotation as Euler angles (read back with Quaternion.Euler in recovery),
                // and the world pose. Every peer indexes the ZDO.
                if (pieceView.IsOwner())
                {
                    pieceView.GetZDO().Set(ShipBuildPlugin.HashShipParent, ShipUUID);
                    pieceView.GetZDO().Set(ShipBuildPlugin.HashParentZDOID, ShipZDOID.ToString());
                    pieceView.GetZDO().Set(ShipBuildPlugin.HashLocalPos, localPos);
                    pieceView.GetZDO().Set(ShipBuildPlugin.HashLocalRot, localRot.eulerAngles);
                    ShipPieceZdoHelper.MovePieceZDO(pieceView.GetZDO(), pieceView.transform.position, pieceView.transform.rotation);
                    
                    if (tombStoneComp != null)
                    {
                        pieceView.GetZDO().Set(ZDOVars.s_spawnPoint, pieceView.transform.position);
                        pieceView.GetZDO().Set(ZDOVars.s_inWater, false);
                    }
                }
                ShipPieceZdoIndex.Index(pieceView.GetZDO());
            }

            // Support is rechecked without destruction, so adding a piece never breaks others.
            RecheckAllPiecesSupport();
        }

        /// <summary>
        /// Removes the destroyed piece and rechecks support with destruction enabled, so pieces
        /// above it can react to the lost support.
        /// </summary>
        public void OnPieceDestroyed(WearNTear wnt)
        {
            if (wnt == null) return; 
            ZNetView pieceView = wnt.GetComponent<ZNetView>();
            if (pieceView != null)
            {
                m_attachedPieces.Remove(pieceView);
            }
            RecheckAllPiecesSupport(true);
        }

        /// <summary>
        /// Removes the ship tag and the list entry, then rechecks support with destruction enabled;
        /// ZDO parent keys are left as they are.
        /// </summary>
        public void UnregisterPiece(ZNetView pieceView)
        {
            if (pieceView != null)
            {
                ShipPieceTag tag = pieceView.GetComponent<ShipPieceTag>();
                if (tag != null)
                {
                    UnityEngine.Object.Destroy(tag);
                }
                m_attachedPieces.Remove(pieceView);
                RecheckAllPiecesSupport(true); 
            }
        }

        /// <summary>
        /// Returns at once while pieces are being destroyed, when nothing is attached, or when a
        /// pass is already running, so a call made during a pass, for example through
        /// OnPieceDestroyed, does nothing. The finally block always clears the flag, even if a
        /// support calculation throws.
        /// </summary>
        public void RecheckAllPiecesSupport(bool triggerDestruction = false)
        {
            if (m_isDestroyingPieces) return;
            if (m_attachedPieces.Count == 0) return;
            if (m_isRecheckingSupport) return;
            m_isRecheckingSupport = true;
            try
            {

            m_attachedPieces.RemoveAll(p => p == null || !p.IsValid());
            List<ZNetView> pieces = new List<ZNetView>(m_attachedPieces);
            // Sorted by local height so lower pieces are evaluated first; a deck plank at y 0.5 is
            // checked before a roof at y 2.5.
            pieces.Sort((a, b) => a.transform.localPosition.y.CompareTo(b.transform.localPosition.y));

            for (int i = 0; i < pieces.Count; i++)
            {
                if (pieces[i] == null) continue;

                WearNTear wnt = pieces[i].GetComponent<WearNTear>();
                ItemDrop itemDrop = pieces[i].GetComponent<ItemDrop>();

                // Loose items are skipped; they take no part in structural support.
                if (itemDrop != null && ShipAttachmentPhysics.IsLooseItem(itemDrop)) continue;

                if (wnt != null)
                {
                    WearNTearHelper.CalculateShipSupport(wnt, triggerDestruction);
                }
            }
            }
            finally
            {
                m_isRecheckingSupport = false;
            }
        }

        private void FixedUpdate()
        {
            if (ShipComponent == null) return;
            ZNetView shipView = GetComponent<ZNetView>();
            if (shipView == null || shipView.GetZDO() == null) return;
            // InitUUID runs every tick so a UUID written to the ZDO later is picked up.
            InitUUID();

            // for platform recovery
            try
            {
                // Exceptions from recovery are swallowed so they never stop the sync and cargo
                // steps below.
                UpdatePlatformRecovery();
            }
            catch (Exception)
            {
            }

            if (PieceAttachmentQueue.HasPending(ShipUUID))
            {
                PieceAttachmentQueue.CheckPending(ShipUUID, ShipComponent);
            }

            float distance = Vector3.Distance(transform.position, m_lastSyncedPos);
            // Pieces queued under the ZDOID string are checked every tick, with no HasPending
            // test.
            PieceAttachmentQueue.CheckPending(ShipZDOID.ToString(), ShipComponent);
            float angle = Quaternion.Angle(transform.rotation, m_lastSyncedRot);

            // Movement is measured against the pose saved at the last sync, e.g. 0.06 m or 0.6
            // degrees since then counts as moving.
            HasMovedRecently = distance > 0.05f || angle > 0.5f;

            if (HasMovedRecently)
            {
                m_wasMoving = true;
                if (ZoneSystem.instance != null)
                {
                    Vector2s sector = ZoneSystem.GetZone(transform.position);
                    // While moving, a sync happens only on entering a new zone or drifting more
                    // than 10 m from the last synced position, so ZDOs are not written every tick.
                    if (sector != m_lastSector || distance > 10f)
                    {
                        m_lastSector = sector;
                        m_lastSyncedPos = transform.position;
                        m_lastSyncedRot = transform.rotation;
                        SyncZDOPositions();
                    }
                }
            }
            else if (m_wasMoving)
            {
                m_wasMoving = false;
                m_lastSyncedPos = transform.position;
                m_lastSyncedRot = transform.rotation;
                if (ZoneSystem.instance != null)
                {
                    m_lastSector = ZoneSystem.GetZone(transform.position);
                }
                SyncZDOPositions();
            }

            // Timed sync every 0.5 s regardless of movement; it also resets the reference pose, so
            // the movement test covers at most that window.
            m_syncTimer += Time.fixedDeltaTime;
            if (m_syncTimer >= 0.5f)
            {
                m_syncTimer = 0f;
                m_lastSyncedPos = transform.position;
                m_lastSyncedRot = transform.rotation;
                SyncZDOPositions();
            }

            // The cargo scan runs every 0.1 s, not every tick.
            m_cargoScanTimer += Time.fixedDeltaTime;
            if (m_cargoScanTimer >= 0.1f)
            {
                m_cargoScanTimer = 0f;
                UpdateCargoPhysics();
            }
        }

        /// <summary>
        /// Server only, at most every 5 s. For indexed pieces with no live instance, it moves each
        /// ZDO back to the ship-relative pose when it has drifted, so the piece spawns in place
        /// when loaded.
        /// </summary>
        private void UpdatePlatformRecovery()
        {
            if (string.IsNullOrEmpty(ShipUUID)) return;

            if (ZNetScene.instance == null || ZDOMan.instance == null || ZNet.instance == null) return;
            if (!ZNet.instance.IsServer()) return; 

            if (Time.time - m_lastRecoverCheck < 5f) return;
            m_lastRecoverCheck = Time.time;

            HashSet<ZDOID> allIds = new HashSet<ZDOID>();
            string[] keysToLook = new string[] { ShipUUID, ShipZDOID.ToString() };
            foreach (string key in keysToLook)
            {
                HashSet<ZDOID> set = ShipPieceZdoIndex.GetPieces(key);
                if (set != null)
                    allIds.UnionWith(set);
            }

            if (allIds.Count == 0) return;

            ZNetView shipView = GetComponent<ZNetView>();
            if (shipView == null || !shipView.IsValid()) return;

            Quaternion shipRotation = transform.rotation;
            Vector3 shipPosition = transform.position;

            foreach (ZDOID childId in new List<ZDOID>(allIds))
            {
                ZDO zdo = ZDOMan.instance.GetZDO(childId);
                // Index entries are dropped when the ZDO is gone, its parent key matches neither
                // ship key, or it has no stored local position.
                if (zdo == null || !zdo.IsValid())
                {
                    ShipPieceZdoIndex.Remove(childId);
                    continue;
                }

                string savedUUID = zdo.GetString(ShipBuildPlugin.HashShipParent, "");
                if (savedUUID != ShipUUID && savedUUID != ShipZDOID.ToString())
                {
                    ShipPieceZdoIndex.Remove(childId);
                    continue;
                }

                if (!zdo.GetVec3(ShipBuildPlugin.HashLocalPos, out Vector3 localPos))
                {
                    ShipPieceZdoIndex.Remove(childId);
                    continue;
                }

                bool isAlreadyAttached = false;
                for (int i = 0; i < m_attachedPieces.Count; i++)
                {
                    var nv = m_attachedPieces[i];
                    if (nv != null && nv.IsValid() && nv.GetZDO() != null && nv.GetZDO().m_uid == childId)
                    {
                        isAlreadyAttached = true;
                        break;
                    }
                }
                if (isAlreadyAttached) continue;

                // A live instance means the piece is loaded near a player and handled by the
                // transform sync; only ZDOs without one are corrected here.
                ZNetView instanceView = ZNetScene.instance.FindInstance(zdo);
                bool isWithinGameplayDistance = instanceView != null;

                if (!isWithinGameplayDistance)
                {
                    // A ZDO that fails the ship-piece check but is a known prefab has its parent
                    // key cleared and index entry removed; other failures are left alone.
                    if (!ShipPiecePrefabValidator.IsShipPieceZDO(zdo))
                    {
                        if (ShipPiecePrefabValidator.IsKnownPrefab(zdo))
                        {
                            if (!zdo.IsOwner())
                            {
                                zdo.SetOwner(ZDOMan.GetSessionID());
                            }
                            zdo.Set(ShipBuildPlugin.HashShipParent, "");
                            ShipPieceZdoIndex.Remove(childId);
                        }
                        continue;
                    }

                    // Only position is tested, with a 2 m tolerance (squared 4). Example: localPos
                    // (0, 1, 2) on a ship at (100, 0, 50) turned 90 degrees about y gives (102, 1,
                    // 50).
                    Vector3 expectedPos = shipPosition + (shipRotation * localPos);
                    if ((zdo.GetPosition() - expectedPos).sqrMagnitude > 4f)
                    {
                        if (!zdo.IsOwner())
                        {
                            zdo.SetOwner(ZDOMan.GetSessionID());
                        }

                        Vector3 savedLocalRotEuler = zdo.GetVec3(ShipBuildPlugin.HashLocalRot, Vector3.zero);
                        Quaternion expectedRot = shipRotation * Quaternion.Euler(savedLocalRotEuler);

                        ShipPieceZdoHelper.MovePieceZDO(zdo, expectedPos, expectedRot);
                    }
                }
            }
        }

        /// <summary>
        /// Finds loose items and tombstones around the deck and either routes them to the ship
        /// named in their ZDO or, if this peer owns one resting on this ship, registers it here.
        /// </summary>
        private void UpdateCargoPhysics()
        {
            if (!ShipComponent) return;
            if (m_isDestroyingPieces) return;
            BoxCollider deckBox = ShipComponent.m_floatCollider;
            Vector3 s = deckBox ? deckBox.size : new Vector3(3f, 1f, 8f);
            // The box is centred 3 m above the deck height and reaches 2 m past the deck edges on
            // x and z and 6 m up and down; a 3 by 8 deck gives half extents 3.5, 6, 6.
            Vector3 center = transform.TransformPoint(new Vector3(0f, DeckY + 3f, 0f));
            Vector3 halfExtents = new Vector3(s.x * 0.5f + 2f, 6f, s.z * 0.5f + 2f);

            int mask = LayerMask.GetMask("item", "Default", "Default_small", "piece");

            int count;
            while (true)
            {
                // Triggers are included because cargo already attached is turned into triggers.
                count = Physics.OverlapBoxNonAlloc(center, halfExtents, m_cargoBuffer, transform.rotation, mask, QueryTriggerInteraction.Collide);
                // A full buffer may mean results were cut off, so it is doubled and the query
                // repeated, e.g. 64 hits grow it to 128; at 1024 whatever fits is used.
                if (count < m_cargoBuffer.Length || m_cargoBuffer.Length >= 1024) break;
                Array.Resize(ref m_cargoBuffer, m_cargoBuffer.Length * 2);
            }

            m_seenCargo.Clear();
            for (int i = 0; i < count; i++)
            {
                Collider c = m_cargoBuffer[i];
                if (c == null) continue;
                GameObject go = ShipAttachmentPhysics.ColliderObject(c);
                ItemDrop item = go.GetComponentInParent<ItemDrop>();
                TombStone tomb = item == null ? go.GetComponentInParent<TombStone>() : null;
                if (item == null && tomb == null) continue;
                if (item != null && !ShipAttachmentPhysics.IsLooseItem(item)) continue;

                GameObject root = item != null ? item.gameObject : tomb.gameObject;
                ZNetView nv = root.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || !m_seenCargo.Add(nv)) continue;
                ShipPieceTag tag = nv.GetComponent<ShipPieceTag>();
                // Items already parented under their tagged container are skipped.
                if (tag != null && tag.Container != null && nv.transform.parent == tag.Container.transform) continue;

                // An item whose ZDO names a parent goes to that ship if it is registered, else
                // waits in the queue under that key; it is never claimed by this ship here.
                string owner = nv.GetZDO().GetString(ShipBuildPlugin.HashShipParent, "");
                if (!string.IsNullOrEmpty(owner))
                {
                    if (ShipRegistry.ShipsByUUID.TryGetValue(owner, out Ship ownerShip) && ownerShip != null)
                    {
                        PieceAttachmentQueue.AttachToShip(ownerShip, nv);
                    }
                    else
                    {
                        PieceAttachmentQueue.Enqueue(owner, nv);
                    }
                    continue;
                }

                // Unclaimed cargo is taken only by its owner and only if it has a physics body,
                // and only when TryFindSurface, probing from 0.5 m above it with a 2 m reach,
                // reports this container.
                if (!nv.IsOwner() || ShipAttachmentPhysics.GetBody(root) == null) continue;
                if (!ShipAttachmentPhysics.TryFindSurface(root.transform.position + Vector3.up * 0.5f, root.transform, 2f, out RaycastHit hit, out ShipPiecesContainer container) || container != this)
                {
                    continue;
                }

                // The stored point sits 5 cm off the hit surface along its normal, and the
                // rotation is made relative to the ship.
                Vector3 worldPoint = hit.point + hit.normal * 0.05f;
                Vector3 localPos = transform.InverseTransformPoint(worldPoint);
                Quaternion localRot = Quaternion.Inverse(transform.rotation) * root.transform.rotation;
                RegisterPiece(nv, localPos, localRot);
            }
        }

        /// <summary>
        /// Turns each item collider into a trigger, then ignores collisions between it and every
        /// hull collider and every collider of each attached piece; DestroyAllAttachedPieces undoes
        /// the trigger and hull parts.
        /// </summary>
        public void IgnoreCollisionsWithShipAndPieces(GameObject targetItem)
        {
            Collider[] itemColliders = targetItem.GetComponentsInChildren<Collider>(true);
            if (itemColliders == null || itemColliders.Length == 0)
            {
                return;
            }

            Collider[] hullCols = GetCachedShipColliders();

            for (int i = 0; i < itemColliders.Length; i++)
            {
                Collider itemCol = itemColliders[i];
                if (itemCol == null)
                {
                    continue;
                }

                if (!itemCol.isTrigger)
                {
                    itemCol.isTrigger = true;
                }

                for (int j = 0; j < hullCols.Length; j++)
                {
                    Collider hullCol = hullCols[j];
                    if (hullCol != null && hullCol != itemCol)
                    {
                        Physics.IgnoreCollision(hullCol, itemCol, true);
                    }
                }

                for (int j = 0; j < m_attachedPieces.Count; j++)
                {
                    ZNetView pieceView = m_attachedPieces[j];
                    if (pieceView == null) continue;
                    Collider[] pieceCols = pieceView.GetComponentsInChildren<Collider>(true);
                    for (int k = 0; k < pieceCols.Length; k++)
                    {
                        Collider pieceCol = pieceCols[k];
                        if (pieceCol != null && pieceCol != itemCol)
                        {
                            Physics.IgnoreCollision(pieceCol, itemCol, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs backwards so RemoveAt does not skip entries; pieces that are gone or lack a ZDO are
        /// pruned. Only owned pieces are written, and only when they moved more than about 3.2 cm
        /// (squared 0.001) or turned more than 0.1 degrees from the ZDO pose.
        /// </summary>
        public void SyncZDOPositions()
        {
            for (int i = m_attachedPieces.Count - 1; i >= 0; i--)
            {
                ZNetView pieceView = m_attachedPieces[i];
                if (pieceView == null || pieceView.GetZDO() == null)
                {
                    m_attachedPieces.RemoveAt(i);
                    continue;
                }

                if (pieceView.IsOwner())
                {
                    Vector3 pos = pieceView.transform.position;
                    Quaternion rot = pieceView.transform.rotation;
                    if ((pieceView.GetZDO().GetPosition() - pos).sqrMagnitude > 0.001f || Quaternion.Angle(pieceView.GetZDO().GetRotation(), rot) > 0.1f)
                    {
                        ShipPieceZdoHelper.MovePieceZDO(pieceView.GetZDO(), pos, rot);
                        if (pieceView.GetComponent<TombStone>() != null)
                        {
                            // A tombstone's spawn point follows its new position too.
                            pieceView.GetZDO().Set(ZDOVars.s_spawnPoint, pos);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every collider of the piece, inactive ones included, ignores each cached hull collider,
        /// so parented pieces do not push against the ship's own hull.
        /// </summary>
        private void IgnoreCollisionsWithShipHull(GameObject pieceRoot)
        {
            Collider[] hullCols = GetCachedShipColliders();

            foreach (Collider pieceCol in pieceRoot.GetComponentsInChildren<Collider>(true))
            {
                if (!pieceCol) continue;
                foreach (Collider hullCol in hullCols)
                {
                    if (hullCol && hullCol != pieceCol)
                    {
                        Physics.IgnoreCollision(hullCol, pieceCol, true);
                    }
                }
            }
        }
    }
}
