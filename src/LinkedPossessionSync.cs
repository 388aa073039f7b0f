/*
 * Keeps the separate bodies of a possessed machine (seed plus jointed, mounted, spawned or held
 * extras) moving as one over a Bolt network. On a pure client, Update rebuilds the cluster once a
 * second, or at once after a death. It first walks the family (hierarchy, spawned objects,
 * movement holders, mounts, cavalry group), then walks joints kept inside that family. Extras
 * taken by the client lose network transform sync and are woken. Turret parts get aim-only looks
 * and key movers get full poses, sent as UnitAttackEvents tagged with LinkedTransformForceWeapon
 * and limited to one per 0.05 s per part. The host tracks each possessing client's seed through
 * BeginHost, rebuilds every second, and applies received transforms in ApplyRemoteTransform. Every
 * walk and joint scan shares the static Bfs, Seen and JointBuf buffers, so these calls must not
 * overlap.
 */
using System;
using System.Collections.Generic;
using InControl;
using Landfall.TABS;
using Landfall.TABS_Input;
using Photon.Bolt;
using TFBGames;
using UnityEngine;

namespace Caldalin
{
    // Make connected bodies (cannon carriage + limber, go-kart wheel trains, catapult frames, houses) move
    // as one machine while a player possesses it.
    internal static class LinkedPossessionSync
    {
        // ForceWeapon value that marks a UnitAttackEvent as a linked-part transform rather than an attack.
        internal const int LinkedTransformForceWeapon = 128;
        /// <summary>
        /// Second name for the same marker value; both equal 128.
        /// </summary>
        internal const int ForceTransform = LinkedTransformForceWeapon;
        /// <summary>
        /// Minimum seconds between two transform events for one extra, which caps each part at 20
        /// sends per second.
        /// </summary>
        private const float SendInterval = 0.05f;
        /// <summary>
        /// Seconds between full cluster rebuilds, used by the client in RefreshClientCluster and by
        /// the host in Update.
        /// </summary>
        private const float ClusterRefreshInterval = 1f;

        /// <summary>
        /// Instance id of the unit the local client possesses; 0 means no client possession is
        /// tracked, and several queries test for that before comparing ids.
        /// </summary>
        private static int _clientSeedId;
        /// <summary>
        /// Time.time after which the client rebuilds again; EndClient resets it to 0 so the next
        /// refresh rebuilds at once.
        /// </summary>
        private static float _nextClientFamilyRefresh;
        /// <summary>
        /// Host counterpart of the client timer, checked in Update before RefreshHostClusters.
        /// </summary>
        private static float _nextHostClusterRefresh;
        /// <summary>
        /// Set when a member dies or is pruned, so the next RefreshClientCluster rebuilds fully
        /// whatever the timer says.
        /// </summary>
        private static bool _clientClusterDirty;

        /// <summary>
        /// Output of CollectLinkedUnits, shared by the client and host rebuilds and read right
        /// after it is filled.
        /// </summary>
        private static readonly List<Unit> CollectBuf = new List<Unit>(16);
        /// <summary>
        /// Filled by CavalryPossessionPatches.CollectCavalryCluster for each unit the walks visit.
        /// </summary>
        private static readonly List<Unit> ClusterScratch = new List<Unit>(16);
        /// <summary>
        /// Breadth-first queue; the walks read it by index while appending to it, so entries are
        /// never removed mid-walk.
        /// </summary>
        private static readonly List<Unit> Bfs = new List<Unit>(16);
        /// <summary>
        /// Visited ids for the walks; after CollectLinkedUnits returns, BeginHost and
        /// RefreshClientCluster clear it and reuse it as the set of collected ids.
        /// </summary>
        private static readonly HashSet<int> Seen = new HashSet<int>();
        /// <summary>
        /// Receives the child units of a family member in CollectFamily.
        /// </summary>
        private static readonly List<Unit> ChildBuf = new List<Unit>(8);
        /// <summary>
        /// Time.time of the last send per extra id; entries are dropped when the extra leaves the
        /// client cluster.
        /// </summary>
        private static readonly Dictionary<int, float> LastSend = new Dictionary<int, float>();
        // Last orientation actually sent, per aim part -- the turret is only re-sent once it has moved
        // (most frames a held aim barely changes).
        private static readonly Dictionary<int, Vector3> LastSentLook = new Dictionary<int, Vector3>();
        /// <summary>
        /// Smoothed turret rotation per aim-part id on the host, the running state of the
        /// exponential blend in ApplyTurretLook.
        /// </summary>
        private static readonly Dictionary<int, Quaternion> TurretLookSmooth = new Dictionary<int, Quaternion>();
        /// <summary>
        /// Shared by every joint scan; each scan clears it before reading one rig's joints.
        /// </summary>
        private static readonly List<Joint> JointBuf = new List<Joint>(8);
        /// <summary>
        /// Ids found by the family walk from the client seed; the linked walk only enters units in
        /// this set.
        /// </summary>
        private static readonly HashSet<int> ClientFamily = new HashSet<int>();
        /// <summary>
        /// Ids of ClientUnits, seed included; rebuilt from that list at the end of each rebuild so
        /// the two stay in step.
        /// </summary>
        private static readonly HashSet<int> ClientCluster = new HashSet<int>();

        // Cached per-host-seed family for extras membership.
        private static readonly Dictionary<int, HashSet<int>> HostFamily = new Dictionary<int, HashSet<int>>();
        /// <summary>
        /// Units the client currently holds for its possession, seed included.
        /// </summary>
        private static readonly List<Unit> ClientUnits = new List<Unit>(16);
        /// <summary>
        /// Per host seed id, the ids of its tracked units including the seed itself, so a Count
        /// above 1 means the seed has at least one extra.
        /// </summary>
        private static readonly Dictionary<int, HashSet<int>> HostClusters = new Dictionary<int, HashSet<int>>();
        /// <summary>
        /// Per host seed id, the tracked units including the seed; FindHostSeedForExtra and
        /// RefreshHostClusters find the seed in this list by matching its id to the key.
        /// </summary>
        private static readonly Dictionary<int, List<Unit>> HostUnits = new Dictionary<int, List<Unit>>();

        // Remotely controllable components per unit, by instance id, so repeated control passes don't
        // walk the unit's hierarchy every time.
        private static readonly Dictionary<int, IRemotelyControllable[]> VehicleCtrlCache =
            new Dictionary<int, IRemotelyControllable[]>();
        /// <summary>
        /// Snapshot of HostUnits keys, because RefreshHostClusters removes entries and calls
        /// BeginHost while looping, which would change the dictionary during enumeration.
        /// </summary>
        private static readonly List<int> HostKeyBuf = new List<int>(8);

        /// <summary>
        /// True for a unit the client drags along without possessing it: a locally controlled
        /// mount, an AI co-rider of that mount, or a cluster member other than the seed.
        /// </summary>
        internal static bool IsClientDraggedExtra(Unit unit)
        {
            if (unit == null) return false;
            // The possessed unit is tested first so it never counts as an extra, even if it is
            // also a mount.
            if (PossessionSync.IsUnitPossessedByLocalPlayer(unit)) return false;

            if (CavalryPossessionPatches.IsLocallyControlledMount(unit)) return true;
            if (CavalryPossessionPatches.IsAiCoRiderOfLocalMount(unit)) return true;
            if (ClientCluster.Count == 0) return false;

            int id = unit.InstanceId;
            // The seed sits in ClientCluster too, so it has to be excluded by id here.
            if (!ClientCluster.Contains(id) || id == _clientSeedId) return false;

            return true;
        }

        /// <summary>The unit the client possesses, or any member of its cluster.</summary>
        internal static bool IsClientOwnedCombatUnit(Unit unit)
        {
            if (unit == null) return false;
            if (PossessionSync.IsUnitPossessedByLocalPlayer(unit)) return true;
            // Unlike IsClientDraggedExtra this includes the seed, which ClientCluster holds; the
            // Count check skips the lookup when nothing is tracked.
            return ClientCluster.Count > 0 && ClientCluster.Contains(unit.InstanceId);
        }

