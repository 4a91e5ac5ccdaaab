/*
 * Works out which guardian powers have their boss trophy mounted on a fixed item stand that grants
 * that power. Refresh is throttled and rebuilds the available set on each pass from three sources:
 * item stand instances already known by ZDOID, item stand components loaded in the scene, and one
 * step of an incremental per-prefab ZDO scan. On clients it also asks the server from time to time
 * to resend the known ZDOs. All state is static and tied to the current ZDOMan, ZNetScene,
 * ZoneSystem, ZNet and session id; any change clears it and rediscovers the stone prefabs.
 * IsAvailable additionally requires the boss's defeat global key.
 */
using System.Collections.Generic;

namespace Sydabex.ForsakenPowerHotbar
{
    /// <summary>
    /// Caches exact ItemStand ZDOIDs from sacrificial stone prefabs and checks only those sacrificial stones.
    /// </summary>
    public static class VanillaPowerAvailability
    {
        /// <summary>
        /// One scene prefab with at least one qualifying stand: PowerIds holds the powers its
        /// stands grant, KnownZdos the instances found so far, and the last three fields drive its
        /// incremental scan.
        /// </summary>
        private sealed class StonePrefab
        {
            public StonePrefab(string name)
            {
                Name = name;
                // Compared with zdo.GetPrefab() to reject ZDOs belonging to other prefabs.
                PrefabHash = name.GetStableHashCode();
            }

            public string Name { get; }
            public int PrefabHash { get; }
            public HashSet<string> PowerIds { get; } = new HashSet<string>(System.StringComparer.Ordinal);
            public HashSet<ZDOID> KnownZdos { get; } = new HashSet<ZDOID>();
            /// <summary>
            /// New prefabs start in scanning state, so their first scan begins without waiting for
            /// RescanAt.
            /// </summary>
            public bool Scanning = true;
            /// <summary>
            /// Passed by ref to the iterative query so each call resumes where the last one
            /// stopped.
            /// </summary>
            public int SectorIndex;
            public float RescanAt;
        }

        /// <summary>
        /// The list gives a stable round-robin order for _scanCursor; the dictionary looks prefabs
        /// up by hash.
        /// </summary>
        private static readonly List<StonePrefab> StonePrefabs = new List<StonePrefab>();
        private static readonly Dictionary<int, StonePrefab> StonePrefabsByHash = new Dictionary<int, StonePrefab>();
        /// <summary>
        /// Rebuilt from scratch on every unthrottled Refresh and read by IsAvailable.
        /// </summary>
        private static readonly HashSet<string> AvailablePowerIds = new HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// Reused buffers; StaleIds exists because entries cannot be removed from KnownZdos while
        /// it is being enumerated.
        /// </summary>
        private static readonly List<ZDO> ScanResults = new List<ZDO>();
        private static readonly List<ZDOID> StaleIds = new List<ZDOID>();

        private static ZDOMan _zdoMan;
        private static ZNetScene _znetScene;
        private static ZoneSystem _zoneSystem;
        private static ZNet _znet;
        private static long _sessionId;
        /// <summary>
        /// Deadlines are in unscaled seconds, so they keep advancing while time scale is zero.
        /// </summary>
        private static float _nextRefreshAt;
        private static float _nextRemoteRequestAt;
        private static float _nextForcedRequestAt;
        private static int _scanCursor;
        private static bool _initialized;

        /// <summary>
        /// Refresh at most every 0.35 s; a fully scanned prefab is scanned again after 30 s;
        /// clients re-request every 10 s, and forced refreshes may do so at most once per second.
        /// </summary>
        private const float RefreshInterval = 0.35f;
        private const float FullRescanInterval = 30f;
        private const float RemoteRequestInterval = 10f;
        private const float ForcedRequestInterval = 1f;

        public static bool IsAvailable(Player player, PowerDefinition power)
        {
            if (player == null || power == null || string.IsNullOrEmpty(power.Id))
                return false;
            Refresh();
            // Refreshes first, then requires both the defeated boss and a mounted trophy.
            return HasDefeatedBoss(power) && AvailablePowerIds.Contains(power.Id);
        }

        /// <summary>Advances a small number of prefab ZDO-index scans and periodic remote validation requests.</summary>
        public static void Refresh(bool force = false)
        {
            float now = UnityEngine.Time.unscaledTime;
            // Runs before the throttle check so a world change resets the state even between
            // refreshes.
            if (!EnsureWorldState()) return;
            if (!force && now < _nextRefreshAt) return;
            _nextRefreshAt = now + RefreshInterval;

            // Clearing before rebuilding means a removed trophy drops out on the next unthrottled
            // pass.
            AvailablePowerIds.Clear();
            // Stale ids are dropped before loaded stands are re-added, and the remote request
            // comes last so it covers ids found in this pass.
            ValidateKnownZdos();
            DiscoverLoadedStones();
            AdvancePrefabScan(now);
            RequestKnownStones(now, force);
        }

