using System.Collections.Generic;

namespace ShipBuildingMod
{
    /// <summary>
    /// Incrementally maintains a sector index of portal ZDOs. These methods touch only
    /// the entries sharing the affected ZDO's uid.
    /// </summary>
    internal static class PortalSectorIndex
    {
        /// <summary>
        /// Reconciles the index with a portal ZDO whose sector position changed.
        /// Returns false when the uid is untracked so the caller can fall back to a
        /// full rebuild.
        /// </summary>
        internal static bool Move(Dictionary<ZoneSystem.SectorIndex, List<ZDO>> portals, ZDO portal,
            ZoneSystem.SectorIndex sector)
        {
            // Counts every entry with this uid across all sectors; the flag tells whether the last
            // one found is in the target sector.
            int occurrences = 0;
            bool alreadyInTargetSector = false;
            foreach (KeyValuePair<ZoneSystem.SectorIndex, List<ZDO>> entry in portals)
            {
                foreach (ZDO tracked in entry.Value)
                {
                    if (tracked.m_uid == portal.m_uid)
                    {
                        occurrences++;
                        alreadyInTargetSector = entry.Key.Equals(sector);
                    }
                }
            }

            if (occurrences == 0)
            {
                return false;
            }

            // Nothing changes only when there is exactly one entry already in the target sector;
            // duplicates are always cut down to one.
            if (occurrences == 1 && alreadyInTargetSector)
            {
                return true;
            }

            // All copies are removed first, so the portal ends up in the target bucket only once.
            Remove(portals, portal);
            if (!portals.TryGetValue(sector, out List<ZDO> bucket))
            {
                portals[sector] = bucket = new List<ZDO>();
            }

            bucket.Add(portal);
            return true;
        }

        internal static bool Remove(Dictionary<ZoneSystem.SectorIndex, List<ZDO>> portals, ZDO portal)
        {
            bool removed = false;
            // Empty sectors are removed after the loop, because a dictionary cannot change while
            // it is being enumerated.
            List<ZoneSystem.SectorIndex> emptySectors = new List<ZoneSystem.SectorIndex>();
            foreach (KeyValuePair<ZoneSystem.SectorIndex, List<ZDO>> entry in portals)
            {
                // Compares by uid, so different ZDO objects for the same portal are all removed.
                if (entry.Value.RemoveAll(zdo => zdo.m_uid == portal.m_uid) > 0)
                {
                    removed = true;
                }

                if (entry.Value.Count == 0)
                {
                    emptySectors.Add(entry.Key);
                }
            }

            foreach (ZoneSystem.SectorIndex sector in emptySectors)
            {
                portals.Remove(sector);
            }

            return removed;
        }
    }
}