        /// <summary>
        /// A cavalry unit tied to a possession -- the mount, or one of the crew. Their bodies are
        /// handled by <c>CavalryPossessionPatches</c> rather than the generic joint mirror.
        /// </summary>
        internal static bool IsCavalryCombatExtra(Unit unit)
        {
            if (unit == null) return false;

            // The mount a player is steering.
            if (CavalryPossessionPatches.IsPlayerSteeredMount(unit)) return true;

            if (CavalryPossessionPatches.IsLocallyControlledMount(unit)) return true;
            if (CavalryPossessionPatches.IsAiCoRiderOfLocalMount(unit)) return true;

            // A rider on a player-steered mount.
            var otherMount = unit.GetComponent<Mount>();
            // A rider counts when its Mount component is mounted and the mounted unit is a
            // player-steered mount.
            if (otherMount == null || !otherMount.IsMounted || otherMount.OtherData == null) return false;

            return CavalryPossessionPatches.IsPlayerSteeredMount(otherMount.OtherData.unit);
        }

        /// <summary>
        /// True for a dragged or host-linked part of a possessed machine. Excludes cavalry combat extras,
        /// which are mount + crew, not an interlocking wheel train.
        /// </summary>
        internal static bool IsVehicleSubsystem(Unit unit)
        {
            if (unit == null) return false;
            if (IsCavalryCombatExtra(unit)) return false;
            // Cavalry is checked first, so mounts and crew never count as vehicle subsystems even
            // when they sit in a cluster.
            return IsClientDraggedExtra(unit) || IsHostLinkedExtra(unit);
        }

        /// <summary>True for units whose look should be left to the vehicle sync.</summary>
        internal static bool ShouldPreserveVehicleLook(Unit unit)
        {
            if (unit == null) return false;
            // Dragged or host-linked extras, tanks and rider holders keep the look the vehicle
            // sync gives them.
            if (IsVehicleSubsystem(unit)) return true;
            if (TankPossessionSync.IsTankUnit(unit)) return true;
            if (unit.GetComponent<RiderHolder>() != null) return true;

            // A host seed counts only when its set holds more than itself.
            if (HostClusters.TryGetValue(unit.InstanceId, out var set) && set != null && set.Count > 1)
                return true;
            // The client seed counts only once its cluster has another member.
            if (_clientSeedId != 0 && unit.InstanceId == _clientSeedId && ClientCluster.Count > 1)
                return true;
            return ClientCluster.Count > 1 && ClientCluster.Contains(unit.InstanceId);
        }

        /// <summary>True when both units share the same character forward object.</summary>
        private static bool SharesForwardObject(Unit extra, Unit seed)
        {
            // A missing forward object on either side counts as not shared; when it is shared, the
            // extra already follows the seed's look, so the turret paths skip it.
            if (extra?.data?.characterForwardObject == null || seed?.data?.characterForwardObject == null)
                return false;
            return extra.data.characterForwardObject == seed.data.characterForwardObject;
        }

        private static bool HasRangedWeapon(Unit unit)
        {
            if (unit == null) return false;
            var wh = unit.WeaponHandler;
            // Falls back to a WeaponHandler anywhere below the unit when none is on it directly.
            if (wh == null) wh = unit.GetComponentInChildren<WeaponHandler>();
            if (wh == null) return false;
            return wh.rightWeapon is RangeWeapon || wh.leftWeapon is RangeWeapon;
        }

        /// <summary>
        /// True when the unit's name, its object's name, or a name up to six levels up its hierarchy
        /// looks like a turret or artillery part.
        /// </summary>
        private static bool NameLooksLikeAimPart(Unit unit)
        {
            if (unit == null) return false;
            // Checks unit.name, then the game object's name, then up to six transforms from the
            // unit's own upwards; a part nested three levels under an object whose name contains
            // "cannon" matches through that ancestor.
            if (NameLooksLikeAim(unit.name)) return true;
            try
            {
                var go = unit.gameObject;
                if (go != null && NameLooksLikeAim(go.name)) return true;
                Transform t = unit.transform;
                for (int i = 0; t != null && i < 6; i++, t = t.parent)
                    if (NameLooksLikeAim(t.name)) return true;
            }
            catch { /* destroyed */ }
            return false;
        }

        private static bool NameLooksLikeAim(string n)
        {
            if (string.IsNullOrEmpty(n)) return false;
            // Lowercased substring test, so a name such as "MortarCrew" matches through "mortar".
            n = n.ToLowerInvariant();
            return n.Contains("turret") || n.Contains("battery") || n.Contains("barrel") || n.Contains("cannon")
                   || n.Contains("ballista") || n.Contains("mortar") || n.Contains("artillery")
                   || n.Contains("howitzer") || n.Contains("catapult") || n.Contains("gunner")
                   || n.Contains("cannonarm");
        }

        /// <summary>True when the extra is what the seed rides: its mount, or a rider holder carrying it.</summary>
        private static bool IsKeyMoverPart(Unit extra, Unit seed)
        {
            if (extra == null || seed == null) return false;

            // A unit is never its own mover.
            if (extra.InstanceId == seed.InstanceId) return false;

            // Cavalry extras and locally controlled mounts are rejected here even when they carry
            // the seed.
            if (IsCavalryCombatExtra(extra) || CavalryPossessionPatches.IsLocallyControlledMount(extra))
                return false;

            // First case: the unit the seed is mounted on.
            var mount = seed.GetComponent<Mount>();
            if (mount != null && mount.IsMounted && mount.OtherData != null
                && mount.OtherData.unit == extra)
                return true;

            // Second case: the extra holds riders and one of them is the seed, compared by
            // instance id.
            var theirHolder = extra.GetComponent<RiderHolder>();
            if (theirHolder?.riders == null) return false;
            for (int i = 0; i < theirHolder.riders.Count; i++)
            {
                if (theirHolder.riders[i] == null) continue;
                var passenger = theirHolder.riders[i].GetComponent<Unit>();
                if (passenger != null && passenger.InstanceId == seed.InstanceId) return true;
            }

            return false;
        }

        /// <summary>True only for an extra that is the possessed cannon's own aim part (turret, barrel, yaw node).</summary>
        private static bool IsTurretAimPart(Unit extra, Unit seed)
        {
            if (extra == null || seed == null) return false;
            if (extra.InstanceId == seed.InstanceId) return false;
            if (IsCavalryCombatExtra(extra)) return false;

            // Exclusions run before the weapon and name tests, so the seed's mount or a part
            // sharing its forward object is never an aim part, even with a ranged weapon or a
            // matching name.
            if (IsKeyMoverPart(extra, seed)) return false;
            if (SharesForwardObject(extra, seed)) return false;
            return HasRangedWeapon(extra) || NameLooksLikeAimPart(extra);
        }

        private static bool ShouldDriveLinkedTransform(Unit extra, Unit seed)
        {
            // Chooses which test decides: cavalry-related extras go through IsKeyMoverPart, every
            // other extra through IsTurretAimPart; an extra that passes neither gets no
            // interpolation and no transform events.
            if (IsCavalryCombatExtra(extra)
                || CavalryPossessionPatches.IsLocallyControlledMount(extra)
                || CavalryPossessionPatches.IsPlayerSteeredMount(extra))
                return IsKeyMoverPart(extra, seed);
            return IsTurretAimPart(extra, seed);
        }

        /// <summary>
        /// True for host-side parts physically attached to the seed (hierarchy or joint) --
        /// not neighbours that merely share the cluster BFS.
        /// </summary>
        private static bool IsAttachedVehiclePart(Unit extra, Unit seed)
        {
            // Mounts and cavalry crew are never attached parts, so TakeHostUnit leaves their
            // network sync alone.
            if (extra == null || seed == null || extra.InstanceId == seed.InstanceId) return false;
            if (IsCavalryCombatExtra(extra) || CavalryPossessionPatches.IsLocallyControlledMount(extra)
                || CavalryPossessionPatches.IsPlayerSteeredMount(extra))
                return false;

            try
            {
                // Parent or child in either direction counts as attached.
                if (extra.transform.IsChildOf(seed.transform) || seed.transform.IsChildOf(extra.transform))
                    return true;
                // A shared root counts too, as long as the extra is not itself the root.
                if (extra.transform.root != extra.transform && extra.transform.root == seed.transform.root)
                    return true;
            }
            catch { /* destroyed */ }

            // Only joints on the extra's rigs are checked; a joint that sits only on the seed's
            // rigs is not found here.
            return HasJointTo(extra, seed);
        }