        public static string LockedReason(PowerDefinition power)
        {
            if (power == null) return "Power availability is unknown.";
            if (ZoneSystem.instance == null) return "Enter a world before checking this power.";
            if (!HasDefeatedBoss(power)) return "Defeat " + power.Name + " to unlock this power.";
            // An empty string means available; this call can itself trigger a throttled Refresh.
            return IsAvailable(Player.m_localPlayer, power) ? string.Empty : "Visit spawn to check its mounted trophy.";
        }

        private static bool EnsureWorldState()
        {
            ZDOMan zdoMan = ZDOMan.instance;
            ZNetScene znetScene = ZNetScene.instance;
            ZoneSystem zoneSystem = ZoneSystem.instance;
            ZNet net = ZNet.instance;
            // ZNet is not required; when it is null RequestKnownStones does nothing.
            if (zdoMan == null || znetScene == null || zoneSystem == null)
            {
                ResetState();
                return false;
            }

            long sessionId = ZDOMan.GetSessionID();
            // Any swapped instance or new session makes the cached ZDOIDs and prefab table
            // meaningless, so everything is rebuilt.
            if (!_initialized || !ReferenceEquals(_zdoMan, zdoMan) || !ReferenceEquals(_znetScene, znetScene) || !ReferenceEquals(_zoneSystem, zoneSystem) || !ReferenceEquals(_znet, net) || _sessionId != sessionId)
            {
                ResetState();
                _zdoMan = zdoMan;
                _znetScene = znetScene;
                _zoneSystem = zoneSystem;
                _znet = net;
                _sessionId = sessionId;
                _initialized = true;
                DiscoverSacrificialPrefabs(znetScene);
            }
            return true;
        }

        private static void DiscoverSacrificialPrefabs(ZNetScene scene)
        {
            foreach (UnityEngine.GameObject prefab in scene.m_prefabs)
            {
                if (prefab == null) continue;
                // Passing true includes stands on inactive children.
                ItemStand[] stands = prefab.GetComponentsInChildren<ItemStand>(true);
                foreach (ItemStand stand in stands)
                {
                    // Only stands that cannot be emptied and carry a guardian power qualify.
                    if (stand == null || stand.m_canBeRemoved || stand.m_guardianPower == null)
                        continue;

                    PowerDefinition power = PowerCatalog.Find(stand.m_guardianPower.name);
                    if (power == null) continue;

                    int hash = prefab.name.GetStableHashCode();
                    StonePrefab stonePrefab;
                    if (!StonePrefabsByHash.TryGetValue(hash, out stonePrefab))
                    {
                        stonePrefab = new StonePrefab(prefab.name);
                        StonePrefabsByHash.Add(hash, stonePrefab);
                        StonePrefabs.Add(stonePrefab);
                    }
                    // One prefab can hold several qualifying stands and so grant several powers.
                    stonePrefab.PowerIds.Add(power.Id);
                }
            }
        }

        private static void ValidateKnownZdos()
        {
            foreach (StonePrefab stonePrefab in StonePrefabs)
            {
                StaleIds.Clear();
                foreach (ZDOID id in stonePrefab.KnownZdos)
                {
                    ZDO zdo = _zdoMan.GetZDO(id);
                    // An id is stale when its ZDO is gone or now belongs to a different prefab.
                    if (zdo == null || zdo.GetPrefab() != stonePrefab.PrefabHash)
                    {
                        StaleIds.Add(id);
                        continue;
                    }
                    // The mounted item is read from the ZDO's s_item integer.
                    AddAvailablePowers(stonePrefab, zdo.GetInt(ZDOVars.s_item, 0));
                }

                foreach (ZDOID staleId in StaleIds)
                    stonePrefab.KnownZdos.Remove(staleId);
            }
        }

        private static void AddAvailablePowers(StonePrefab stonePrefab, int mountedItemHash)
        {
            foreach (string powerId in stonePrefab.PowerIds)
            {
                PowerDefinition power = PowerCatalog.Find(powerId);
                // Only powers of this prefab are checked, so a trophy on another power's stone
                // does not count.
                if (power != null && mountedItemHash == power.Trophy.GetStableHashCode())
                    AvailablePowerIds.Add(power.Id);
            }
        }