        private static bool HasJointTo(Unit a, Unit b)
        {
            // Scans every rig of a for Joint components whose connected body belongs to b; returns
            // false when a has no rig list.
            if (a?.data?.allRigs?.AllRigs == null || b == null) return false;
            foreach (var rig in a.data.allRigs.AllRigs)
            {
                if (rig == null) continue;
                JointBuf.Clear();
                rig.GetComponents(JointBuf);
                for (int i = 0; i < JointBuf.Count; i++)
                {
                    var joint = JointBuf[i];
                    if (joint == null || joint.connectedBody == null) continue;
                    if (RigBelongsTo(joint.connectedBody, b)) return true;
                }
            }

            return false;
        }

        /// <summary>True for any synced unit that is part of a vehicle assembly (not cavalry crew).</summary>
        internal static bool IsVehicleClusterMember(Unit unit)
        {
            // Cavalry crew are left out before any cluster test.
            if (unit == null || IsCavalryCombatExtra(unit)) return false;
            if (IsVehicleSubsystem(unit)) return true;

            // Client side: the seed counts once its cluster has other members.
            if (_clientSeedId != 0 && unit.InstanceId == _clientSeedId && ClientCluster.Count > 1)
                return true;

            if (HostClusters.TryGetValue(unit.InstanceId, out var set) && set != null && set.Count > 1)
                return true;
            return ClientCluster.Count > 1 && ClientCluster.Contains(unit.InstanceId);
        }

        /// <summary>True for the one unit in the vehicle cluster that is possessed (the cannon), or a tank.</summary>
        internal static bool IsVehicleClusterSeed(Unit unit)
        {
            if (unit == null || IsCavalryCombatExtra(unit)) return false;
            // A tank counts as a seed whatever its cluster size.
            if (TankPossessionSync.IsTankUnit(unit)) return true;

            if (_clientSeedId != 0 && unit.InstanceId == _clientSeedId && ClientCluster.Count > 1)
                return true;

            // A host seed counts once its set holds more than itself.
            return HostClusters.TryGetValue(unit.InstanceId, out var set) && set != null && set.Count > 1;
        }

        /// <summary>The transform used as the barrel: the unit's weapon, or its main rig as a fallback.</summary>
        private static Transform GetAimTransform(Unit unit)
        {
            if (unit == null) return null;

            var wh = unit.WeaponHandler;
            if (wh == null) wh = unit.GetComponentInChildren<WeaponHandler>();
            if (wh != null)
            {
                // The right weapon is preferred; the main rig is used only when neither hand has a
                // weapon, and null comes back when there is no rig either.
                if (wh.rightWeapon != null) return wh.rightWeapon.transform;
                if (wh.leftWeapon != null) return wh.leftWeapon.transform;
            }

            return unit.data != null && unit.data.mainRig != null ? unit.data.mainRig.transform : null;
        }

        /// <summary>The host seed whose tracked set holds the extra.</summary>
        private static Unit FindHostSeedForExtra(Unit extra)
        {
            // Linear scan over all host seeds; the first one, in dictionary order, whose tracked
            // list holds the extra wins.
            if (extra == null || HostUnits.Count == 0) return null;
            int extraId = extra.InstanceId;
            foreach (var pair in HostUnits)
            {
                var set = pair.Value;
                if (set == null) continue;
                bool inSet = false;
                for (int j = 0; j < set.Count; j++)
                    if (set[j] != null && set[j].InstanceId == extraId) { inSet = true; break; }
                if (!inSet) continue;

                // The seed is taken from the same list by matching the key; null comes back if the
                // extra is not tracked or the seed has left its list.
                for (int j = 0; j < set.Count; j++)
                    if (set[j] != null && set[j].InstanceId == pair.Key) return set[j];
            }

            return null;
        }

        /// <summary>True for a non-player host unit that is attached to an active possessed vehicle cluster.</summary>
        internal static bool IsHostLinkedExtra(Unit unit)
        {
            if (unit == null || HostClusters.Count == 0) return false;
            int id = unit.InstanceId;
            foreach (var pair in HostClusters)
            {
                // Each set holds its own seed, so the seed's own entry is skipped; the unit counts
                // only as an extra of some other seed.
                if (pair.Key == id) continue;
                var set = pair.Value;
                if (set == null) continue;
                if (set.Contains(id)) return true;
            }
            return false;
        }

        /// <summary>Called when a possess order becomes local, but before the old possessed unit is released.</summary>
        internal static void BeginClient(Unit seed)
        {
            // Runs only on a pure client, so a host that is also a client never takes this path.
            if (!BoltNetwork.IsRunning || !BoltNetwork.IsClient || BoltNetwork.IsServer || seed == null) return;
            // Switching to another seed first releases the previous cluster, so its extras get
            // their network sync back before the new walk.
            if (_clientSeedId != 0 && _clientSeedId != seed.InstanceId)
                EndClient();

            // After EndClient, or on first use, ClientFamily is empty and the refresh rebuilds at
            // once; for the same seed it may only prune when the timer has not run out.
            _clientSeedId = seed.InstanceId;
            RefreshClientCluster(seed);
        }

        internal static void EndClient()
        {
            // Releases with breakLinks false, so joints between members stay; the seed is flagged
            // and skipped by ReleaseClientUnit.
            for (int i = 0; i < ClientUnits.Count; i++)
                ReleaseClientUnit(ClientUnits[i], ClientUnits[i] != null && ClientUnits[i].InstanceId == _clientSeedId, false);

            ClientUnits.Clear();
            ClientCluster.Clear();
            ClientFamily.Clear();
            // Per-part send, look and control state is cleared so a new possession starts without
            // stale throttles or cached components.
            LastSend.Clear();
            LastSentLook.Clear();
            TurretLookSmooth.Clear();
            VehicleCtrlCache.Clear();
            _clientSeedId = 0;
            // A zero timer makes the next refresh rebuild straight away.
            _nextClientFamilyRefresh = 0f;
            _clientClusterDirty = false;
        }

        /// <summary>Host side only: track the client's living possessed unit and the vehicle extras it pulls.</summary>
        internal static void BeginHost(Unit seed)
        {
            if (!BoltNetwork.IsRunning || !BoltNetwork.IsServer || seed == null) return;

            // Connection ids 0 and uint.MaxValue are treated as no possessor, and such seeds are
            // not tracked.
            uint controller = PossessionSync.GetPossessorConnectionId(seed);
            if (controller == 0u || controller == uint.MaxValue) return;

            int seedId = seed.InstanceId;
            HashSet<int> family;
            // Each seed keeps its own family set, reused across rebuilds and cleared by
            // CollectFamily.
            if (!HostFamily.TryGetValue(seedId, out family) || family == null)
            {
                family = new HashSet<int>();
                HostFamily[seedId] = family;
            }

            // The family walk must run first, because the linked walk only enters units inside
            // that family. If the seed is not living, both walks come back empty and every tracked
            // unit is released below.
            CollectFamily(seed, family);
            CollectLinkedUnits(seed, CollectBuf, family);

            HashSet<int> clusterSet;
            if (!HostClusters.TryGetValue(seedId, out clusterSet))
            {
                clusterSet = new HashSet<int>();
                HostClusters[seedId] = clusterSet;
            }

            List<Unit> tracked;
            if (!HostUnits.TryGetValue(seedId, out tracked))
            {
                tracked = new List<Unit>(16);
                HostUnits[seedId] = tracked;
            }

            // Seen was just used by the walk; here it is refilled as the set of ids collected this
            // time.
            var seen = Seen;
            seen.Clear();
            for (int i = 0; i < CollectBuf.Count; i++)
            {
                var unit = CollectBuf[i];
                if (unit == null) continue;
                seen.Add(unit.InstanceId);
                clusterSet.Add(unit.InstanceId);
                // Every collected extra is taken again on each rebuild, so control settings are
                // reapplied once a second; the seed is skipped inside TakeHostUnit.
                TakeHostUnit(unit, unit.InstanceId == seedId, seed);
            }

            // Walks backwards so RemoveAt keeps the remaining indices valid; units that were not
            // collected this time are released with their links broken.
            for (int i = tracked.Count - 1; i >= 0; i--)
            {
                var unit = tracked[i];
                if (unit == null || !seen.Contains(unit.InstanceId))
                {
                    ReleaseHostUnit(unit, false, true);
                    if (unit != null) clusterSet.Remove(unit.InstanceId);
                    tracked.RemoveAt(i);
                }
            }

            // The list is rebuilt in walk order, so a living seed is always its first entry.
            tracked.Clear();
            for (int i = 0; i < CollectBuf.Count; i++)
            {
                if (CollectBuf[i] != null) tracked.Add(CollectBuf[i]);
            }

            // The id set is rebuilt from the list so it holds exactly the collected ids.
            clusterSet.Clear();
            for (int i = 0; i < tracked.Count; i++)
                clusterSet.Add(tracked[i].InstanceId);
        }

        /// <summary>Host side: put every extra of the seed back (or of every seed, when none is given).</summary>
        internal static void EndHost(Unit seed)
        {
            // A null seed means release every host seed and drop all host-side state.
            if (seed == null)
            {
                foreach (var pair in HostUnits)
                {
                    var tracked = pair.Value;
                    for (int i = 0; i < tracked.Count; i++)
                        ReleaseHostUnit(tracked[i], tracked[i] != null && tracked[i].InstanceId == pair.Key, false);
                }

                HostClusters.Clear();
                HostUnits.Clear();
                HostFamily.Clear();
                TurretLookSmooth.Clear();
                VehicleCtrlCache.Clear();
                return;
            }

            int seedId = seed.InstanceId;
            if (HostUnits.TryGetValue(seedId, out var list))
            {
                for (int i = 0; i < list.Count; i++)
                    ReleaseHostUnit(list[i], list[i] != null && list[i].InstanceId == seedId, false);
            }

            // Only this seed's entries are removed; shared look smoothing and control caches stay
            // for other seeds.
            HostClusters.Remove(seedId);
            HostUnits.Remove(seedId);
            HostFamily.Remove(seedId);
        }

        internal static void Update()
        {
            // The tank tick runs every frame, even with no network session.
            TankPossessionSync.Tick();

            if (!BoltNetwork.IsRunning) return;

            if (BoltNetwork.IsClient && !BoltNetwork.IsServer)
            {
                var tracked = PossessionSync.GetCachedLocalPossessedUnit();
                // With no living possessed unit, client tracking ends and every extra is handed
                // back.
                if (tracked == null || tracked.data == null || tracked.data.Dead)
                {
                    if (_clientSeedId != 0)
                        EndClient();
                    return;
                }

                // Adopts the cached possessed unit as the seed when BeginClient was not called for
                // it.
                if (_clientSeedId == 0)
                    _clientSeedId = tracked.InstanceId;

                // A member that died forces a full cluster rebuild and cuts its links to the seed.
                bool clusterDirty = ClusterHasDeath(ClientUnits);
                if (clusterDirty) _clientClusterDirty = true;

                RefreshClientCluster(tracked);
                CavalryPossessionPatches.PruneDeadLocalMountMembers(tracked);
                // Joints from the seed to dead neighbours are cut after the refresh has dropped
                // the corpses.
                if (clusterDirty) DetachDeadNeighbors(tracked);

                // Keeps the seed awake and under local input every frame.
                EnsureSeedMovable(tracked);
                DriveClientSubsystemSkills(tracked);

                // Sends after the cluster and control state are up to date for this frame.
                SendClusterTransforms();
                return;
            }

            // The host rebuilds once per ClusterRefreshInterval and only while at least one seed
            // is tracked.
            if (BoltNetwork.IsServer && HostUnits.Count > 0
                && Time.time >= _nextHostClusterRefresh)
            {
                _nextHostClusterRefresh = Time.time + ClusterRefreshInterval;
                RefreshHostClusters();
            }
        }

        /// <summary>Cut a dead member out of its cluster and stop syncing and controlling it.</summary>
        internal static void ReleaseDeadClusterMember(Unit unit)
        {
            if (unit?.data == null) return;

            // First cuts links from every tracked unit to this one, then its own joints to dead
            // units, then wakes its rigs so it falls free of the machine.
            DetachFromCluster(unit);
            DetachDeadNeighbors(unit);
            UnfreezeRigs(unit);

            try { unit.SetEnableSyncTransforms(false); }
            catch { /* unit deinitialized */ }
            // Transform sync is turned off both on the unit and on its network unit; its api is
            // then set neither remote-controlled nor active.
            SetNetworkSync(unit, false);

            try { unit.api?.SetIsRemotelyControlled(false); }
            catch { /* disposed */ }
            try { unit.api?.SetActive(false, false); }
            catch { /* disposed */ }
        }

        /// <summary>
        /// Strip the links between a living unit and another one, drop its dead neighbours and wake its rigs.
        /// </summary>
        internal static void FreePossessedUnitFrom(Unit living, Unit other)
        {
            if (living == null) return;
            // Links to the other unit are stripped first, so DetachDeadNeighbors and the wake-up
            // act on the freed body.
            if (other != null) StripBetween(living, other);
            DetachDeadNeighbors(living);
            UnfreezeRigs(living);
        }

        /// <summary>
        /// Apply a linked-part transform received from a client. Tank look updates are applied on any side;
        /// the rest only on the host.
        /// </summary>
        internal static void ApplyRemoteTransform(Unit unit, Vector3 pos, Vector3 euler)
        {
            if (!BoltNetwork.IsRunning || unit == null) return;
            // Updates for a unit this machine possesses are ignored.
            if (PossessionSync.IsUnitPossessedByLocalPlayer(unit)) return;

            // For a tank, a position within 0.1 of the origin marks a look-only update; the
            // aim-only events built by SendTransformEvent carry a zero position.
            if (TankPossessionSync.IsTankUnit(unit) && pos.sqrMagnitude < 0.01f)
            {
                TankPossessionSync.SetObserverLook(unit, euler);
                return;
            }

            // Everything past the tank case applies only on the host.
            if (!BoltNetwork.IsServer) return;

            if (CavalryPossessionPatches.IsMountedOverrideRider(unit)
                || CavalryPossessionPatches.IsPlayerSteeredMount(unit))
            {
                // Cavalry riders and player-steered mounts take only the position, through the
                // cavalry code.
                CavalryPossessionPatches.ApplyRemoteBodyPose(unit, pos);
                return;
            }

            // Only units tracked as extras of some host seed are moved.
            if (!IsHostLinkedExtra(unit)) return;

            // The seed may be null, and IsTurretAimPart then returns false. For aim parts the
            // euler argument is passed on as a look direction, matching the aim-only events
            // SendTransformEvent builds.
            var seed = FindHostSeedForExtra(unit);
            if (IsTurretAimPart(unit, seed))
            {
                ApplyTurretLook(unit, euler);
                return;
            }

            // A position within 0.1 of the origin is ignored, because aim-only events carry a zero
            // position.
            if (IsKeyMoverPart(unit, seed) && pos.sqrMagnitude >= 0.01f)
            {
                if (IsCavalryCombatExtra(unit) || CavalryPossessionPatches.IsPlayerSteeredMount(unit))
                    ApplyKeyMoverPose(unit, pos, euler);
            }
        }

        /// <summary>
        /// Rebuild the client's cluster on a throttle (or when marked dirty); in between, only prune corpses.
        /// </summary>
        private static void RefreshClientCluster(Unit seed)
        {
            // Rebuilds when no family is known yet, when the one-second timer has run out, or
            // after a death marked the cluster dirty.
            if (ClientFamily.Count == 0 || Time.time >= _nextClientFamilyRefresh || _clientClusterDirty)
            {
                CollectFamily(seed, ClientFamily);
                CollectLinkedUnits(seed, CollectBuf, ClientFamily);
                _nextClientFamilyRefresh = Time.time + ClusterRefreshInterval;
                _clientClusterDirty = false;

                var seen = Seen;
                seen.Clear();
                for (int i = 0; i < CollectBuf.Count; i++)
                {
                    var unit = CollectBuf[i];
                    if (unit == null) continue;

                    seen.Add(unit.InstanceId);
                    // HashSet.Add returns true only for a new id, so ClientUnits never gets a
                    // duplicate.
                    if (ClientCluster.Add(unit.InstanceId))
                        ClientUnits.Add(unit);
                    // Take runs for every collected unit on each rebuild, reapplying control; the
                    // seed is skipped inside.
                    TakeClientUnit(unit, unit.InstanceId == seed.InstanceId, seed);
                }

                // Release (and deregister) units that left the cluster (e.g. unlinked, destroyed).
                for (int i = ClientUnits.Count - 1; i >= 0; i--)
                {
                    var unit = ClientUnits[i];
                    int id = unit != null ? unit.InstanceId : 0;
                    // Dead units are released even when the walk still found them.
                    if (unit == null || !seen.Contains(id)
                        || (unit.data != null && unit.data.Dead))
                    {
                        // breakLinks true cuts joints and holder links between the departing unit
                        // and the rest of the cluster.
                        ReleaseClientUnit(unit, false, true);
                        if (id != 0) ClientCluster.Remove(id);
                        if (id != 0) LastSend.Remove(id);
                        if (id != 0) VehicleCtrlCache.Remove(id);
                        ClientUnits.RemoveAt(i);
                    }
                }
                // Rebuilt from the list so the set matches the surviving units exactly.
                ClientCluster.Clear();
                for (int i = 0; i < ClientUnits.Count; i++)
                    if (ClientUnits[i] != null) ClientCluster.Add(ClientUnits[i].InstanceId);
                return;
            }

            // Between rebuilds only corpses are removed, which is much cheaper than a walk.
            PruneDeadClientUnits();
        }