        /// <summary>Adds locally instantiated stands so a stone placed while in the world does not wait for an outgoing ZDO.</summary>
        private static void DiscoverLoadedStones()
        {
            // Scene-wide search without sorting, done on every unthrottled refresh.
            ItemStand[] loadedStands = UnityEngine.Object.FindObjectsByType<ItemStand>(UnityEngine.FindObjectsSortMode.None);
            foreach (ItemStand stand in loadedStands)
            {
                if (stand == null || stand.m_canBeRemoved || stand.m_guardianPower == null)
                    continue;

                PowerDefinition stonePower = PowerCatalog.Find(stand.m_guardianPower.name);
                if (stonePower == null) continue;

                // The override view, when set, takes precedence over the stand's own ZNetView.
                ZNetView view = GetNetView(stand);
                ZDO zdo = view == null ? null : view.GetZDO();
                if (zdo == null)
                    continue;

                int prefabHash = zdo.GetPrefab();
                StonePrefab stonePrefab;
                // Skips stands whose prefab was not found during discovery or does not list this
                // power.
                if (!StonePrefabsByHash.TryGetValue(prefabHash, out stonePrefab) || !stonePrefab.PowerIds.Contains(stonePower.Id))
                    continue;

                // Once recorded, the ZDO is also checked by ValidateKnownZdos and included in
                // client requests.
                stonePrefab.KnownZdos.Add(zdo.m_uid);
                if (stand.HaveAttachment() && stand.GetAttachedItem() == stonePower.Trophy.GetStableHashCode())
                    AvailablePowerIds.Add(stonePower.Id);
            }
        }

        private static ZNetView GetNetView(ItemStand stand)
        {
            ZNetView overrideView = stand.m_netViewOverride;
            return overrideView != null ? overrideView : stand.GetComponent<ZNetView>();
        }

        private static void AdvancePrefabScan(float now)
        {
            // Also prevents the modulo below from dividing by zero.
            if (StonePrefabs.Count == 0) return;
            // Visits each prefab at most once, skips those still waiting for their rescan time,
            // and stops after the first one it scans; with three prefabs, cursor 1, prefab 1
            // waiting and prefab 2 scanning, prefab 2 is scanned and the cursor wraps to 0.
            for (int checkedPrefabs = 0; checkedPrefabs < StonePrefabs.Count; checkedPrefabs++)
            {
                StonePrefab prefab = StonePrefabs[_scanCursor];
                _scanCursor = (_scanCursor + 1) % StonePrefabs.Count;

                if (!prefab.Scanning)
                {
                    if (now < prefab.RescanAt) continue;
                    prefab.Scanning = true;
                    prefab.SectorIndex = 0;
                }

                ScanResults.Clear();
                // Returns true once every sector for this prefab has been covered.
                bool complete = _zdoMan.GetAllZDOsWithPrefabIterative(prefab.Name, ScanResults, ref prefab.SectorIndex);
                foreach (ZDO zdo in ScanResults)
                {
                    if (zdo == null || zdo.GetPrefab() != prefab.PrefabHash) continue;
                    prefab.KnownZdos.Add(zdo.m_uid);
                    AddAvailablePowers(prefab, zdo.GetInt(ZDOVars.s_item, 0));
                }

                // A finished prefab idles for FullRescanInterval before starting again from sector
                // 0.
                if (complete)
                {
                    prefab.Scanning = false;
                    prefab.RescanAt = now + FullRescanInterval;
                }
                break;
            }
        }

        private static void RequestKnownStones(float now, bool force)
        {
            // The server already holds every ZDO, so only clients send requests.
            if (_znet == null || _znet.IsServer())
                return;

            // A forced refresh may bypass the 10 s interval, but only once per second.
            bool useForcedInterval = force && now >= _nextForcedRequestAt;
            if (!useForcedInterval && now < _nextRemoteRequestAt)
                return;

            foreach (StonePrefab prefab in StonePrefabs)
                foreach (ZDOID id in prefab.KnownZdos)
                    _zdoMan.RequestZDO(id);

            _nextRemoteRequestAt = now + RemoteRequestInterval;
            if (useForcedInterval) _nextForcedRequestAt = now + ForcedRequestInterval;
        }

        private static bool HasDefeatedBoss(PowerDefinition power)
        {
            // Needs the power's defeat key set as a global key in the current world.
            return power != null && !string.IsNullOrEmpty(power.DefeatedKey) && ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(power.DefeatedKey);
        }

        /// <summary>
        /// Also clears _initialized, so the next EnsureWorldState rediscovers the stone prefabs.
        /// </summary>
        private static void ResetState()
        {
            StonePrefabs.Clear();
            StonePrefabsByHash.Clear();
            AvailablePowerIds.Clear();
            ScanResults.Clear();
            StaleIds.Clear();
            _zdoMan = null;
            _znetScene = null;
            _zoneSystem = null;
            _znet = null;
            _sessionId = 0L;
            _nextRefreshAt = 0f;
            _nextRemoteRequestAt = 0f;
            _nextForcedRequestAt = 0f;
            _scanCursor = 0;
            _initialized = false;
        }
    }
}