        /// <summary>Remove corpses from the cluster between (throttled) rebuilds, so their links are severed.</summary>
        private static void PruneDeadClientUnits()
        {
            for (int i = ClientUnits.Count - 1; i >= 0; i--)
            {
                var unit = ClientUnits[i];
                // Living units, and units whose data is missing, are kept; null or dead entries
                // are released.
                if (unit != null && (unit.data == null || !unit.data.Dead)) continue;

                int id = unit != null ? unit.InstanceId : 0;
                ReleaseClientUnit(unit, false, true);
                if (id != 0) ClientCluster.Remove(id);
                if (id != 0) LastSend.Remove(id);
                if (id != 0) VehicleCtrlCache.Remove(id);
                ClientUnits.RemoveAt(i);
                // Marks the cluster dirty so the next refresh does a full rebuild without the
                // remaining units.
                _clientClusterDirty = true;
            }
        }

        private static bool ClusterHasDeath(List<Unit> units)
        {
            if (units == null) return false;
            for (int i = 0; i < units.Count; i++)
                if (units[i] == null || (units[i].data != null && units[i].data.Dead)) return true;
            return false;
        }

        private static void RefreshHostClusters()
        {
            HostKeyBuf.Clear();
            // Keys are copied first because the loop below removes entries and BeginHost adds to
            // the dictionaries.
            foreach (var key in HostUnits.Keys) HostKeyBuf.Add(key);
            for (int k = 0; k < HostKeyBuf.Count; k++)
            {
                int seedId = HostKeyBuf[k];
                if (!HostUnits.TryGetValue(seedId, out var tracked) || tracked.Count == 0) continue;

                Unit seed = null;
                // The seed is found in its own tracked list by id.
                for (int i = 0; i < tracked.Count; i++)
                {
                    if (tracked[i] != null && tracked[i].InstanceId == seedId) { seed = tracked[i]; break; }
                }

                // A missing or dead seed ends its tracking: every extra is released without
                // breaking links and the three entries are removed.
                if (seed == null || seed.data == null || seed.data.Dead)
                {
                    for (int i = 0; i < tracked.Count; i++)
                        ReleaseHostUnit(tracked[i], tracked[i] != null && tracked[i].InstanceId == seedId, false);
                    HostClusters.Remove(seedId);
                    HostUnits.Remove(seedId);
                    HostFamily.Remove(seedId);
                    continue;
                }

                // Checked before BeginHost, which replaces the tracked list and would drop the
                // dead entries.
                bool clusterDirty = ClusterHasDeath(tracked);
                BeginHost(seed);
                // Joints from the seed to dead neighbours are cut only when a death was seen.
                if (clusterDirty) DetachDeadNeighbors(seed);
            }
        }

        private static void SendClusterTransforms()
        {
            // The seed comes from the possession cache, not from _clientSeedId.
            var seed = PossessionSync.GetCachedLocalPossessedUnit();
            if (seed == null) return;

            float now = Time.time;
            for (int i = 0; i < ClientUnits.Count; i++)
            {
                var extra = ClientUnits[i];
                // Extras without a main rig have nothing to send.
                if (extra == null || extra.data?.mainRig == null) continue;
                if (extra.InstanceId == _clientSeedId) continue;
                if (!ShouldDriveLinkedTransform(extra, seed)) continue;

                if (IsTurretAimPart(extra, seed))
                {
                    // Tank turrets are left to the tank sync.
                    if (TankPossessionSync.IsTankUnit(extra)) continue;
                    // When the seed is a tank, aim parts inside its own hierarchy are left to the
                    // tank sync.
                    if (TankPossessionSync.IsTankUnit(seed))
                    {
                        try
                        {
                            if (extra.transform.IsChildOf(seed.transform)) continue;
                        }
                        catch { /* destroyed */ }
                    }
                    // Nothing is sent when there is no camera direction this frame.
                    if (!TryGetPossessLook(out Vector3 look)) continue;
                    // Compared with the last look actually sent, so slow sweeps add up. A look
                    // that moved 1.5° since the last send is skipped, and it goes out once the
                    // total passes 2°.
                    if (LastSentLook.TryGetValue(extra.InstanceId, out var prev)
                        && Vector3.Angle(prev, look) < 2f) continue;
                    // Then the 0.05 s limit: at 60 frames per second a turning turret sends about
                    // every third frame.
                    if (LastSend.TryGetValue(extra.InstanceId, out var last) && now - last < SendInterval)
                        continue;

                    LastSend[extra.InstanceId] = now;
                    LastSentLook[extra.InstanceId] = look;
                    SendTransformEvent(extra, aimOnly: true, look);
                }
                else
                {
                    // Movers send their full pose every 0.05 s whether they moved or not.
                    if (LastSend.TryGetValue(extra.InstanceId, out var last) && now - last < SendInterval)
                        continue;

                    LastSend[extra.InstanceId] = now;
                    SendTransformEvent(extra, aimOnly: false, Vector3.zero);
                }
            }
        }

        /// <summary>The direction the camera is pointing, which is what the turret's aim actually is.</summary>
        private static bool TryGetPossessLook(out Vector3 dir)
        {
            dir = Vector3.zero;
            try
            {
                // The game's main camera is tried first, then Unity's Camera.main.
                var cam = MainCam.instance;
                if (cam != null)
                    dir = cam.transform.forward;
                else if (Camera.main != null)
                    dir = Camera.main.transform.forward;
            }
            catch
            {
                // No camera this frame.
            }

            // A vector shorter than 0.01 counts as no direction.
            return dir.sqrMagnitude > 0.0001f;
        }

        private static void SendTransformEvent(Unit unit, bool aimOnly, Vector3 look)
        {
            // Units without a network id cannot carry an event.
            if (unit.NetworkId == 0UL) return;

            var nu = MultiplayerHelper.GetNetworkUnit(unit.NetworkId);
            // Detached or frozen entities are skipped before an event is created.
            if (nu?.entity == null || !nu.entity.IsAttached || nu.entity.IsFrozen) return;

            try
            {
                var evt = UnitAttackEvent.Create(nu.entity);
                if (evt == null) return;
                // The marker tells the receiver this event carries a linked-part transform, not an
                // attack.
                evt.ForceWeapon = LinkedTransformForceWeapon;
                if (aimOnly)
                {
                    // Aim-only: no position, just the look direction.
                    evt.Position = Vector3.zero;
                    // Sent normalized; a near-zero look falls back to world forward.
                    evt.ForceDirection = look.sqrMagnitude > 0.0001f
                        ? look.normalized : Vector3.forward;
                }
                else
                {
                    var rig = unit.data.mainRig;
                    // A full pose puts the main rig's world position in Position and its Euler
                    // angles in ForceDirection.
                    evt.Position = rig.position;
                    evt.ForceDirection = rig.rotation.eulerAngles;
                }
                evt.Send();
            }
            catch { /* unit mid-destroy */ }
        }

        private static void TakeClientUnit(Unit unit, bool isSeed, Unit seed)
        {
            // Skips the seed, locally controlled mounts, units without data, and units whose main
            // rig sits near the origin.
            if (unit == null || unit.data == null || isSeed || CavalryPossessionPatches.IsLocallyControlledMount(unit)
                || !HasWorldPosition(unit)) return;

            // Network transform sync is turned off so local physics moves the extra with the
            // machine.
            try { unit.SetEnableSyncTransforms(false); }
            catch { /* unit deinitialized */ }
            SetNetworkSync(unit, false);
            UnfreezeRigs(unit);

            // Driven parts get rigidbody interpolation so their motion looks smooth between
            // physics steps.
            if (ShouldDriveLinkedTransform(unit, seed) && unit.data.mainRig != null)
                unit.data.mainRig.interpolation = RigidbodyInterpolation.Interpolate;

            // Cavalry extras keep their own combat AI and are not put under vehicle control.
            if (IsCavalryCombatExtra(unit))
            {
                EnableExtraCombatAi(unit);
                return;
            }

            ApplyVehicleSubsystemControl(unit, hostSeesClient: false);
        }

        /// <summary>Give a client extra back to the host's sync; dead members are cut out of the cluster.</summary>
        private static void ReleaseClientUnit(Unit unit, bool isSeed, bool breakLinks)
        {
            // Units without data and the seed are left untouched.
            if (unit?.data == null || isSeed) return;

            bool dead = unit.data.Dead;
            // Links are cut when the caller asks or when the unit is dead; the dead are then fully
            // released.
            if (breakLinks || dead)
                DetachFromCluster(unit);

            if (dead)
            {
                ReleaseDeadClusterMember(unit);
                return;
            }

            // A locally controlled mount keeps its current state.
            if (CavalryPossessionPatches.IsLocallyControlledMount(unit)) return;

            // Transform sync is restored on the unit and its network unit, and the cached
            // controllable components are dropped.
            try { unit.SetEnableSyncTransforms(true); }
            catch { /* unit deinitialized */ }
            SetNetworkSync(unit, true);
            VehicleCtrlCache.Remove(unit.InstanceId);

            // Control goes back to remote; the main rig is made kinematic again only when the
            // unit's data asks for a kinematic main rig.
            try { unit.api?.SetIsRemotelyControlled(true); }
            catch { /* unit deinitialized */ }
            if (unit.data.mainRig != null && unit.data.setMainRigKinematic)
                unit.data.mainRig.isKinematic = true;
        }

        /// <summary>Host side: hand a cluster extra to the possessing client.</summary>
        private static void TakeHostUnit(Unit unit, bool isSeed, Unit seed)
        {
            // Skips the seed, units without an api, and units whose main rig sits near the origin.
            if (unit == null || unit.api == null || isSeed || !HasWorldPosition(unit)) return;

            // The seed's own mount and any player-steered mount are left to the cavalry code.
            var seedMount = CavalryPossessionPatches.GetMountUnitFromRider(seed);
            if ((seedMount != null && seedMount.InstanceId == unit.InstanceId)
                || CavalryPossessionPatches.IsPlayerSteeredMount(unit))
                return;

            if (IsCavalryCombatExtra(unit))
            {
                EnableExtraCombatAi(unit);
            }
            else
            {
                ApplyVehicleSubsystemControl(unit, hostSeesClient: true);
                // For parts attached to the seed, the host also turns off transform sync for the
                // unit and its network unit.
                if (IsAttachedVehiclePart(unit, seed))
                {
                    try { unit.SetEnableSyncTransforms(false); }
                    catch { /* unit deinitialized */ }
                    SetNetworkSync(unit, false);
                }
            }

            // Rigs are woken for every taken extra, cavalry included.
            UnfreezeRigs(unit);
        }

        /// <summary>Move a key mover's main rig to the received pose, keeping only its heading.</summary>
        private static void ApplyKeyMoverPose(Unit unit, Vector3 pos, Vector3 euler)
        {
            if (unit?.data?.mainRig == null) return;

            var rig = unit.data.mainRig;
            // A kinematic rig would ignore MovePosition physics, so it is made dynamic first.
            if (rig.isKinematic) rig.isKinematic = false;

            // Snap when more than 200 m away, otherwise move smoothly.
            if ((pos - rig.position).sqrMagnitude > 40000f)
                rig.position = pos;
            else
                rig.MovePosition(pos);

            // Only the yaw is applied; pitch and roll are left to physics.
            rig.MoveRotation(Quaternion.Euler(0f, euler.y, 0f));
        }

        /// <summary>Turn a turret part towards the received look direction, smoothed over time.</summary>
        private static void ApplyTurretLook(Unit unit, Vector3 look)
        {
            // A look shorter than 0.01 is ignored.
            if (unit?.data == null || look.sqrMagnitude < 0.0001f) return;

            look.Normalize();
            var seed = FindHostSeedForExtra(unit);
            // Parts sharing the seed's forward object already turn with the seed.
            if (SharesForwardObject(unit, seed)) return;

            var target = Quaternion.LookRotation(look);
            // With no stored state the first update snaps straight to the target.
            if (!TurretLookSmooth.TryGetValue(unit.InstanceId, out var smooth))
                smooth = target;

            // Frame-rate-independent blend with a 0.08 s time constant and the frame time clamped
            // to 0.1 s. At 60 fps, 1 - e^(-0.0167/0.08) ≈ 0.19 of the remaining angle is closed
            // each frame; at the 0.1 s clamp about 0.71 is closed.
            float blend = 1f - Mathf.Exp(-Mathf.Clamp(Time.deltaTime, 0f, 0.1f) / 0.08f);
            smooth = Quaternion.Slerp(smooth, target, blend);
            TurretLookSmooth[unit.InstanceId] = smooth;

            // The smoothed direction becomes the unit's look intent.
            unit.data.lookDirectionIntent = smooth * Vector3.forward;

            var gi = unit.GetComponentInChildren<GeneralInput>();
            if (gi != null && gi.Direction != null)
            {
                // The input's direction transform is rotated only when it is not the seed's
                // forward object.
                if (seed?.data?.characterForwardObject == null || gi.Direction != seed.data.characterForwardObject)
                    gi.Direction.rotation = smooth;
            }
        }

        private static bool TryGetPossessAttack3(out bool press, out bool held)
        {
            press = false;
            held = false;

            // Returns false when there is no player action set, so callers skip the skill step.
            var action = PlayerActions.Instance?.m_possessAttack3;
            if (action == null) return false;

            press = action.WasPressed;
            held = action.IsPressed;
            return true;
        }

        /// <summary>
        /// On a fresh Attack3 press, fire the player-controllable conditional events of the cluster's extras
        /// that sit outside the seed's own hierarchy.
        /// </summary>
        private static void DriveClientSubsystemSkills(Unit seed)
        {
            // A count of one or less means only the seed is held, so there is nothing to trigger.
            if (seed == null || ClientUnits.Count <= 1) return;
            // Fires only on the frame the button is first pressed; holding it does nothing more.
            if (!TryGetPossessAttack3(out bool attack3Press, out _) || !attack3Press) return;

            var seedRoot = seed.transform.root;
            for (int i = 0; i < ClientUnits.Count; i++)
            {
                var extra = ClientUnits[i];
                if (extra == null || extra.InstanceId == _clientSeedId || IsCavalryCombatExtra(extra)) continue;

                // Extras under the seed's own root are skipped.
                if (extra.transform.root == seedRoot) continue;

                var conditionals = extra.GetComponentsInChildren<ConditionalEvent>();
                if (conditionals == null) continue;
                foreach (var ce in conditionals)
                {
                    if (ce == null || !ce.controllableByPlayer) continue;

                    try
                    {
                        // Each player-controllable conditional event checks its conditions once;
                        // exceptions from one event do not stop the rest.
                        ce.CheckConditionsUpdate(false);
                    }
                    catch { /* ignore */ }
                }
            }
        }

        /// <summary>
        /// Put a cluster extra under the possession's control: its remotely controllable parts, its api,
        /// its input, its target and its weapons' random cooldown.
        /// </summary>
        /// <param name="hostSeesClient">
        ///   True on the host (the extra belongs to a client's possession); false on the possessing client.
        /// </param>
        private static void ApplyVehicleSubsystemControl(Unit unit, bool hostSeesClient)
        {
            if (unit == null) return;
            try
            {
                int cacheKey = unit.InstanceId;
                // Controllable components are looked up once per unit id; release paths remove the
                // entry so a later take looks again.
                if (!VehicleCtrlCache.TryGetValue(cacheKey, out var ctrls) || ctrls == null)
                {
                    // Inactive children too.
                    ctrls = unit.GetComponentsInChildren<IRemotelyControllable>(true);
                    VehicleCtrlCache[cacheKey] = ctrls ?? Array.Empty<IRemotelyControllable>();
                }

                if (ctrls != null)
                {
                    for (int i = 0; i < ctrls.Length; i++)
                        if (ctrls[i] != null) ctrls[i].SetIsRemotelyControlled(hostSeesClient);
                }
            }
            catch { /* unit mid-initialize */ }

            try
            {
                if (unit.api != null)
                {
                    // On the host the extra is marked remotely controlled. On the client it is set
                    // not remotely controlled and its api is deactivated.
                    if (hostSeesClient)
                        unit.api.SetIsRemotelyControlled(true);
                    else
                    {
                        unit.api.SetIsRemotelyControlled(false);
                        unit.api.SetActive(false, false);
                    }
                }
            }
            catch { /* unit mid-initialize */ }

            var gi = unit.GetComponentInChildren<GeneralInput>();
            if (gi != null)
            {
                // Input loses control and its direction is zeroed in both cases; only the remote
                // flag differs by side.
                gi.hasControl = false;
                gi.SetIsRemotelyControlled(hostSeesClient);
                gi.inputDirection = Vector3.zero;
            }

            if (unit.data != null)
            {
                // Target references are cleared so the extra stops tracking a target.
                unit.data.targetMainRig = null;
                unit.data.targetData = null;
            }

            var wh = unit.WeaponHandler;
            if (wh == null) wh = unit.GetComponentInChildren<WeaponHandler>();
            if (wh != null)
            {
                // Random cooldown is off on the host and on for the client.
                if (wh.leftWeapon != null) wh.leftWeapon.randomCooldown = !hostSeesClient;
                if (wh.rightWeapon != null) wh.rightWeapon.randomCooldown = !hostSeesClient;
            }
        }

        private static void EnableExtraCombatAi(Unit unit)
        {
            if (unit == null) return;
            try
            {
                // Only an unpossessed extra gets its AI switched back on.
                if (unit.api != null && !unit.api.IsPossessed)
                {
                    unit.api.SetIsRemotelyControlled(false);
                    unit.api.SetActive(true, false);
                }
            }
            catch { /* unit mid-initialize */ }

            var gi = unit.GetComponentInChildren<GeneralInput>();
            if (gi != null)
            {
                gi.hasControl = false;
                gi.SetIsRemotelyControlled(false);
            }

            // Cavalry code restores the unit's own combat look.
            CavalryPossessionPatches.RestoreIndependentCombatLook(unit);
        }

        private static void ReleaseHostUnit(Unit unit, bool isSeed, bool breakLinks)
        {
            if (unit == null || isSeed) return;

            // A dead unit always has its links cut and does not get sync or AI back.
            bool destroyed = unit.data != null && unit.data.Dead;
            if (breakLinks || destroyed)
                DetachFromCluster(unit);

            // The cached control components are dropped for every release.
            VehicleCtrlCache.Remove(unit.InstanceId);

            if (!destroyed)
            {
                try { unit.SetEnableSyncTransforms(true); }
                catch { /* unit deinitialized */ }
                SetNetworkSync(unit, true);
            }

            if (unit.api == null) return;

            try
            {
                if (!destroyed)
                {
                    unit.api.SetIsRemotelyControlled(false);
                    unit.api.SetActive(true, false);
                }
            }
            catch { /* unit deinitialized */ }
            // The main rig is made dynamic even for dead units.
            if (unit.data?.mainRig != null)
                unit.data.mainRig.isKinematic = false;

            // A mounted extra gets its cavalry state restored unless its seed is still possessed
            // by someone. The lookup works because callers release before removing the unit from
            // HostUnits.
            var unitMount = unit.GetComponent<Mount>();
            if (unitMount != null && unitMount.IsMounted)
            {
                var linkedSeed = FindHostSeedForExtra(unit);
                if (linkedSeed == null || !PossessionSync.IsUnitPossessedByAnyone(linkedSeed))
                    CavalryPossessionPatches.RestoreAfterPossession(unit);
            }
        }

        private static bool HasWorldPosition(Unit unit)
        {
            if (unit?.data?.mainRig == null) return false;
            // A main rig within 0.1 units of the origin counts as having no world position, and
            // both Take methods skip such units.
            return unit.data.mainRig.position.sqrMagnitude >= 0.01f;
        }

        // Keep the possessed seed awake and under local input.
        private static void EnsureSeedMovable(Unit seed)
        {
            if (seed == null || seed.data == null || seed.data.Dead) return;

            UnfreezeRigs(seed);

            var gi = seed.GetComponentInChildren<GeneralInput>();
            // Local control is forced only while the seed's api reports it as possessed.
            if (gi != null && seed.api != null && seed.api.IsPossessed)
            {
                gi.hasControl = true;
                gi.SetIsRemotelyControlled(false);
            }
        }

        private static void UnfreezeRigs(Unit unit)
        {
            if (unit?.data == null) return;

            // The main rig is handled on its own, then every rig in the unit's rig list, all made
            // dynamic and woken.
            if (unit.data.mainRig != null)
            {
                unit.data.mainRig.isKinematic = false;
                unit.data.mainRig.WakeUp();
            }

            if (unit.data.allRigs?.AllRigs == null) return;
            foreach (var rig in unit.data.allRigs.AllRigs)
            {
                if (rig == null) continue;
                rig.isKinematic = false;
                rig.WakeUp();
            }
        }

        private static Unit UnitOfRig(Rigidbody rig)
        {
            if (rig == null) return null;
            // The DataHandler on the rig or its parents gives the owner; failing that, the nearest
            // Unit above the rig.
            var dh = rig.GetComponent<DataHandler>();
            if (dh == null) dh = rig.GetComponentInParent<DataHandler>();
            if (dh != null && dh.unit != null) return dh.unit;
            return rig.GetComponentInParent<Unit>();
        }

        private static bool RigBelongsTo(Rigidbody rig, Unit unit)
        {
            if (rig == null || unit == null) return false;
            // Direct membership in the unit's rig list is checked before the slower owner lookup.
            if (unit.data?.allRigs?.AllRigs != null)
            {
                foreach (var r in unit.data.allRigs.AllRigs)
                {
                    if (r == rig) return true;
                }
            }
            return UnitOfRig(rig) == unit;
        }

        // Destroy joints that lead nowhere or to a dead neighbour, then drop dead movement holders.
        private static void DetachDeadNeighbors(Unit unit)
        {
            if (unit?.data?.allRigs == null || unit.data.allRigs.AllRigs == null) return;

            foreach (var rig in unit.data.allRigs.AllRigs)
            {
                if (rig == null) continue;
                JointBuf.Clear();
                rig.GetComponents(JointBuf);
                for (int j = 0; j < JointBuf.Count; j++)
                {
                    var joint = JointBuf[j];
                    if (joint == null) continue;

                    // Joints with no connected body are destroyed; Unity removes them at the end
                    // of the frame.
                    if (joint.connectedBody == null)
                    {
                        GameObject.Destroy(joint);
                    }
                    else
                    {
                        Unit neighbour = UnitOfRig(joint.connectedBody);
                        // A joint is cut when it leads to another unit that has no data or is
                        // dead.
                        if (neighbour != null && neighbour != unit
                            && (neighbour.data == null || neighbour.data.Dead))
                        {
                            GameObject.Destroy(joint);
                        }
                    }
                }
            }

            // Dead movement holders are dropped after the joints.
            StripDeadHolders(unit);
        }

        private static void DetachFromCluster(Unit unit)
        {
            if (unit == null) return;

            // Every client and host tracked unit drops its joints and holder references to this
            // unit, and the unit drops its references to them.
            for (int i = 0; i < ClientUnits.Count; i++)
                StripBetween(ClientUnits[i], unit);

            foreach (var pair in HostUnits)
            {
                var set = pair.Value;
                if (set == null) continue;
                for (int i = 0; i < set.Count; i++)
                    StripBetween(set[i], unit);
            }

            StripDeadHolders(unit);
        }

        private static void StripDeadHolders(Unit unit)
        {
            var mh = unit != null ? unit.GetComponentInChildren<MovementHandler>() : null;
            if (mh?.otherHolders == null || mh.otherHolders.Count == 0) return;

            for (int i = mh.otherHolders.Count - 1; i >= 0; i--)
            {
                var holder = mh.otherHolders[i];
                // Holders that are null, lack data, are dead or have no unit are removed, walking
                // backwards so indices stay valid.
                if (holder == null || holder.data == null || holder.data.Dead || holder.data.unit == null)
                    mh.otherHolders.RemoveAt(i);
            }
        }

        private static bool IsLiving(Unit unit)
        {
            if (unit == null || unit.data == null || unit.data.Dead) return false;
            // An instance id of 0 is rejected as well as units that are dead, inactive or
            // destroyed.
            if (unit.InstanceId == 0) return false;
            try
            {
                if (!unit.gameObject.activeInHierarchy) return false;
            }
            catch { return false; }
            return true;
        }

        private static void SetNetworkSync(Unit unit, bool sync)
        {
            // Units without a network id have no network unit to toggle.
            if (unit == null || unit.NetworkId == 0UL) return;
            try
            {
                var nu = MultiplayerHelper.GetNetworkUnit(unit.NetworkId);
                if (nu != null) nu.SyncTransforms(sync);
            }
            catch
            {
                // Unit already deinitialized -- ignore.
            }
        }

        // ---------- family BFS (parent/child/spawned) ----------

        private static void CollectFamily(Unit seed, HashSet<int> family)
        {
            // The family set and both walk buffers start empty; a seed that is not living leaves
            // the family empty.
            family.Clear();
            Bfs.Clear();
            Seen.Clear();
            if (!IsLiving(seed)) return;

            Bfs.Add(seed);
            Seen.Add(seed.InstanceId);

            // Bfs grows while this loop reads it, giving breadth-first order.
            for (int i = 0; i < Bfs.Count; i++)
            {
                var u = Bfs[i];
                if (!IsLiving(u)) continue;
                family.Add(u.InstanceId);

                var parent = u.transform.parent;
                // The nearest Unit above the parent transform is enqueued, which can be the parent
                // object's own unit.
                if (parent != null)
                    TryEnqueue(parent.GetComponentInParent<Unit>(), null);

                ChildBuf.Clear();
                // Only active children; the list also holds u itself, which Seen already filters
                // out.
                u.GetComponentsInChildren(false, ChildBuf);
                for (int j = 0; j < ChildBuf.Count; j++)
                    TryEnqueue(ChildBuf[j], null);

                // A null family means nothing limits the family walk.
                EnqueueSpawned(u, null);
                EnqueueHolders(u, null);
                EnqueueMount(u);
                EnqueueCavalryCluster(u);
            }
        }

        // ---------- linked BFS that stays inside the family ----------

        private static void CollectLinkedUnits(Unit seed, List<Unit> dest, HashSet<int> family)
        {
            dest.Clear();
            Bfs.Clear();
            Seen.Clear();
            if (!IsLiving(seed)) return;

            Bfs.Add(seed);
            Seen.Add(seed.InstanceId);

            for (int i = 0; i < Bfs.Count; i++)
            {
                var u = Bfs[i];
                if (!IsLiving(u)) continue;
                // The seed is added first, so CollectBuf starts with it whenever the seed is
                // living.
                dest.Add(u);

                // Joint neighbours, spawned units and holders must be in the family; mounts,
                // riders and the cavalry group are enqueued regardless of family.
                EnqueueJointNeighbors(u, family, sameTeamOnly: false);
                EnqueueMount(u);
                EnqueueCavalryCluster(u);
                EnqueueSpawned(u, family);
                EnqueueHolders(u, family);
            }
        }

        private static void EnqueueJointNeighbors(Unit unit, HashSet<int> family, bool sameTeamOnly)
        {
            if (unit?.data?.allRigs == null || unit.data.allRigs.AllRigs == null) return;
            foreach (var rig in unit.data.allRigs.AllRigs)
            {
                if (rig == null) continue;
                JointBuf.Clear();
                rig.GetComponents(JointBuf);
                for (int j = 0; j < JointBuf.Count; j++)
                {
                    var joint = JointBuf[j];
                    if (joint == null || joint.connectedBody == null) continue;

                    Unit next = UnitOfRig(joint.connectedBody);
                    // Connected bodies whose owner is not a living unit are skipped.
                    if (!IsLiving(next)) continue;
                    if (sameTeamOnly && next.Team != unit.Team) continue;

                    TryEnqueue(next, family);
                }
            }
        }

        private static void EnqueueMount(Unit u)
        {
            var mount = u.GetComponent<Mount>();
            // A rider pulls in the unit it is mounted on.
            if (mount != null && mount.IsMounted && mount.OtherData != null)
                TryEnqueue(mount.OtherData.unit, null);

            // A rider holder pulls in each rider's unit.
            var holder = u.GetComponent<RiderHolder>();
            if (holder?.riders == null) return;
            for (int i = 0; i < holder.riders.Count; i++)
            {
                var r = holder.riders[i];
                if (r == null) continue;
                TryEnqueue(r.GetComponent<Unit>(), null);
            }
        }

        private static void EnqueueCavalryCluster(Unit u)
        {
            // The whole cavalry group travels with the cluster walk.
            CavalryPossessionPatches.CollectCavalryCluster(u, ClusterScratch);
            // Each unit of the cavalry group is offered to the walk; TryEnqueue drops repeats.
            for (int i = 0; i < ClusterScratch.Count; i++)
                TryEnqueue(ClusterScratch[i], null);
        }

        private static void EnqueueSpawned(Unit from, HashSet<int> family)
        {
            if (from.spawnedObjects == null) return;
            for (int i = 0; i < from.spawnedObjects.Length; i++)
            {
                var go = from.spawnedObjects[i];
                // Spawned objects that are destroyed or inactive are skipped; the first Unit under
                // each active one is offered.
                if (go == null || !go.activeInHierarchy) continue;
                TryEnqueue(go.GetComponentInChildren<Unit>(), family);
            }
        }

        private static void EnqueueHolders(Unit from, HashSet<int> family)
        {
            var mh = from.GetComponentInChildren<MovementHandler>();
            if (mh?.otherHolders == null) return;
            for (int i = 0; i < mh.otherHolders.Count; i++)
            {
                var holder = mh.otherHolders[i];
                // Dead holders are skipped; living ones are offered under the family limit.
                if (holder == null || holder.data == null || holder.data.Dead) continue;
                TryEnqueue(holder.data.unit, family);
            }
        }

        /// <summary>Drop holder references and joints between the unit and every tracked cluster member.</summary>
        private static void DisconnectHolders(Unit unit)
        {
            if (unit == null || unit.data == null) return;

            // Passing the unit as both ends drops any holder entry pointing to itself, along with
            // null and dead entries.
            StripHolderRef(unit, unit);

            for (int i = 0; i < ClientUnits.Count; i++)
                StripBetween(ClientUnits[i], unit);

            foreach (var pair in HostUnits)
            {
                var set = pair.Value;
                if (set == null) continue;
                for (int i = 0; i < set.Count; i++)
                    StripBetween(set[i], unit);
            }
        }

        private static void StripBetween(Unit a, Unit b)
        {
            if (a == null || b == null || a == b) return;

            // Holder references and joints are removed in both directions, so neither body still
            // drags the other.
            StripHolderRef(a, b);
            StripHolderRef(b, a);
            BreakJointsTo(a, b);
            BreakJointsTo(b, a);
        }

        private static void BreakJointsTo(Unit from, Unit to)
        {
            if (from?.data?.allRigs == null || from.data.allRigs.AllRigs == null || to == null) return;

            foreach (var rig in from.data.allRigs.AllRigs)
            {
                if (rig == null) continue;
                JointBuf.Clear();
                rig.GetComponents(JointBuf);
                for (int j = 0; j < JointBuf.Count; j++)
                {
                    var joint = JointBuf[j];
                    if (joint == null) continue;

                    // Joints with no connected body are removed along the way, whatever they point
                    // to.
                    if (joint.connectedBody == null)
                    {
                        GameObject.Destroy(joint);
                        continue;
                    }

                    if (RigBelongsTo(joint.connectedBody, to))
                        GameObject.Destroy(joint);
                }
            }
        }

        private static void StripHolderRef(Unit from, Unit to)
        {
            if (from == null || to == null) return;

            var mh = from.GetComponentInChildren<MovementHandler>();
            if (mh?.otherHolders == null || mh.otherHolders.Count == 0) return;

            for (int i = mh.otherHolders.Count - 1; i >= 0; i--)
            {
                var holder = mh.otherHolders[i];
                // Entries pointing to the target are removed, and so are null, data-less or dead
                // entries.
                if (holder == null || holder.data == null || holder.data.unit == to || holder.data.Dead)
                    mh.otherHolders.RemoveAt(i);
            }
        }

        private static void TryEnqueue(Unit unit, HashSet<int> family = null)
        {
            // A null or empty family means no limit. Seen.Add is tested last, so only accepted
            // units are marked visited.
            if (IsLiving(unit)
                && (family == null || family.Count <= 0 || family.Contains(unit.InstanceId))
                && Seen.Add(unit.InstanceId))
            {
                Bfs.Add(unit);
            }
        }
    }
}
