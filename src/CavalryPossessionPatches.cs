using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Bolt;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.GameState;
using TFBGames;
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// All members are static, so this state outlives any single battle. Entries keyed by
    /// InstanceId are removed only by the restore, release and dismount paths below, never by a
    /// timer.
    /// </summary>
    internal static class CavalryPossessionPatches
    {
        // 坐骑朝向/输入事件
        internal const int MountLookForceWeapon = 123;
        // 坐骑下马事件
        internal const int MountDismountForceWeapon = 131;
        /// <summary>
        /// Same values as the two event codes above under command-style names; changing either
        /// constant also changes its alias.
        /// </summary>
        internal const int ForceMountCommand = MountLookForceWeapon;
        internal const int ForceDismountCommand = MountDismountForceWeapon;

        /// <summary>
        /// Harmony instance created in ApplyPatches; every hook in this class is registered under
        /// its id.
        /// </summary>
        private static Harmony _harmony;
        /// <summary>
        /// True only while ApplyRemoteDismount runs mount.Fall(). While it is set, FallPrefix lets
        /// Fall proceed, FallPostfix does not send the dismount back to the host,
        /// TryFallFromSoftLink does not send either, and a nested ApplyRemoteDismount returns at
        /// once.
        /// </summary>
        private static bool _applyingHostDismount;
        /// <summary>
        /// Every Mount whose EnterMount has run. Destroyed entries are pruned by
        /// CleanupTrackedMounts before any scan, and the set is the only way GetMountForUnit and
        /// MountHasOtherRider find the rider Mount that points at a given mount unit.
        /// </summary>
        private static readonly HashSet<Mount> TrackedMounts = new HashSet<Mount>();
        /// <summary>
        /// Mount units this client took authority over in TakeControlOfMountUnit. Their ids are
        /// removed by ReleaseControlOfMountUnit and RestoreMountAiAfterUnlink; while present,
        /// GeneralInputUpdatePrefix leaves their input alone and IsPlayerSteeredMount reports true.
        /// </summary>
        private static readonly HashSet<int> LocalControlledMountIds = new HashSet<int>();
        /// <summary>
        /// Rider id mapped to the Mount.OtherData unit it held when TakeLocalMountControl ran;
        /// GetMountUnitFromRider reads this before the live Mount component.
        /// </summary>
        private static readonly Dictionary<int, Unit> LocalRiderMounts = new Dictionary<int, Unit>();
        /// <summary>
        /// Ids of riders and mount units already processed by HandlePossessedDismount, which makes
        /// that method run once per dismount. Members are refused remote control, steering and
        /// charge-mount status until EnterMount, EnterUnit or RestoreAfterPossession removes them.
        /// </summary>
        private static readonly HashSet<int> DismountHandledRiders = new HashSet<int>();
        /// <summary>
        /// Riders whose possession ended in RestoreAfterPossession. They no longer count as player
        /// driven until EnterUnitPostfix or NetworkUnitOnEnterPossessionPostfix takes them out
        /// again.
        /// </summary>
        private static readonly HashSet<int> ReleasedRiders = new HashSet<int>();
        /// <summary>
        /// Riders a client marked through PrepareClientObserver as remote cavalry it only watches;
        /// RestoreClientObserver and RestoreAfterPossession remove them.
        /// </summary>
        private static readonly HashSet<int> ClientObserverRiders = new HashSet<int>();
        /// <summary>
        /// Last flattened, normalized look received per rider id and per cluster member id.
        /// Near-zero looks are never stored, so an entry always holds a usable direction.
        /// </summary>
        private static readonly Dictionary<int, Vector3> RemoteMountLook = new Dictionary<int, Vector3>();
        /// <summary>
        /// Last local move vector received per rider and cluster member id. Unlike looks, a zero
        /// vector is stored, so a stop command replaces the previous input.
        /// </summary>
        private static readonly Dictionary<int, Vector3> RemoteMountInput = new Dictionary<int, Vector3>();
        /// <summary>
        /// Time.time of the last control event sent per rider, compared against
        /// MountLookSendInterval.
        /// </summary>
        private static readonly Dictionary<int, float> LastMountLookSend = new Dictionary<int, float>();
        // 由多人 PNU 驱动的骑兵（骑手或坐骑），服务端关闭 AI 跟随缩放表现
        private static readonly HashSet<int> HostClientSteeredRiders = new HashSet<int>();
        // 任何被玩家操控的坐骑单位
        private static readonly HashSet<int> SteeredMountIds = new HashSet<int>();
        // 含软 breakForce 连接的坐骑在真正断开后应落为 fell
        private static readonly HashSet<int> SoftLinkArmedIds = new HashSet<int>();
        // 每位骑手在本机控制的全部友军坐骑
        private static readonly Dictionary<int, List<Unit>> LocalRiderCluster = new Dictionary<int, List<Unit>>();
        // 复用缓冲区，避免 MountUpdate 每帧分配
        private static readonly List<Unit> ClusterBuf = new List<Unit>(16);
        /// <summary>
        /// Separate from ClusterBuf for ResolveMainRiderForPossession and UnfreezeCavalryCluster;
        /// its contents stay valid only until the next call to either.
        /// </summary>
        private static readonly List<Unit> PossessTargetBuf = new List<Unit>(16);
        /// <summary>
        /// Scratch list of possessable cluster members, refilled on each
        /// ResolveMainRiderForPossession call.
        /// </summary>
        private static readonly List<Unit> PossessableBuf = new List<Unit>(8);
        /// <summary>
        /// Cluster captured by SnapshotUnlinkTargets on the host while the mount is still attached.
        /// Once Fall clears IsMounted, CollectCavalryCluster can no longer follow that link, so
        /// SendHostDismountToClients reads this list and then clears it.
        /// </summary>
        private static readonly List<Unit> UnlinkSnapshot = new List<Unit>(16);
        /// <summary>
        /// Time.time of the last dismount event per instance id, checked only on a client against
        /// DismountSendInterval.
        /// </summary>
        private static readonly Dictionary<int, float> LastDismountSend = new Dictionary<int, float>();
        /// <summary>
        /// Ids already added during one CollectCavalryCluster call; it is cleared at the start of
        /// each call, so nested collection would corrupt the outer one.
        /// </summary>
        private static readonly HashSet<int> ClusterSeen = new HashSet<int>();
        /// <summary>
        /// 0.05 seconds limits each rider to one control event per 50 ms, about 20 per second,
        /// however often MountUpdatePostfix runs.
        /// </summary>
        private const float MountLookSendInterval = 0.05f;
        /// <summary>
        /// 0.15 seconds between dismount events for the same instance id, so the soft-link path and
        /// FallPostfix, which both send, produce one event per dismount.
        /// </summary>
        private const float DismountSendInterval = 0.15f;

        /// <summary>
        /// Each target is found by reflection and patched only if found, so a missing game method
        /// silently disables that one hook while the rest still apply.
        /// </summary>
        public static void ApplyPatches()
        {
            _harmony = new Harmony("Caldalin.CavalryPossession");
            // The three-parameter EnterMount overload is named explicitly; other overloads get no
            // postfix.
            MethodInfo mountEnter = AccessTools.Method(
                typeof(Mount), nameof(Mount.EnterMount),
                new[] { typeof(UnitBlueprint), typeof(Unit), typeof(int) });
            if (mountEnter != null)
            {
                _harmony.Patch(mountEnter,
                    postfix: new HarmonyMethod(typeof(CavalryPossessionPatches),
                        nameof(EnterMountPostfix)));
            }
            // Mount.Update gets both sides. The prefix deals with soft links and AI restoration
            // before the stock update, and the postfix writes facing and move vectors after it, so
            // these values are the latest ones when movement reads them.
            MethodInfo mountUpdate = AccessTools.Method(typeof(Mount), "Update");
            if (mountUpdate != null)
            {
                _harmony.Patch(mountUpdate,
                    prefix: new HarmonyMethod(typeof(CavalryPossessionPatches),
                        nameof(MountUpdatePrefix)),
                    postfix: new HarmonyMethod(typeof(CavalryPossessionPatches),
                        nameof(MountUpdatePostfix)));
            }
            // Runs before each batched physics movement step so that mount input written by the
            // frame update is applied again right before it is consumed.
            MethodInfo fixedMove = AccessTools.Method(typeof(MovementHandler), "BatchedFixedUpdate");
            if (fixedMove != null)
            {
                _harmony.Patch(fixedMove,
                    prefix: new HarmonyMethod(typeof(CavalryPossessionPatches),
                        nameof(MovementHandlerFixedPrefix)));
            }
            // The prefix can veto Fall on a client and snapshots the cluster on the host; the
            // postfix reacts only if the mount actually ended up unmounted.
            MethodInfo mountFall = AccessTools.Method(typeof(Mount), nameof(Mount.Fall));
            if (mountFall != null)
            {
                _harmony.Patch(mountFall,
                    prefix: new HarmonyMethod(typeof(CavalryPossessionPatches),
                        nameof(FallPrefix)),
                    postfix: new HarmonyMethod(typeof(CavalryPossessionPatches),
                        nameof(FallPostfix)));
            }
            // EnterUnit takes a Unit; the postfix clears old dismount and release marks and claims
            // the mount cluster when a pure client starts possessing.
            MethodInfo enterUnit = AccessTools.Method(
                typeof(CameraAbilityPossess), nameof(CameraAbilityPossess.EnterUnit),
                new[] { typeof(Unit) });
            if (enterUnit != null)
            {
                _harmony.Patch(enterUnit,
                    postfix: new HarmonyMethod(typeof(CavalryPossessionPatches),
                        nameof(EnterUnitPostfix)));
            }
            // The prefix records the possessed unit before the stock ExitUnit runs, and the
            // postfix then releases and restores that recorded unit.
            MethodInfo exitUnit = AccessTools.Method(typeof(CameraAbilityPossess), "ExitUnit");
            if (exitUnit != null)
            {
                _harmony.Patch(exitUnit,
                    prefix: new HarmonyMethod(typeof(CavalryPossessionPatches),
                        nameof(ExitUnitPrefix)),
                    postfix: new HarmonyMethod(typeof(CavalryPossessionPatches),
                        nameof(ExitUnitPostfix)));
            }
            // Fires whenever a networked unit enters possession, including on the host for a
            // remote player, and clears the released mark so the unit can be driven again.
            MethodInfo unitApiMovement = AccessTools.Method(typeof(NetworkUnit), "OnEnterPossession");
            if (unitApiMovement != null)
            {
                _harmony.Patch(unitApiMovement,
                    postfix: new HarmonyMethod(typeof(CavalryPossessionPatches),
                        nameof(NetworkUnitOnEnterPossessionPostfix)));
            }
            // This prefix and the SetMovementSpeed one return false to stop AI writes on units
            // whose look and speed this class supplies.
            MethodInfo setLook = AccessTools.Method(typeof(UnitAPI), nameof(UnitAPI.SetLookDirection),
                new[] { typeof(Vector3), typeof(bool) });
            if (setLook != null)
            {
                _harmony.Patch(setLook,
                    prefix: new HarmonyMethod(typeof(CavalryPossessionPatches),
                        nameof(SetLookDirectionPrefix)));
            }
            MethodInfo setMove = AccessTools.Method(typeof(UnitAPI), nameof(UnitAPI.SetMovementSpeed),
                new[] { typeof(float), typeof(bool) });
            if (setMove != null)
            {
                _harmony.Patch(setMove,
                    prefix: new HarmonyMethod(typeof(CavalryPossessionPatches),
                        nameof(SetMovementSpeedPrefix)));
            }
            // Prevents the network look update from overwriting a mount whose possessed rider's
            // look is driven here.
            MethodInfo updateLook = AccessTools.Method(typeof(NetworkUnit), nameof(NetworkUnit.UpdateLookDirection));
            if (updateLook != null)
            {
                _harmony.Patch(updateLook,
                    prefix: new HarmonyMethod(typeof(CavalryPossessionPatches),
                        nameof(UpdateLookDirectionPrefix)));
            }
            // Runs before GeneralInput reads local input so that network-driven units can have
            // hasControl cleared first.
            MethodInfo generalInputUpdate = AccessTools.Method(typeof(GeneralInput), "Update");
            if (generalInputUpdate != null)
            {
                _harmony.Patch(generalInputUpdate,
                    prefix: new HarmonyMethod(typeof(CavalryPossessionPatches),
                        nameof(GeneralInputUpdatePrefix)));
            }
            // Lets the host undo a possessor network unit binding that ShouldSkipPossessorPnuBind
            // rejects.
            MethodInfo possessedEnter = AccessTools.Method(
                typeof(PossessedNetworkUnit), nameof(PossessedNetworkUnit.OnEnterPossession),
                new[] { typeof(Unit) });
            if (possessedEnter != null)
            {
                _harmony.Patch(possessedEnter,
                    postfix: new HarmonyMethod(typeof(CavalryPossessionPatches),
                        nameof(PossessedNetworkUnitEnterPostfix)));
            }
            Debug.Log("[Caldalin] CavalryPossessionPatches: 已 Patch 骑兵坐骑附身朝向");
        }

        /// <summary>
        /// Acts only when ShouldSkipPossessorPnuBind is true: on the host, for a mounted override
        /// rider that the host itself does not possess. The binding just made is reversed at once,
        /// and any exception from OnExitPossession is discarded.
        /// </summary>
        private static void PossessedNetworkUnitEnterPostfix(PossessedNetworkUnit __instance, Unit unit)
        {
            if (__instance == null || !ShouldSkipPossessorPnuBind(unit))
            {
                return;
            }
            try
            {
                __instance.OnExitPossession(unit);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The rider is the Unit on the same object as the Mount. Clearing its dismount mark and
        /// dismount throttle, and the mark of the mount unit it now sits on, lets a remount be
        /// handled as a fresh ride instead of being blocked as already dismounted.
        /// </summary>
        private static void EnterMountPostfix(Mount __instance)
        {
            if (__instance != null)
            {
                TrackedMounts.Add(__instance);
            }
            Unit rider = __instance != null ? __instance.GetComponent<Unit>() : null;
            if (rider != null)
            {
                DismountHandledRiders.Remove(rider.InstanceId);
                LastDismountSend.Remove(rider.InstanceId);
                if (__instance.OtherData != null && __instance.OtherData.unit != null)
                {
                    DismountHandledRiders.Remove(__instance.OtherData.unit.InstanceId);
                }
            }
            // ShouldSkipPossessorPnuBind is false for a null rider, so a missing Unit never
            // reaches UnbindPossessorPnu.
            if (ShouldSkipPossessorPnuBind(rider))
            {
                PossessionSync.UnbindPossessorPnu(rider);
            }
        }

        /// <summary>
        /// The parameter is the possessed Unit. Its dismount and release marks are cleared first,
        /// because ShouldDrivePossessedMountLook and IsPlayerControlledCavalry return false for any
        /// unit still in those sets.
        /// </summary>
        private static void EnterUnitPostfix(Unit unitAPI)
        {
            if (unitAPI != null)
            {
                DismountHandledRiders.Remove(unitAPI.InstanceId);
                ReleasedRiders.Remove(unitAPI.InstanceId);
            }
            DisableMountAiForRider(unitAPI);
            // A locally possessed mounted override rider gets its input back and may turn, since
            // the mount's facing is later copied from this rider's look.
            if (IsMountedOverrideRider(unitAPI) && IsLocallyPossessed(unitAPI))
            {
                GeneralInput input = unitAPI.GetComponentInChildren<GeneralInput>();
                if (input != null)
                {
                    input.AllowRotationChange = true;
                    input.hasControl = true;
                }
            }
            // A connected client that is not also the host takes local authority over its cluster
            // and starts linked sync; the host and offline play skip this.
            if (BoltNetwork.IsClient && !BoltNetwork.IsServer)
            {
                TakeLocalMountControl(unitAPI);
                LinkedPossessionSync.BeginClient(unitAPI);
            }
        }

        /// <summary>
        /// Set by ExitUnitPrefix and cleared by ExitUnitPostfix; it holds a unit only between those
        /// two calls.
        /// </summary>
        private static Unit _exitingRider;

        private static void ExitUnitPrefix(CameraAbilityPossess __instance)
        {
            _exitingRider = __instance != null ? __instance.currentUnit : null;
        }

        /// <summary>
        /// Linked sync ends before the mounts are released and the AI restored, and a null
        /// _exitingRider turns the release and restore calls into no-ops.
        /// </summary>
        private static void ExitUnitPostfix()
        {
            LinkedPossessionSync.EndClient();
            ReleaseLocalMountControl(_exitingRider);
            RestoreAfterPossession(_exitingRider);
            _exitingRider = null;
        }

        /// <summary>
        /// Only the released mark is cleared here, unlike EnterUnitPostfix, so a unit that mounted
        /// again keeps any earlier dismount mark until EnterMount clears it.
        /// </summary>
        private static void NetworkUnitOnEnterPossessionPostfix(NetworkUnit __instance)
        {
            Unit unit = __instance != null ? __instance.Unit : null;
            if (unit != null)
            {
                ReleasedRiders.Remove(unit.InstanceId);
            }
            DisableMountAiForRider(unit);
        }

        /// <summary>
        /// Returning false skips the stock speed write in three cases: mounts steered by a player,
        /// riders whose mount look is driven here, and override mounts whose rider nobody controls.
        /// Everything else, including units without a Unit component, keeps stock behaviour.
        /// </summary>
        private static bool SetMovementSpeedPrefix(UnitAPI __instance)
        {
            if (__instance == null)
            {
                return true;
            }
            Unit apiUnit = __instance.GetComponent<Unit>();
            if (apiUnit == null)
            {
                return true;
            }
            if (IsPlayerSteeredMount(apiUnit))
            {
                return false;
            }
            if (IsMountedOverrideRider(apiUnit) && ShouldDrivePossessedMountLook(apiUnit))
            {
                return false;
            }
            if (IsUnpossessedOverrideMount(apiUnit))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Works only while Bolt runs. The owning unit comes from a DataHandler on the same object
        /// or a parent, and lookup exceptions leave it null, in which case nothing changes.
        /// </summary>
        private static void GeneralInputUpdatePrefix(GeneralInput __instance)
        {
            if (__instance == null || !BoltNetwork.IsRunning)
            {
                return;
            }
            Unit ownerUnit = null;
            try
            {
                DataHandler data = __instance.GetComponent<DataHandler>();
                if (data == null)
                {
                    data = __instance.GetComponentInParent<DataHandler>();
                }
                ownerUnit = data != null ? data.unit : null;
            }
            catch
            {
            }
            // Units this machine possesses, and mount units whose rider it possesses, keep full
            // local input.
            if (ownerUnit == null || IsLocallyPossessed(ownerUnit))
            {
                return;
            }
            Unit possessedOwner = GetRiderFromMountUnit(ownerUnit);
            if (possessedOwner != null && IsLocallyPossessed(possessedOwner))
            {
                return;
            }
            // 主操控权在网络 pipeline，清空本地 GeneralInput 防止覆盖远端下发输入
            if (IsUnpossessedOverrideMount(ownerUnit))
            {
                __instance.hasControl = false;
                return;
            }
            // A steered mount that another machine drives loses local control, while mounts in
            // LocalControlledMountIds are driven by this client and keep it.
            if (IsPlayerSteeredMount(ownerUnit) && !LocalControlledMountIds.Contains(ownerUnit.InstanceId))
            {
                __instance.hasControl = false;
                return;
            }
            // IsLocallyPossessed was already ruled out above, so this repeats that condition; a
            // driven mounted rider here is one possessed elsewhere.
            if (IsMountedOverrideRider(ownerUnit) && ShouldDrivePossessedMountLook(ownerUnit) && !IsLocallyPossessed(ownerUnit))
            {
                __instance.hasControl = false;
            }
        }

        /// <summary>
        /// Same decision as SetMovementSpeedPrefix except that released riders are checked first
        /// and always keep stock look updates.
        /// </summary>
        private static bool SetLookDirectionPrefix(UnitAPI __instance)
        {
            if (__instance == null)
            {
                return true;
            }
            Unit apiUnit = __instance.GetComponent<Unit>();
            if (apiUnit == null)
            {
                return true;
            }
            if (ReleasedRiders.Contains(apiUnit.InstanceId))
            {
                return true;
            }
            if (IsPlayerSteeredMount(apiUnit))
            {
                return false;
            }
            if (IsMountedOverrideRider(apiUnit) && ShouldDrivePossessedMountLook(apiUnit))
            {
                return false;
            }
            if (IsUnpossessedOverrideMount(apiUnit))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The unit is treated as a mount unit. The stock network look update is skipped only when
        /// a rider sits on it and that rider's look is driven here; all other units update
        /// normally.
        /// </summary>
        private static bool UpdateLookDirectionPrefix(NetworkUnit __instance)
        {
            Unit unit = __instance != null ? __instance.Unit : null;
            if (unit == null)
            {
                return true;
            }
            if (!IsMountOfPossessedRider(unit))
            {
                return true;
            }
            return !ShouldDrivePossessedMountLook(GetRiderFromMountUnit(unit));
        }

        /// <summary>
        /// Decides whether this machine writes the mount facing for a rider. Released or already
        /// dismounted riders never qualify. A locally possessed rider qualifies unless its own
        /// Mount reports unmounted, so one with no Mount component at all still qualifies. Riders
        /// steered by client events qualify, and on the host so does any rider some player
        /// possesses.
        /// </summary>
        private static bool ShouldDrivePossessedMountLook(Unit rider)
        {
            if (rider == null)
            {
                return false;
            }
            if (ReleasedRiders.Contains(rider.InstanceId))
            {
                return false;
            }
            if (DismountHandledRiders.Contains(rider.InstanceId))
            {
                return false;
            }
            if (IsLocallyPossessed(rider))
            {
                Mount riderMount = rider.GetComponent<Mount>();
                if (riderMount != null && !riderMount.IsMounted)
                {
                    return false;
                }
                return true;
            }
            if (HostClientSteeredRiders.Contains(rider.InstanceId))
            {
                return true;
            }
            return BoltNetwork.IsRunning && BoltNetwork.IsServer
                && PossessionSync.IsUnitPossessedByAnyone(rider);
        }

        /// <summary>
        /// The snapshot is taken first, on the host and while still mounted, because the stock Fall
        /// clears the link that CollectCavalryCluster follows. The only case that returns false is
        /// a pure client with a mounted override rider it possesses or is observing; host-applied
        /// dismounts and broken soft links always go through.
        /// </summary>
        private static bool FallPrefix(Mount __instance)
        {
            if (__instance == null)
            {
                return true;
            }
            if (BoltNetwork.IsServer && __instance.IsMounted)
            {
                SnapshotUnlinkTargets(__instance);
            }
            if (_applyingHostDismount)
            {
                return true;
            }
            if (SoftLinkBroken(__instance))
            {
                return true;
            }
            if (!BoltNetwork.IsRunning || !BoltNetwork.IsClient || BoltNetwork.IsServer)
            {
                return true;
            }
            if (!__instance.IsMounted || !OverridesMountInput(__instance))
            {
                return true;
            }
            Unit riderUnit = __instance.GetComponent<Unit>();
            if (!IsLocallyPossessed(riderUnit) && !IsObservingRemoteCavalry(riderUnit))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Acts only if the mount is no longer mounted after Fall. Local cleanup runs first, then
        /// the host broadcasts the dismount to clients, while a client reports it to the host
        /// unless it is applying a dismount the host sent.
        /// </summary>
        private static void FallPostfix(Mount __instance)
        {
            if (__instance != null && !__instance.IsMounted)
            {
                Unit riderUnit = __instance.GetComponent<Unit>();
                if (riderUnit != null)
                {
                    SoftLinkArmedIds.Remove(riderUnit.InstanceId);
                }
                Unit otherUnit = __instance.OtherData != null ? __instance.OtherData.unit : null;
                HandlePossessedDismount(riderUnit, otherUnit);
                if (BoltNetwork.IsServer)
                {
                    SendHostDismountToClients(riderUnit, otherUnit);
                }
                else if (BoltNetwork.IsClient && !_applyingHostDismount)
                {
                    SendDismountToHost(riderUnit, otherUnit);
                }
            }
        }

        /// <summary>
        /// A rider counts as player controlled when its mount look is driven here, when this client
        /// observes it, or when anyone possesses it over the network, unless it was released.
        /// </summary>
        private static bool IsPlayerControlledCavalry(Unit rider)
        {
            if (rider == null)
            {
                return false;
            }
            if (ReleasedRiders.Contains(rider.InstanceId))
            {
                return false;
            }
            if (ShouldDrivePossessedMountLook(rider))
            {
                return true;
            }
            if (IsObservingRemoteCavalry(rider))
            {
                return true;
            }
            return BoltNetwork.IsRunning && PossessionSync.IsUnitPossessedByAnyone(rider);
        }

        /// <summary>
        /// Takes the mount unit, not the rider. True for an attached override mount whose rider
        /// nobody controls, which is when SetLookDirectionPrefix, SetMovementSpeedPrefix and
        /// GeneralInputUpdatePrefix hold back stock AI or input.
        /// </summary>
        private static bool IsUnpossessedOverrideMount(Unit mountUnit)
        {
            if (mountUnit == null)
            {
                return false;
            }
            Mount mount = GetMountForUnit(mountUnit);
            if (mount == null || !mount.IsMounted || !OverridesMountInput(mount))
            {
                return false;
            }
            Unit rider = mount.GetComponent<Unit>();
            return !IsPlayerControlledCavalry(rider);
        }

        /// <summary>玩家控制的单位（本机 api 已附身 / 任意 PNU 驱动）。</summary>
        private static bool IsPlayerPossessedUnit(Unit unit)
        {
            if (unit == null)
            {
                return false;
            }
            // An exception while reading the api is ignored, and the unit is then checked through
            // PossessionSync.
            try
            {
                if (unit.api != null && unit.api.IsPossessed)
                {
                    return true;
                }
            }
            catch
            {
            }
            if (PossessionSync.IsUnitPossessedByLocalPlayer(unit))
            {
                return true;
            }
            return PossessionSync.IsUnitPossessedByAnyone(unit);
        }

        /// <summary>
        /// True when unit is player possessed and is not the subject. Units linked by a nonzero
        /// RemoteInstanceId in either direction count as the same, so a unit and its remote
        /// counterpart never block each other; a null subject makes any possessed unit count.
        /// </summary>
        private static bool IsOtherPossessedUnit(Unit unit, Unit subject)
        {
            if (!IsPlayerPossessedUnit(unit))
            {
                return false;
            }
            if (subject == null)
            {
                return true;
            }
            if (unit.InstanceId == subject.InstanceId)
            {
                return false;
            }
            if (unit.RemoteInstanceId != 0 && unit.RemoteInstanceId == subject.InstanceId)
            {
                return false;
            }
            if (subject.RemoteInstanceId != 0 && subject.RemoteInstanceId == unit.InstanceId)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Leaves the mount alone if its unit or api unit is possessed by anyone. Otherwise an
        /// unpossessed api is switched back to active local AI, GeneralInput loses control, and an
        /// override mount gets a forward inputDirection.
        /// </summary>
        private static void RestoreMountMovementAi(Mount mount)
        {
            if (mount == null || !mount.IsMounted)
            {
                return;
            }
            if (IsOtherPossessedUnit(mount.OtherData != null ? mount.OtherData.unit : null, null))
            {
                return;
            }
            UnitAPI mountApi = GetMountApi(mount);
            if (mountApi != null)
            {
                if (IsOtherPossessedUnit(mountApi.GetComponent<Unit>(), null))
                {
                    return;
                }
                if (!mountApi.IsPossessed)
                {
                    mountApi.SetIsRemotelyControlled(false);
                    mountApi.SetActive(true, false);
                }
            }
            DataHandler mountData = mount.OtherData;
            if (mountData != null && mountData.input != null)
            {
                mountData.input.hasControl = false;
                if (OverridesMountInput(mount))
                {
                    mountData.input.inputDirection = Vector3.forward;
                }
            }
        }

        /// <summary>
        /// Runs before the stock update only for attached mounts. It arms the soft link, makes the
        /// mount fall once all its joints are gone, and otherwise returns AI movement to override
        /// mounts that no player drives.
        /// </summary>
        private static void MountUpdatePrefix(Mount __instance)
        {
            if (__instance == null || !__instance.IsMounted)
            {
                return;
            }
            ArmSoftLinkIfNeeded(__instance);
            if (SoftLinkBroken(__instance))
            {
                TryFallFromSoftLink(__instance);
                return;
            }
            Unit rider = __instance.GetComponent<Unit>();
            if (!IsPlayerControlledCavalry(rider))
            {
                Unit otherUnit = __instance.OtherData != null ? __instance.OtherData.unit : null;
                // The mount unit is skipped when it is steered by a player, possessed by someone
                // other than this rider, or has no override, so restoration never fights another
                // controller.
                if (!IsPlayerSteeredMount(otherUnit) && !IsOtherPossessedUnit(otherUnit, rider)
                    && OverridesMountInput(__instance))
                {
                    RestoreMountMovementAi(__instance);
                }
            }
        }

        /// <summary>
        /// Runs after the stock update and writes the final mount facing and input for this frame.
        /// </summary>
        private static void MountUpdatePostfix(Mount __instance)
        {
            if (__instance == null)
            {
                return;
            }
            // An unmounted Mount here means the link broke during the update.
            // HandlePossessedDismount runs for it, and its id set stops a second run if
            // FallPostfix already handled the same dismount.
            if (!__instance.IsMounted)
            {
                Unit brokenRider = __instance.GetComponent<Unit>();
                if (brokenRider != null)
                {
                    HandlePossessedDismount(brokenRider,
                        __instance.OtherData != null ? __instance.OtherData.unit : null);
                }
                return;
            }
            if (!OverridesMountInput(__instance))
            {
                return;
            }
            Unit riderUnit = __instance.GetComponent<Unit>();
            DataHandler mountData = __instance.OtherData;
            if (riderUnit == null || mountData == null || mountData.input == null)
            {
                return;
            }
            GameStateManager gsm;
            GeneralInput riderInput;
            bool hasLook;
            Vector3 look;
            Quaternion firstLook;
            // This rider is not driven, but its mount unit may belong to a cluster steered by
            // another rider. In that case the cluster is steered from that operator's look, and
            // otherwise AI movement is restored.
            if (!IsPlayerControlledCavalry(riderUnit))
            {
                Unit otherUnit = mountData.unit;
                if (IsOtherPossessedUnit(otherUnit, riderUnit))
                {
                    return;
                }
                if (IsPlayerSteeredMount(otherUnit))
                {
                    Unit operatedRider = ResolvePossessedRider(otherUnit);
                    if (operatedRider != null && operatedRider != riderUnit)
                    {
                        Vector3 operatorLook;
                        // Look comes from remote storage first, then from the local camera if this
                        // machine possesses the operator. If neither works, operatorLook stays
                        // zero or near zero and ApplyFacingToUnit ignores it, so only movement is
                        // applied.
                        if (!TryGetRemoteMountLook(operatedRider, out operatorLook)
                            && IsLocallyPossessed(operatedRider)
                            && TryGetLocalLookRotation(out Quaternion localOpLook))
                        {
                            operatorLook = localOpLook * Vector3.forward;
                        }
                        GeneralInput opInput = operatedRider.GetComponentInChildren<GeneralInput>();
                        SteerCavalryCluster(operatedRider, operatorLook, opInput);
                        return;
                    }
                }
                else
                {
                    RestoreMountMovementAi(__instance);
                }
                return;
            }
            // An observing client turns AI off for the whole cluster and writes nothing else,
            // leaving positions to network sync.
            if (IsObservingRemoteCavalry(riderUnit))
            {
                ApplyObservedPossessionAiOff(riderUnit);
                return;
            }
            // On the host, a rider possessed by a remote player whose look is not driven yet still
            // has mount AI disabled, so the AI does not move it between events.
            if (!ShouldDrivePossessedMountLook(riderUnit))
            {
                if (BoltNetwork.IsServer && PossessionSync.IsUnitPossessedByAnyone(riderUnit))
                {
                    DisableMountAi(__instance);
                }
                return;
            }
            // Outside battle nothing is driven; a missing GameStateManager counts as battle.
            gsm = ServiceLocator.GetService<GameStateManager>();
            if (gsm != null && gsm.GameState != GameState.BattleState)
            {
                return;
            }
            // Steps in order: mount AI off, joints locked for a local possessor, and on the host
            // both main rigidbodies made non-kinematic so physics can move what remote input
            // drives.
            DisableMountAi(__instance);
            if (IsLocallyPossessed(riderUnit))
            {
                LockPossessedMountJoints(__instance);
            }
            if (BoltNetwork.IsServer)
            {
                if (riderUnit.data?.mainRig != null)
                {
                    riderUnit.data.mainRig.isKinematic = false;
                }
                if (mountData.mainRig != null)
                {
                    mountData.mainRig.isKinematic = false;
                }
            }
            riderInput = riderUnit.GetComponentInChildren<GeneralInput>();
            if (riderInput != null && IsLocallyPossessed(riderUnit))
            {
                riderInput.AllowRotationChange = true;
            }

            // A local possessor takes look from the camera and sends it with its move input to the
            // host, throttled; any other driven rider uses the last received look.
            hasLook = false;
            if (IsLocallyPossessed(riderUnit)
                && TryGetLocalLookRotation(out firstLook))
            {
                look = firstLook * Vector3.forward;
                SendMountControlToHost(riderUnit, look, riderInput != null ? riderInput.inputDirection : Vector3.zero);
                hasLook = true;
            }
            else
            {
                hasLook = TryGetRemoteMountLook(riderUnit, out look);
            }

            // Look is flattened and kept only if its length is over 0.01 (squared 0.0001). The
            // same rotation goes to the mount's input direction, forward object and look intent
            // and to the rider's, so rider and mount face one way.
            if (hasLook)
            {
                look.y = 0f;
                if (look.sqrMagnitude > 0.0001f)
                {
                    look.Normalize();
                    Quaternion riderFacing = Quaternion.LookRotation(look);
                    if (mountData.input.Direction != null)
                    {
                        mountData.input.Direction.rotation = riderFacing;
                    }
                    if (mountData.characterForwardObject != null)
                    {
                        mountData.characterForwardObject.rotation = riderFacing;
                    }
                    mountData.lookDirectionIntent = look;
                    if (riderInput != null && riderInput.Direction != null)
                    {
                        riderInput.Direction.rotation = riderFacing;
                    }
                    if (riderUnit.data != null)
                    {
                        riderUnit.data.lookDirectionIntent = look;
                        if (riderUnit.data.characterForwardObject != null)
                        {
                            riderUnit.data.characterForwardObject.rotation = riderFacing;
                        }
                    }
                }
            }

            // KeepMountInput passes no MountPos, so the second call passes the real MountPos to
            // allow the overrideInputFull fallback. Steering the cluster last spreads the same
            // look and move to linked mounts.
            KeepMountInput(mountData, riderUnit);
            ApplyPossessedMountMove(mountData, riderUnit, riderInput, GetMountPos(__instance));
            SteerCavalryCluster(riderUnit, hasLook ? look : Vector3.zero, riderInput);
        }

        /// <summary>
        /// Always returns true, so stock movement always runs. For player-driven charge mounts and
        /// steered mounts it writes mount input once more before physics; observed remote cavalry
        /// keeps stock movement.
        /// </summary>
        private static bool MovementHandlerFixedPrefix(MovementHandler __instance)
        {
            if (!BoltNetwork.IsRunning || __instance == null)
            {
                return true;
            }
            DataHandler handler = null;
            try
            {
                handler = __instance.GetComponent<DataHandler>();
            }
            catch
            {
            }
            if (handler?.unit == null || handler.input == null)
            {
                return true;
            }
            if (!IsChargeMountBody(handler.unit) && !IsPlayerSteeredMount(handler.unit))
            {
                return true;
            }
            // 玩家 PNU 驱动的坐骑（或本机操控），远端单位不跳过以免内部 move 表现被抹
            if (!IsPossessedChargeMount(handler.unit) && !IsPlayerSteeredMount(handler.unit))
            {
                return true;
            }
            // The owner is the rider on this mount unit, or else whichever possessed rider
            // ResolvePossessedRider finds in the cluster.
            Unit owner = GetRiderFromMountUnit(handler.unit) ?? ResolvePossessedRider(handler.unit);
            // 其他骑兵/远端骑兵：保持 stock 移动，movementSpeed 0 会把单位钉住
            if (owner != null && IsObservingRemoteCavalry(owner))
            {
                return true;
            }
            if (!ShouldDrivePossessedMountLook(owner) && !IsLocallyControlledMount(handler.unit) && !IsPlayerSteeredMount(handler.unit))
            {
                return true;
            }
            KeepMountInput(handler, owner);
            return true;
        }

        /// <summary>
        /// Reads LocalRiderMounts first, then the rider's live Mount.OtherData; null when neither
        /// gives a unit.
        /// </summary>
        internal static Unit GetMountUnitFromRider(Unit rider)
        {
            if (rider == null)
            {
                return null;
            }
            if (LocalRiderMounts.TryGetValue(rider.InstanceId, out Unit mounted) && mounted != null)
            {
                return mounted;
            }
            Mount mount = rider.GetComponent<Mount>();
            if (mount != null && mount.OtherData != null && mount.OtherData.unit != null)
            {
                return mount.OtherData.unit;
            }
            return null;
        }

        /// <summary>
        /// A unit can be possessed when it is alive, or has no data, and has a PossesionCamera
        /// somewhere below it.
        /// </summary>
        internal static bool CanPossessUnit(Unit unit)
        {
            return unit != null && (unit.data == null || !unit.data.Dead)
                && unit.GetComponentInChildren<PossesionCamera>() != null;
        }

        /// <summary>
        /// Picks which unit to possess from a clicked cavalry part. The main rider from
        /// FindMainRiderUnit is chosen if possessable; otherwise one possessable cluster member is
        /// picked at random; with none, the seed itself is returned.
        /// </summary>
        internal static Unit ResolveMainRiderForPossession(Unit seed)
        {
            if (seed == null)
            {
                return null;
            }
            CollectCavalryCluster(seed, PossessTargetBuf);
            Unit main = FindMainRiderUnit(seed, PossessTargetBuf);
            if (CanPossessUnit(main))
            {
                return main;
            }
            PossessableBuf.Clear();
            for (int i = 0; i < PossessTargetBuf.Count; i++)
            {
                Unit member = PossessTargetBuf[i];
                if (CanPossessUnit(member))
                {
                    PossessableBuf.Add(member);
                }
            }
            if (PossessableBuf.Count > 0)
            {
                // Random.Range with int arguments excludes the maximum, so with three candidates
                // the index is 0, 1 or 2 with equal chance.
                return PossessableBuf[UnityEngine.Random.Range(0, PossessableBuf.Count)];
            }
            CanPossessUnit(seed);
            return seed;
        }

        /// <summary>
        /// The seed is unfrozen directly and then again as the first cluster member, unless it is
        /// dead and so missing from the cluster.
        /// </summary>
        internal static void UnfreezeCavalryCluster(Unit seed)
        {
            if (seed == null)
            {
                return;
            }
            CollectCavalryCluster(seed, PossessTargetBuf);
            UnfreezePossessedUnit(seed);
            for (int i = 0; i < PossessTargetBuf.Count; i++)
            {
                UnfreezePossessedUnit(PossessTargetBuf[i]);
            }
        }

        /// <summary>
        /// Exceptions from UnfreezeBody are discarded, so the rigidbodies are always made dynamic
        /// and woken.
        /// </summary>
        private static void UnfreezePossessedUnit(Unit unit)
        {
            if (unit == null)
            {
                return;
            }
            try
            {
                unit.UnfreezeBody();
            }
            catch
            {
            }
            UnfreezePossessedRigs(unit);
        }

        /// <summary>
        /// A RiderHolder is searched on the seed, then on the seed's mount unit, then on the first
        /// cluster member having one. Its first rider wins; failing that, the first cluster member
        /// whose Mount has SitId 0 is used, and otherwise null.
        /// </summary>
        private static Unit FindMainRiderUnit(Unit seed, List<Unit> cluster)
        {
            RiderHolder holder = seed != null ? seed.GetComponent<RiderHolder>() : null;
            if (holder == null)
            {
                Unit mountUnit = GetMountUnitFromRider(seed);
                if (mountUnit != null)
                {
                    holder = mountUnit.GetComponent<RiderHolder>();
                }
            }
            if (holder == null && cluster != null)
            {
                for (int i = 0; i < cluster.Count; i++)
                {
                    Unit member = cluster[i];
                    if (member == null)
                    {
                        continue;
                    }
                    holder = member.GetComponent<RiderHolder>();
                    if (holder != null)
                    {
                        break;
                    }
                }
            }
            if (holder?.riders != null && holder.riders.Count > 0 && holder.riders[0] != null)
            {
                Unit rider = holder.riders[0].GetComponent<Unit>();
                if (rider != null)
                {
                    return rider;
                }
            }
            if (cluster != null)
            {
                for (int i = 0; i < cluster.Count; i++)
                {
                    Unit member = cluster[i];
                    if (member == null)
                    {
                        continue;
                    }
                    Mount mount = member.GetComponent<Mount>();
                    if (mount != null && mount.SitId == 0)
                    {
                        return member;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Gathers every living unit linked to the seed, seed first, following mount links, holder
        /// riders, spawned objects, movement holders and tracked mounts in both directions. dest
        /// and ClusterSeen are cleared first, so a null seed yields an empty list.
        /// </summary>
        internal static void CollectCavalryCluster(Unit seed, List<Unit> dest)
        {
            dest.Clear();
            ClusterSeen.Clear();
            if (seed == null)
            {
                return;
            }
            CleanupTrackedMounts();
            TryAddClusterUnit(seed, dest);
            // dest.Count is re-read on every pass, so units added during the walk are expanded
            // too, giving a breadth-first traversal that ends when no new ids appear.
            for (int i = 0; i < dest.Count; i++)
            {
                Unit unit = dest[i];
                if (unit == null)
                {
                    continue;
                }
                Mount mount = unit.GetComponent<Mount>();
                if (mount != null && mount.IsMounted && mount.OtherData != null)
                {
                    TryAddClusterUnit(mount.OtherData.unit, dest);
                }
                RiderHolder holder = unit.GetComponent<RiderHolder>();
                if (holder?.riders != null)
                {
                    for (int j = 0; j < holder.riders.Count; j++)
                    {
                        GameObject riderObj = holder.riders[j];
                        if (riderObj == null)
                        {
                            continue;
                        }
                        Unit rider = riderObj.GetComponent<Unit>();
                        if (StillMountedTogether(unit, rider))
                        {
                            TryAddClusterUnit(rider, dest);
                        }
                    }
                }
                // Spawned objects add both the Unit on the object and the first Unit below it;
                // ClusterSeen drops the duplicate when both are the same.
                if (unit.spawnedObjects != null)
                {
                    for (int j = 0; j < unit.spawnedObjects.Length; j++)
                    {
                        GameObject spawned = unit.spawnedObjects[j];
                        if (spawned != null)
                        {
                            TryAddClusterUnit(spawned.GetComponent<Unit>(), dest);
                            TryAddClusterUnit(spawned.GetComponentInChildren<Unit>(), dest);
                        }
                    }
                }
                // MovementHandler.otherHolders 里常带有真实骑兵 Unit；仅在挂点链确实连在一起时才纳入集群
                MovementHandler move = unit.GetComponentInChildren<MovementHandler>();
                if (move?.otherHolders != null)
                {
                    for (int j = 0; j < move.otherHolders.Count; j++)
                    {
                        RigidbodyHolder otherHolder = move.otherHolders[j];
                        if (otherHolder?.data == null || !StillMountedTogether(unit, otherHolder.data.unit))
                        {
                            continue;
                        }
                        TryAddClusterUnit(otherHolder.data.unit, dest);
                    }
                }
                // Each expanded unit scans every tracked Mount, so the cost grows with cluster
                // size times tracked mounts.
                foreach (Mount mounted in TrackedMounts)
                {
                    if (mounted == null || !mounted.IsMounted || mounted.OtherData == null)
                    {
                        continue;
                    }
                    Unit otherUnit = mounted.OtherData.unit;
                    Unit riderUnit = mounted.GetComponent<Unit>();
                    if (otherUnit != null && otherUnit.InstanceId == unit.InstanceId)
                    {
                        TryAddClusterUnit(riderUnit, dest);
                    }
                    if (riderUnit != null && riderUnit.InstanceId == unit.InstanceId)
                    {
                        TryAddClusterUnit(otherUnit, dest);
                    }
                }
            }
        }

        /// <summary>
        /// True when either unit's attached Mount points at the other through OtherData.
        /// </summary>
        private static bool StillMountedTogether(Unit a, Unit b)
        {
            if (a == null || b == null)
            {
                return false;
            }
            Mount ma = a.GetComponent<Mount>();
            if (ma != null && ma.IsMounted && ma.OtherData != null && ma.OtherData.unit == b)
            {
                return true;
            }
            Mount mb = b.GetComponent<Mount>();
            return mb != null && mb.IsMounted && mb.OtherData != null && mb.OtherData.unit == a;
        }

        /// <summary>
        /// Dead units and id 0 are never added; ClusterSeen.Add returning false drops repeats.
        /// </summary>
        private static void TryAddClusterUnit(Unit unit, List<Unit> dest)
        {
            if (unit == null)
            {
                return;
            }
            if (unit.data != null && unit.data.Dead)
            {
                return;
            }
            int id = unit.InstanceId;
            if (id == 0 || !ClusterSeen.Add(id))
            {
                return;
            }
            dest.Add(unit);
        }

        /// <summary>
        /// A steerable member is any unit other than the rider that has input data and no
        /// PossesionCamera; units that can be possessed are left out so they are never steered as
        /// mounts.
        /// </summary>
        private static bool IsSteerableMountUnit(Unit unit, Unit rider)
        {
            if (unit == null)
            {
                return false;
            }
            if (rider != null && unit.InstanceId == rider.InstanceId)
            {
                return false;
            }
            if (unit.GetComponentInChildren<PossesionCamera>() != null)
            {
                return false;
            }
            return unit.data != null && unit.data.input != null;
        }

        /// <summary>
        /// Search order: the unit itself if it has a Mount and is driven, then the rider sitting on
        /// it, then any mounted override cluster member that is driven or possessed by anyone. If
        /// all fail, the direct rider is returned even when not driven, or null.
        /// </summary>
        private static Unit ResolvePossessedRider(Unit unit)
        {
            if (unit == null)
            {
                return null;
            }
            if (unit.GetComponent<Mount>() != null
                && (IsLocallyPossessed(unit) || ShouldDrivePossessedMountLook(unit)
                    || HostClientSteeredRiders.Contains(unit.InstanceId)))
            {
                return unit;
            }
            Unit rider = GetRiderFromMountUnit(unit);
            if (rider != null && (IsLocallyPossessed(rider) || ShouldDrivePossessedMountLook(rider)
                || HostClientSteeredRiders.Contains(rider.InstanceId)))
            {
                return rider;
            }
            CollectCavalryCluster(unit, ClusterBuf);
            for (int i = 0; i < ClusterBuf.Count; i++)
            {
                Unit member = ClusterBuf[i];
                if (member == null || !IsMountedOverrideRider(member))
                {
                    continue;
                }
                if (IsLocallyPossessed(member) || ShouldDrivePossessedMountLook(member)
                    || HostClientSteeredRiders.Contains(member.InstanceId)
                    || PossessionSync.IsUnitPossessedByAnyone(member))
                {
                    return member;
                }
            }
            return rider;
        }

        /// <summary>
        /// Move comes from the rider's own input when possessed here, else from stored remote
        /// input, else stays zero. Each steerable member is marked steered, made dynamic, given the
        /// facing and local move, and has its api switched to active local control.
        /// </summary>
        private static void SteerCavalryCluster(Unit rider, Vector3 look, GeneralInput riderInput)
        {
            if (rider == null)
            {
                return;
            }
            CollectCavalryCluster(rider, ClusterBuf);
            Vector3 move = Vector3.zero;
            if (IsLocallyPossessed(rider) && riderInput != null)
            {
                move = riderInput.inputDirection;
            }
            else
            {
                TryGetRemoteMountInput(rider, out move);
            }
            for (int i = 0; i < ClusterBuf.Count; i++)
            {
                Unit mountUnit = ClusterBuf[i];
                if (!IsSteerableMountUnit(mountUnit, rider))
                {
                    continue;
                }
                SteeredMountIds.Add(mountUnit.InstanceId);
                if (mountUnit.data?.mainRig != null)
                {
                    mountUnit.data.mainRig.isKinematic = false;
                }
                ApplyFacingToUnit(mountUnit, look);
                if (mountUnit.data != null)
                {
                    ApplyMountMoveVectors(mountUnit.data, move);
                }
                DisableUnitLookMoveAi(mountUnit);
            }
        }

        /// <summary>
        /// The look is flattened; a squared length under 0.0001 leaves the unit unchanged, so a
        /// zero look never snaps it to face +Z.
        /// </summary>
        private static void ApplyFacingToUnit(Unit unit, Vector3 look)
        {
            if (unit?.data == null)
            {
                return;
            }
            look.y = 0f;
            if (look.sqrMagnitude < 0.0001f)
            {
                return;
            }
            look.Normalize();
            Quaternion facing = Quaternion.LookRotation(look);
            if (unit.data.input != null && unit.data.input.Direction != null)
            {
                unit.data.input.Direction.rotation = facing;
            }
            if (unit.data.characterForwardObject != null)
            {
                unit.data.characterForwardObject.rotation = facing;
            }
            unit.data.lookDirectionIntent = look;
        }

        /// <summary>
        /// Possessed apis are left untouched; any other api is set to local, active control, with
        /// exceptions ignored.
        /// </summary>
        private static void DisableUnitLookMoveAi(Unit unit)
        {
            if (unit?.api == null || unit.api.IsPossessed)
            {
                return;
            }
            try
            {
                unit.api.SetIsRemotelyControlled(false);
                unit.api.SetActive(true, false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Drops steering marks and stored remote look and input for every listed unit.
        /// </summary>
        private static void ClearSteeredIds(List<Unit> units)
        {
            if (units == null)
            {
                return;
            }
            for (int i = 0; i < units.Count; i++)
            {
                Unit unit = units[i];
                if (unit == null)
                {
                    continue;
                }
                SteeredMountIds.Remove(unit.InstanceId);
                HostClientSteeredRiders.Remove(unit.InstanceId);
                RemoteMountLook.Remove(unit.InstanceId);
                RemoteMountInput.Remove(unit.InstanceId);
            }
        }

        /// <summary>坐骑附身单位直接作为同步目标，强行改用 RemoteInstanceId 会断开绑定。</summary>
        internal static Unit GetPossessionSyncTarget(Unit unit)
        {
            // The unit is returned as given; switching to RemoteInstanceId would break the
            // binding.
            return unit;
        }

        /// <summary>
        /// Client only, for a rider whose Mount overrides input. Mount AI is disabled, every
        /// steerable cluster member comes under local control and is recorded per rider, and the
        /// mount unit is claimed even if not steerable, then remembered in LocalRiderMounts.
        /// </summary>
        private static void TakeLocalMountControl(Unit rider)
        {
            if (!BoltNetwork.IsClient || BoltNetwork.IsServer)
            {
                return;
            }
            Mount mount = rider != null ? rider.GetComponent<Mount>() : null;
            if (mount == null || !OverridesMountInput(mount))
            {
                return;
            }
            DisableMountAi(mount);
            CollectCavalryCluster(rider, ClusterBuf);
            List<Unit> stored;
            // The per-rider list is reused and cleared, so a second call replaces the stored
            // cluster instead of appending to it.
            if (!LocalRiderCluster.TryGetValue(rider.InstanceId, out stored) || stored == null)
            {
                stored = new List<Unit>(8);
                LocalRiderCluster[rider.InstanceId] = stored;
            }
            stored.Clear();
            for (int i = 0; i < ClusterBuf.Count; i++)
            {
                Unit mountUnit = ClusterBuf[i];
                if (!IsSteerableMountUnit(mountUnit, rider))
                {
                    continue;
                }
                TakeControlOfMountUnit(mountUnit);
                stored.Add(mountUnit);
            }
            Unit legacyOther = mount.OtherData != null ? mount.OtherData.unit : null;
            if (legacyOther != null)
            {
                TakeControlOfMountUnit(legacyOther);
                if (!stored.Contains(legacyOther))
                {
                    stored.Add(legacyOther);
                }
                LocalRiderMounts[rider.InstanceId] = legacyOther;
            }
            LockPossessedMountJoints(mount);
        }

        /// <summary>
        /// Gives this client authority over one mount unit: local active AI, DodgeMove not remote,
        /// GeneralInput control, a dynamic main rig, and no network transform sync. The unit is
        /// then marked locally controlled and steered.
        /// </summary>
        private static void TakeControlOfMountUnit(Unit mountUnit)
        {
            if (mountUnit == null)
            {
                return;
            }
            // AI 失效后 GeneralInput 仍可 hasControl，否则 normalSpeed 会被 MainMotor 断言打架
            if (mountUnit.api != null)
            {
                mountUnit.api.SetIsRemotelyControlled(false);
                mountUnit.api.SetActive(true, false);
            }
            try
            {
                DodgeMove[] dodges = mountUnit.GetComponentsInChildren<DodgeMove>();
                if (dodges != null)
                {
                    for (int i = 0; i < dodges.Length; i++)
                    {
                        if (dodges[i] != null)
                        {
                            dodges[i].SetIsRemotelyControlled(false);
                        }
                    }
                }
            }
            catch
            {
            }
            GeneralInput input = mountUnit.GetComponentInChildren<GeneralInput>();
            if (input != null)
            {
                input.hasControl = true;
            }
            if (mountUnit.data?.mainRig != null)
            {
                mountUnit.data.mainRig.isKinematic = false;
            }
            SetMountNetworkSync(mountUnit, false);
            LocalControlledMountIds.Add(mountUnit.InstanceId);
            SteeredMountIds.Add(mountUnit.InstanceId);
        }

        /// <summary>
        /// Releases both the stored cluster and the mount unit from LocalRiderMounts; releasing a
        /// unit twice only repeats the same settings. The live cluster then loses its steering
        /// marks and remote values too.
        /// </summary>
        private static void ReleaseLocalMountControl(Unit rider)
        {
            if (rider == null)
            {
                return;
            }
            List<Unit> stored;
            if (LocalRiderCluster.TryGetValue(rider.InstanceId, out stored) && stored != null)
            {
                for (int i = 0; i < stored.Count; i++)
                {
                    ReleaseControlOfMountUnit(stored[i]);
                }
                stored.Clear();
                LocalRiderCluster.Remove(rider.InstanceId);
            }
            if (LocalRiderMounts.TryGetValue(rider.InstanceId, out Unit legacy) && legacy != null)
            {
                ReleaseControlOfMountUnit(legacy);
            }
            LocalRiderMounts.Remove(rider.InstanceId);

            CollectCavalryCluster(rider, ClusterBuf);
            ClearSteeredIds(ClusterBuf);
        }

        /// <summary>
        /// Dead members go to LinkedPossessionSync. On a pure client, living ones go back to being
        /// network replicas: remote inactive AI, transform sync on, kinematic when their data asks
        /// for it, and no input control; the host and offline play only drop the ids.
        /// </summary>
        private static void ReleaseControlOfMountUnit(Unit mountUnit)
        {
            if (mountUnit == null)
            {
                return;
            }
            bool mountDead = mountUnit.data != null && mountUnit.data.Dead;
            LocalControlledMountIds.Remove(mountUnit.InstanceId);
            SteeredMountIds.Remove(mountUnit.InstanceId);
            if (mountDead)
            {
                LinkedPossessionSync.ReleaseDeadClusterMember(mountUnit);
                return;
            }
            if (BoltNetwork.IsRunning && !BoltNetwork.IsServer)
            {
                if (mountUnit.api != null)
                {
                    mountUnit.api.SetIsRemotelyControlled(true);
                    mountUnit.api.SetActive(false, false);
                }
                SetMountNetworkSync(mountUnit, true);
                if (mountUnit.data?.mainRig != null && mountUnit.data.setMainRigKinematic)
                {
                    mountUnit.data.mainRig.isKinematic = true;
                }
                GeneralInput input = mountUnit.GetComponentInChildren<GeneralInput>();
                if (input != null)
                {
                    input.hasControl = false;
                }
            }
        }

        /// <summary>
        /// Runs once per dismount, guarded by the rider id or, with no rider, the mount unit id,
        /// and both ids are marked before any work.
        /// </summary>
        private static void HandlePossessedDismount(Unit rider, Unit mountUnit)
        {
            if (rider == null && mountUnit == null
                || (rider != null && DismountHandledRiders.Contains(rider.InstanceId))
                || (rider == null && mountUnit != null && DismountHandledRiders.Contains(mountUnit.InstanceId)))
            {
                return;
            }
            if (rider != null)
            {
                DismountHandledRiders.Add(rider.InstanceId);
            }
            if (mountUnit != null)
            {
                DismountHandledRiders.Add(mountUnit.InstanceId);
            }
            // These flags are read before the cleanup below, because RestoreMountAiAfterUnlink and
            // ReleaseLocalMountControl remove the ids they depend on.
            bool localDriver = IsLocallyPossessed(rider);
            bool localMountDrive = (rider != null && LocalRiderMounts.ContainsKey(rider.InstanceId))
                || (mountUnit != null && LocalControlledMountIds.Contains(mountUnit.InstanceId));
            bool wasCavalryDrive = localDriver || localMountDrive
                || (rider != null && PossessionSync.IsUnitPossessedByAnyone(rider));
            if (rider != null)
            {
                RemoteMountLook.Remove(rider.InstanceId);
                RemoteMountInput.Remove(rider.InstanceId);
                LastMountLookSend.Remove(rider.InstanceId);
                HostClientSteeredRiders.Remove(rider.InstanceId);
                SoftLinkArmedIds.Remove(rider.InstanceId);
            }
            // Detaching the rider's rigidbody holder from the mount movers comes first, before
            // linked sync is freed and AI restored.
            DetachRiderFromMountMovers(rider);
            LinkedPossessionSync.FreePossessedUnitFrom(rider, mountUnit);
            RestoreMountAiAfterUnlink(rider, mountUnit);
            // A dismount nobody was driving only gets the rider's direction restored.
            if (!wasCavalryDrive)
            {
                RestoreRiderDirection(rider);
                return;
            }
            // A remotely possessed rider's cluster goes back to replica mode here; on the host
            // RestoreClientObserver returns right after clearing the observer mark.
            if (!localDriver)
            {
                RestoreClientObserver(rider, mountUnit);
            }
            ClearUnitInput(rider);
            RestoreRiderDirection(rider);
            if (mountUnit != null)
            {
                ClearUnitInput(mountUnit);
            }
            ReleaseLocalMountControl(rider);
            // The local possessor's network unit moves from the mount to the rider; on the host a
            // rider possessed by someone else is rebound through PossessionSync.
            if (localDriver)
            {
                RebindLocalPnuToRider(rider, mountUnit);
            }
            else if (BoltNetwork.IsServer && rider != null
                && PossessionSync.IsUnitPossessedByAnyone(rider))
            {
                PossessionSync.RebindPossessorPnu(rider);
            }
        }

        /// <summary>
        /// The mount unit is added even when the cluster walk no longer reaches it. Steering ids
        /// are cleared on every machine, while AI is restored only on the host or offline and never
        /// for units possessed by another player.
        /// </summary>
        private static void RestoreMountAiAfterUnlink(Unit rider, Unit mountUnit)
        {
            CollectCavalryCluster(rider, ClusterBuf);
            if (mountUnit != null)
            {
                TryAddClusterUnit(mountUnit, ClusterBuf);
            }
            bool hostOrSingle = !BoltNetwork.IsRunning || BoltNetwork.IsServer;
            for (int i = 0; i < ClusterBuf.Count; i++)
            {
                Unit unit = ClusterBuf[i];
                if (unit == null)
                {
                    continue;
                }
                SteeredMountIds.Remove(unit.InstanceId);
                LocalControlledMountIds.Remove(unit.InstanceId);
                HostClientSteeredRiders.Remove(unit.InstanceId);
                RemoteMountLook.Remove(unit.InstanceId);
                RemoteMountInput.Remove(unit.InstanceId);
                if (!hostOrSingle || IsOtherPossessedUnit(unit, rider))
                {
                    continue;
                }
                // The rider regains AI with turning allowed, unless it is still player controlled.
                if (rider != null && unit.InstanceId == rider.InstanceId)
                {
                    if (IsPlayerControlledCavalry(rider) || PossessionSync.IsUnitPossessedByAnyone(rider))
                    {
                        continue;
                    }
                    UnfreezePossessedRigs(rider);
                    try { rider.UnfreezeBody(); } catch { }
                    RestoreRiderDirection(rider);
                    RestoreUnitAi(rider, true, rider);
                    continue;
                }
                // Members still attached through their own Mount get mount-style movement AI
                // rather than a full restore.
                Mount mount = unit.GetComponent<Mount>();
                if (mount != null && mount.IsMounted)
                {
                    // 骑兵坐骑走跟随/寻路 AI，不能因为曾附身过就把它当死体冻住。
                    if (IsPlayerControlledCavalry(unit))
                    {
                        continue;
                    }
                    RestoreMountMovementAi(mount);
                    continue;
                }
                // A mount unit still carrying a different rider keeps its current state.
                if (MountHasOtherRider(unit, rider))
                {
                    continue;
                }
                UnfreezePossessedRigs(unit);
                try { unit.UnfreezeBody(); } catch { }
                RestoreUnitAi(unit, false, rider);
                if (unit.api != null && !unit.api.IsPossessed)
                {
                    try
                    {
                        unit.api.SetIsRemotelyControlled(false);
                        unit.api.SetActive(true, false);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Scans tracked mounts for an attached Mount pointing at this mount unit whose rider is
        /// not exceptRider.
        /// </summary>
        private static bool MountHasOtherRider(Unit mountUnit, Unit exceptRider)
        {
            if (mountUnit == null)
            {
                return false;
            }
            CleanupTrackedMounts();
            foreach (Mount m in TrackedMounts)
            {
                if (m == null || !m.IsMounted || m.OtherData == null)
                {
                    continue;
                }
                Unit otherUnit = m.OtherData.unit;
                if (otherUnit == null || otherUnit.InstanceId != mountUnit.InstanceId)
                {
                    continue;
                }
                Unit riderUnit = m.GetComponent<Unit>();
                if (riderUnit == null)
                {
                    continue;
                }
                if (exceptRider != null && riderUnit.InstanceId == exceptRider.InstanceId)
                {
                    continue;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Zeroes input and look intent in both the GeneralInput found below the unit and the data
        /// input, and sets the animation state to 0.
        /// </summary>
        private static void ClearUnitInput(Unit unit)
        {
            if (unit == null)
            {
                return;
            }
            GeneralInput input = unit.GetComponentInChildren<GeneralInput>();
            if (input != null)
            {
                input.inputDirection = Vector3.zero;
            }
            if (unit.data != null)
            {
                unit.data.lookDirectionIntent = Vector3.zero;
                if (unit.data.input != null)
                {
                    unit.data.input.inputDirection = Vector3.zero;
                }
            }
            AnimationHandler anim = unit.GetComponentInChildren<AnimationHandler>();
            if (anim != null)
            {
                anim.currentState = 0;
            }
        }

        /// <summary>
        /// Stops inheriting direction and points the forward object back at the DirectionObject
        /// under the root. Turning is allowed again, and input control returns only if the api is
        /// possessed.
        /// </summary>
        private static void RestoreRiderDirection(Unit rider)
        {
            if (rider?.data == null)
            {
                return;
            }
            rider.data.unitToInheritDirectionFrom = null;
            Transform anchor = rider.transform.root;
            DirectionObject direction = anchor.GetComponentInChildren<DirectionObject>();
            if (direction != null)
            {
                rider.data.characterForwardObject = direction.transform;
            }
            GeneralInput input = rider.GetComponentInChildren<GeneralInput>();
            if (input != null)
            {
                input.AllowRotationChange = true;
                if (rider.api != null && rider.api.IsPossessed)
                {
                    input.hasControl = true;
                }
            }
        }

        /// <summary>
        /// The rider's holder is the Mount's rigHolder or the first RigidbodyHolder below the
        /// rider. It is removed from both the Mount's mountMove list and the mount unit's own
        /// MovementHandler list.
        /// </summary>
        private static void DetachRiderFromMountMovers(Unit rider)
        {
            Mount mount = rider != null ? rider.GetComponent<Mount>() : null;
            if (mount == null)
            {
                return;
            }
            RigidbodyHolder riderHolder = mount.rigHolder ?? rider.GetComponentInChildren<RigidbodyHolder>();
            MovementHandler mountMove = mount.mountMove;
            if (mountMove?.otherHolders != null && riderHolder != null)
            {
                mountMove.otherHolders.Remove(riderHolder);
            }
            Unit mountUnit = mount.OtherData != null ? mount.OtherData.unit : null;
            MovementHandler innerMove = mountUnit != null ? mountUnit.GetComponentInChildren<MovementHandler>() : null;
            if (innerMove?.otherHolders != null && riderHolder != null)
            {
                innerMove.otherHolders.Remove(riderHolder);
            }
        }

        /// <summary>
        /// Uses the first owned entity with possessed-unit state: it leaves the mount unit, if
        /// given, then enters the rider. Only one entity is rebound, and exceptions are ignored.
        /// </summary>
        private static void RebindLocalPnuToRider(Unit rider, Unit mount)
        {
            if (!BoltNetwork.IsRunning || rider == null)
            {
                return;
            }
            try
            {
                foreach (BoltEntity entity in BoltNetwork.Entities)
                {
                    if (entity == null || !entity.IsOwner || !entity.StateIs<IPossessedUnitState>())
                    {
                        continue;
                    }
                    PossessedNetworkUnit possessed = entity.GetComponent<PossessedNetworkUnit>();
                    if (possessed == null)
                    {
                        continue;
                    }
                    if (mount != null)
                    {
                        possessed.OnExitPossession(mount);
                    }
                    possessed.OnEnterPossession(rider);
                    break;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// NetworkId 0 means no network unit, so nothing is changed.
        /// </summary>
        private static void SetMountNetworkSync(Unit mountUnit, bool sync)
        {
            if (mountUnit == null || mountUnit.NetworkId == 0UL)
            {
                return;
            }
            try
            {
                NetworkUnit netUnit = MultiplayerHelper.GetNetworkUnit(mountUnit.NetworkId);
                if (netUnit != null)
                {
                    netUnit.SyncTransforms(sync);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// True for a unit whose own Mount is attached and overrides input, the case most checks
        /// here call cavalry.
        /// </summary>
        internal static bool IsMountedOverrideRider(Unit unit)
        {
            if (unit == null)
            {
                return false;
            }
            Mount mount = unit.GetComponent<Mount>();
            return mount != null && mount.IsMounted && OverridesMountInput(mount);
        }

        /// <summary>
        /// Only a pure client observes, and only for mounted override riders it does not possess
        /// itself.
        /// </summary>
        internal static bool ShouldClientObserveViaMount(Unit unit)
        {
            if (!BoltNetwork.IsClient || BoltNetwork.IsServer || unit == null)
            {
                return false;
            }
            if (PossessionSync.IsUnitPossessedByLocalPlayer(unit))
            {
                return false;
            }
            return IsMountedOverrideRider(unit);
        }

        internal static bool IsLocallyControlledMount(Unit unit)
        {
            return unit != null && LocalControlledMountIds.Contains(unit.InstanceId);
        }

        /// <summary>联机下移交玩家的坐骑上仍连着原 AI 骑兵：需撤掉 AI 锁位但保留动画/本地 IK。</summary>
        internal static bool IsAiCoRiderOfLocalMount(Unit unit)
        {
            if (unit == null)
            {
                return false;
            }
            // Only AI riders qualify; any unit this machine possesses is excluded.
            if (IsLocallyPossessed(unit) || PossessionSync.IsUnitPossessedByLocalPlayer(unit))
            {
                return false;
            }
            Mount mount = unit.GetComponent<Mount>();
            if (mount == null || !mount.IsMounted || mount.OtherData == null)
            {
                return false;
            }
            return IsLocallyControlledMount(mount.OtherData.unit);
        }

        /// <summary>
        /// Leaves player-controlled and locally steered units alone; any other unit stops
        /// inheriting direction, faces from its root DirectionObject and may turn.
        /// </summary>
        internal static void RestoreIndependentCombatLook(Unit unit)
        {
            if (unit?.data == null || IsLocallyControlledMount(unit) || IsPlayerSteeredMount(unit)
                || IsLocallyPossessed(unit) || PossessionSync.IsUnitPossessedByLocalPlayer(unit))
            {
                return;
            }
            unit.data.unitToInheritDirectionFrom = null;
            DirectionObject direction = unit.transform.root.GetComponentInChildren<DirectionObject>();
            if (direction != null)
            {
                unit.data.characterForwardObject = direction.transform;
            }
            GeneralInput input = unit.GetComponentInChildren<GeneralInput>();
            if (input != null)
            {
                input.AllowRotationChange = true;
            }
        }

        /// <summary>
        /// Marks the rider released so no hook drives it, drops every per-rider and per-mount
        /// entry, and clears steering ids across the cluster. The host then restores AI and the
        /// client returns the units to replicas.
        /// </summary>
        internal static void RestoreAfterPossession(Unit rider)
        {
            if (rider == null)
            {
                return;
            }
            ReleasedRiders.Add(rider.InstanceId);
            ClientObserverRiders.Remove(rider.InstanceId);
            RemoteMountLook.Remove(rider.InstanceId);
            RemoteMountInput.Remove(rider.InstanceId);
            LastMountLookSend.Remove(rider.InstanceId);
            HostClientSteeredRiders.Remove(rider.InstanceId);
            DismountHandledRiders.Remove(rider.InstanceId);
            SoftLinkArmedIds.Remove(rider.InstanceId);
            CollectCavalryCluster(rider, ClusterBuf);
            ClearSteeredIds(ClusterBuf);
            Unit mountUnit = GetMountUnitFromRider(rider);
            if (mountUnit != null)
            {
                RemoteMountLook.Remove(mountUnit.InstanceId);
                RemoteMountInput.Remove(mountUnit.InstanceId);
                HostClientSteeredRiders.Remove(mountUnit.InstanceId);
                DismountHandledRiders.Remove(mountUnit.InstanceId);
            }
            Mount rawMount = rider.GetComponent<Mount>();
            if (BoltNetwork.IsServer)
            {
                RestoreHostCavalryAfterPossession(rider, mountUnit, rawMount);
            }
            else
            {
                RestoreClientObserver(rider, mountUnit);
            }
        }

        /// <summary>
        /// Unfreezes rider, mount unit and cluster, zeroes their look intent and restores AI,
        /// skipping any member another player possesses. Cluster members that have their own Mount
        /// are allowed to turn.
        /// </summary>
        private static void RestoreHostCavalryAfterPossession(Unit rider, Unit mountUnit, Mount mount)
        {
            if (!IsOtherPossessedUnit(rider, rider))
            {
                UnfreezePossessedRigs(rider);
                try { rider.UnfreezeBody(); } catch { }
            }
            if (mountUnit != null && !IsOtherPossessedUnit(mountUnit, rider))
            {
                UnfreezePossessedRigs(mountUnit);
                try { mountUnit.UnfreezeBody(); } catch { }
            }
            if (rider != null && rider.data != null && !IsOtherPossessedUnit(rider, rider))
            {
                rider.data.lookDirectionIntent = Vector3.zero;
            }
            if (!IsOtherPossessedUnit(rider, rider))
            {
                RestoreUnitAi(rider, true, rider);
            }
            CollectCavalryCluster(rider, ClusterBuf);
            for (int i = 0; i < ClusterBuf.Count; i++)
            {
                Unit unit = ClusterBuf[i];
                if (unit == null || ReferenceEquals(unit, rider) || IsOtherPossessedUnit(unit, rider))
                {
                    continue;
                }
                UnfreezePossessedRigs(unit);
                try { unit.UnfreezeBody(); } catch { }
                if (unit.data != null)
                {
                    unit.data.lookDirectionIntent = Vector3.zero;
                }
                RestoreUnitAi(unit, unit.GetComponent<Mount>() != null, rider);
            }
            // The attached mount also gets mount-style movement AI and an active local api unless
            // someone possesses it.
            if (mount != null && mount.IsMounted && !IsOtherPossessedUnit(mountUnit, rider))
            {
                RestoreMountMovementAi(mount);
                UnitAPI mountApi = GetMountApi(mount);
                if (mountApi != null && !mountApi.IsPossessed
                    && !IsOtherPossessedUnit(mountApi.GetComponent<Unit>(), rider))
                {
                    mountApi.SetIsRemotelyControlled(false);
                    mountApi.SetActive(true, false);
                }
            }
        }

        /// <summary>
        /// Turns a unit's AI back on and removes player input: GeneralInput loses control and
        /// remote mode, its direction becomes zero, and turning follows allowRiderTurn. Units
        /// possessed by someone other than exitingUnit are skipped.
        /// </summary>
        private static void RestoreUnitAi(Unit unit, bool allowRiderTurn, Unit exitingUnit = null)
        {
            if (unit == null || IsOtherPossessedUnit(unit, exitingUnit))
            {
                return;
            }
            try
            {
                unit.api?.SetIsRemotelyControlled(false);
                unit.api?.SetActive(true, false);
            }
            catch
            {
            }
            GeneralInput input = unit.GetComponentInChildren<GeneralInput>();
            if (input != null)
            {
                input.hasControl = false;
                input.SetIsRemotelyControlled(false);
                input.inputDirection = Vector3.zero;
                input.AllowRotationChange = allowRiderTurn;
            }
        }

        /// <summary>退附解除骑兵/坐骑刚体冻结，AI 才能在坐骑体系内正常行进。</summary>
        private static void UnfreezePossessedRigs(Unit unit)
        {
            if (unit?.data == null)
            {
                return;
            }
            if (unit.data.mainRig != null)
            {
                unit.data.mainRig.isKinematic = false;
                unit.data.mainRig.WakeUp();
            }
            if (unit.data.allRigs == null || unit.data.allRigs.AllRigs == null)
            {
                return;
            }
            // Every rigidbody in allRigs is made dynamic and woken, not just the main one.
            foreach (Rigidbody rb in unit.data.allRigs.AllRigs)
            {
                if (rb == null)
                {
                    continue;
                }
                rb.isKinematic = false;
                rb.WakeUp();
            }
        }

        internal static bool IsClientCavalryObserver(int unitInstanceId)
        {
            return ClientObserverRiders.Contains(unitInstanceId);
        }

        /// <summary>
        /// Only a pure client marks riders it does not possess; AI is switched off for the whole
        /// cluster at once.
        /// </summary>
        internal static void PrepareClientObserver(Unit rider)
        {
            if (rider == null)
            {
                return;
            }
            if (!BoltNetwork.IsClient || BoltNetwork.IsServer || IsLocallyPossessed(rider))
            {
                return;
            }
            ClientObserverRiders.Add(rider.InstanceId);
            ApplyObservedPossessionAiOff(rider);
        }

        /// <summary>
        /// Never true for units this machine possesses. Otherwise true for marked observer riders,
        /// or on a pure client for any mounted override rider someone possesses.
        /// </summary>
        private static bool IsObservingRemoteCavalry(Unit rider)
        {
            if (rider == null)
            {
                return false;
            }
            if (IsLocallyPossessed(rider) || PossessionSync.IsUnitPossessedByLocalPlayer(rider))
            {
                return false;
            }
            if (ClientObserverRiders.Contains(rider.InstanceId))
            {
                return true;
            }
            return BoltNetwork.IsClient && !BoltNetwork.IsServer
                && PossessionSync.IsUnitPossessedByAnyone(rider)
                && IsMountedOverrideRider(rider);
        }

        private static void ApplyObservedPossessionAiOff(Unit rider)
        {
            if (rider == null)
            {
                return;
            }
            CollectCavalryCluster(rider, ClusterBuf);
            for (int i = 0; i < ClusterBuf.Count; i++)
            {
                ApplyObservedUnitAiOff(ClusterBuf[i]);
            }
        }

        /// <summary>
        /// Puts one unit in replica mode: remote inactive AI, no input control, and no AI target.
        /// </summary>
        private static void ApplyObservedUnitAiOff(Unit unit)
        {
            if (unit == null)
            {
                return;
            }
            try
            {
                unit.api?.SetIsRemotelyControlled(true);
                unit.api?.SetActive(false, false);
            }
            catch
            {
            }
            GeneralInput input = unit.GetComponentInChildren<GeneralInput>();
            if (input != null)
            {
                input.hasControl = false;
            }
            if (unit.data != null)
            {
                unit.data.targetMainRig = null;
                unit.data.targetData = null;
            }
        }

        /// <summary>
        /// Reads the facing of the mount unit, or of the unit itself when it holds riders or is a
        /// charge mount. Sources are tried in order: main rigidbody forward, input direction,
        /// forward object. The result is flattened and normalized, and false means none gave a
        /// horizontal direction.
        /// </summary>
        internal static bool TryGetObservedCavalryLook(Unit unit, out Vector3 dir)
        {
            dir = Vector3.zero;
            if (unit == null)
            {
                return false;
            }
            Unit mountUnit = GetMountUnitFromRider(unit);
            if (mountUnit == null && unit.GetComponent<RiderHolder>() != null)
            {
                mountUnit = unit;
            }
            if (mountUnit == null && !IsMountedOverrideRider(unit) && !IsChargeMountBody(unit))
            {
                return false;
            }
            DataHandler data = mountUnit != null ? mountUnit.data : unit.data;
            if (data == null)
            {
                return false;
            }
            if (data.mainRig != null)
            {
                dir = data.mainRig.transform.forward;
            }
            if (dir.sqrMagnitude < 0.0001f && data.input != null && data.input.Direction != null)
            {
                dir = data.input.Direction.forward;
            }
            if (dir.sqrMagnitude < 0.0001f && data.characterForwardObject != null)
            {
                dir = data.characterForwardObject.forward;
            }
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f)
            {
                return false;
            }
            dir.Normalize();
            return true;
        }

        internal static void PruneDeadLocalMountMembers(Unit rider)
        {
            if (rider == null)
            {
                return;
            }
            if (LocalRiderCluster.TryGetValue(rider.InstanceId, out List<Unit> cluster) && cluster != null)
            {
                // Iterates backwards so RemoveAt does not shift entries that are still to be
                // checked.
                for (int i = cluster.Count - 1; i >= 0; i--)
                {
                    Unit unit = cluster[i];
                    if (unit == null || (unit.data != null && unit.data.Dead))
                    {
                        ReleaseControlOfMountUnit(unit);
                        cluster.RemoveAt(i);
                    }
                }
            }
            if (LocalRiderMounts.TryGetValue(rider.InstanceId, out Unit legacy) && legacy != null
                && legacy.data != null && legacy.data.Dead)
            {
                ReleaseControlOfMountUnit(legacy);
                LocalRiderMounts.Remove(rider.InstanceId);
            }
        }

        internal static void RestoreClientObserver(Unit rider)
        {
            RestoreClientObserver(rider, null);
        }

        /// <summary>
        /// On the host only the observer mark is cleared. On a client the cluster is collected
        /// first, then the rider, the given mount unit and each other member return to replica
        /// mode; a null rider gives an empty cluster, so only the mount unit is restored.
        /// </summary>
        internal static void RestoreClientObserver(Unit rider, Unit mountUnit)
        {
            if (rider == null && mountUnit == null)
            {
                return;
            }
            if (rider != null)
            {
                ClientObserverRiders.Remove(rider.InstanceId);
            }
            if (BoltNetwork.IsServer)
            {
                return;
            }
            CollectCavalryCluster(rider, ClusterBuf);
            RestoreClientUnitReplica(rider);
            if (mountUnit != null)
            {
                RestoreClientUnitReplica(mountUnit);
            }
            for (int i = 0; i < ClusterBuf.Count; i++)
            {
                Unit unit = ClusterBuf[i];
                if (unit == null || (rider != null && ReferenceEquals(unit, rider)))
                {
                    continue;
                }
                RestoreClientUnitReplica(unit);
            }
        }

        /// <summary>
        /// Dead units go to LinkedPossessionSync. Living ones get transform sync through both the
        /// unit and its network unit, remote inactive AI, no input, and a kinematic main rig when
        /// their data asks for it.
        /// </summary>
        private static void RestoreClientUnitReplica(Unit unit)
        {
            if (unit == null)
            {
                return;
            }
            if (unit.data != null && unit.data.Dead)
            {
                LinkedPossessionSync.ReleaseDeadClusterMember(unit);
                return;
            }
            try { unit.SetEnableSyncTransforms(true); } catch { }
            SetUnitNetworkTransformSync(unit, true);
            try
            {
                unit.api?.SetIsRemotelyControlled(true);
                unit.api?.SetActive(false, false);
            }
            catch
            {
            }
            GeneralInput input = unit.GetComponentInChildren<GeneralInput>();
            if (input != null)
            {
                input.hasControl = false;
                input.inputDirection = Vector3.zero;
            }
            if (unit.data != null && unit.data.setMainRigKinematic && unit.data.mainRig != null)
            {
                unit.data.mainRig.isKinematic = true;
            }
        }

        private static void SetUnitNetworkTransformSync(Unit unit, bool sync)
        {
            if (unit == null || unit.NetworkId == 0UL)
            {
                return;
            }
            try
            {
                NetworkUnit netUnit = MultiplayerHelper.GetNetworkUnit(unit.NetworkId);
                if (netUnit != null)
                {
                    netUnit.SyncTransforms(sync);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// True for mounted override riders and for charge-mount bodies, the units whose look is
        /// kept.
        /// </summary>
        internal static bool ShouldPreserveMountLook(Unit unit)
        {
            if (unit == null)
            {
                return false;
            }
            Mount mount = unit.GetComponent<Mount>();
            if (mount != null && mount.IsMounted && OverridesMountInput(mount))
            {
                return true;
            }
            return IsChargeMountBody(unit);
        }

        /// <summary>
        /// A charge-mount body is a unit that has no Mount itself but carries, through its
        /// RiderHolder, an attached override rider, or that has a possessed rider found through
        /// tracked mounts. Tank units are never counted.
        /// </summary>
        internal static bool IsChargeMountBody(Unit unit)
        {
            if (unit == null)
            {
                return false;
            }
            if (TankPossessionSync.IsTankUnit(unit))
            {
                return false;
            }
            // 骑手已给出交接清下马/Fall 后，杆体 Mount 单元也不再是坐骑本体（否则会带着原 PNU/Owner 再附身一次 → 骑兵+杆体错乱）
            if (DismountHandledRiders.Contains(unit.InstanceId))
            {
                return false;
            }
            if (unit.GetComponent<Mount>() != null)
            {
                return false;
            }
            RiderHolder holder = unit.GetComponent<RiderHolder>();
            if (holder?.riders == null)
            {
                return false;
            }
            for (int i = 0; i < holder.riders.Count; i++)
            {
                GameObject riderObj = holder.riders[i];
                if (riderObj == null)
                {
                    continue;
                }
                Mount riderMount = riderObj.GetComponent<Mount>();
                if (riderMount != null && riderMount.IsMounted && OverridesMountInput(riderMount))
                {
                    return true;
                }
            }
            return IsMountOfPossessedRider(unit);
        }

        /// <summary>
        /// True when the rider sitting on this mount unit is possessed here, steered by client
        /// events, or possessed by anyone.
        /// </summary>
        private static bool IsPossessedChargeMount(Unit mountUnit)
        {
            Mount mount = GetMountForUnit(mountUnit);
            if (mount == null)
            {
                return false;
            }
            Unit rider = mount.GetComponent<Unit>();
            return rider != null && (IsLocallyPossessed(rider)
                || HostClientSteeredRiders.Contains(rider.InstanceId)
                || PossessionSync.IsUnitPossessedByAnyone(rider));
        }

        /// <summary>
        /// Host only: true for a mounted override rider the host does not possess itself, the case
        /// where both hooks remove the possessor network unit binding.
        /// </summary>
        internal static bool ShouldSkipPossessorPnuBind(Unit unit)
        {
            if (!BoltNetwork.IsRunning || !BoltNetwork.IsServer)
            {
                return false;
            }
            if (!IsMountedOverrideRider(unit))
            {
                return false;
            }
            return !IsLocallyPossessed(unit);
        }

        /// <summary>
        /// Move source order: local rider input, then stored remote input. Then, only with a
        /// MountPos using overrideInputFull and a rider not steered by client events, the rider's
        /// raw input; otherwise nothing is written.
        /// </summary>
        private static void ApplyPossessedMountMove(DataHandler mountData, Unit rider,
            GeneralInput riderInput, MountPos pos)
        {
            if (mountData?.input == null)
            {
                return;
            }
            Vector3 move;
            if (IsLocallyPossessed(rider) && riderInput != null)
            {
                move = riderInput.inputDirection;
            }
            else if (!TryGetRemoteMountInput(rider, out move))
            {
                if ((rider != null && HostClientSteeredRiders.Contains(rider.InstanceId))
                    || pos == null || !pos.overrideInputFull || riderInput == null)
                {
                    return;
                }
                move = riderInput.inputDirection;
            }
            // stock 先把 localX/localZ 映射到世界坐标 mountData.inputDirection，再经 rb.rotation 转回本地。
            // 这里直接写入坐骑局部输入，避免二次坐标系转换。
            ApplyMountMoveVectors(mountData, move);
            if (riderInput != null && BoltNetwork.IsServer && !IsLocallyPossessed(rider))
            {
                // overrideInputFull 直写 input.inputDirection，远端骑兵不可用
                riderInput.hasControl = false;
                riderInput.inputDirection = Vector3.zero;
            }
        }

        /// <summary>inputDirection 必须是坐骑局部坐标（角色前方=+Z）；MovementHandler 会按 rb.rotation
        /// 转回本地 velocity 再再乘 characterForwardObject。contextualMovementDirection 若仍是世界系，
        /// 骑兵待机等分支会 Slerp 世界系矢量，表现为「按前进键坐骑先转错方向」。</summary>
        private static void ApplyMountMoveVectors(DataHandler mountData, Vector3 localMove)
        {
            if (mountData?.input == null)
            {
                return;
            }
            mountData.input.inputDirection = localMove;
            // The anchor is the mount's forward object, or its input Direction when that is
            // missing; without an anchor or grounded direction object only inputDirection is set.
            Transform anchor = mountData.characterForwardObject != null
                ? mountData.characterForwardObject
                : mountData.input.Direction != null ? mountData.input.Direction : null;
            if (mountData.groundedMovementDirectionObject == null || anchor == null)
            {
                return;
            }
            if (localMove.sqrMagnitude < 0.0001f)
            {
                mountData.groundedMovementDirectionObject.rotation = anchor.rotation;
                return;
            }
            // Example: anchor yawed 90 degrees faces +X, so local (0,0,1) becomes world (1,0,0).
            // The rotation's right is (0,0,-1), and Cross with up (0,1,0) gives (1,0,0) again on
            // flat ground; on a slope the groundNormal tilts that result along the surface.
            Vector3 worldTarget = anchor.TransformDirection(new Vector3(localMove.x, 0f, localMove.z));
            worldTarget.y = 0f;
            if (worldTarget.sqrMagnitude < 0.0001f)
            {
                mountData.groundedMovementDirectionObject.rotation = anchor.rotation;
                return;
            }
            mountData.groundedMovementDirectionObject.rotation = Quaternion.LookRotation(worldTarget.normalized);
            // A groundNormal with squared length up to 0.01 counts as missing, and world up is
            // used instead.
            Vector3 terrainUp = mountData.groundNormal.sqrMagnitude > 0.01f
                ? mountData.groundNormal : Vector3.up;
            Vector3 terrainRight = Vector3.Cross(mountData.groundedMovementDirectionObject.right, terrainUp);
            if (terrainRight.sqrMagnitude > 0.0001f)
            {
                mountData.groundedMovementDirectionObject.rotation = Quaternion.LookRotation(terrainRight);
            }
        }

        /// <summary>
        /// The mount keeps input control only while its rider is possessed here; no MountPos is
        /// passed, so unresolved input leaves the mount unchanged.
        /// </summary>
        private static void KeepMountInput(DataHandler mountData, Unit rider)
        {
            if (mountData?.input == null)
            {
                return;
            }
            mountData.input.hasControl = rider != null && IsLocallyPossessed(rider);
            ApplyPossessedMountMove(mountData, rider,
                rider != null ? rider.GetComponentInChildren<GeneralInput>() : null, null);
        }

        internal static void ApplyRemoteMountLook(Unit unit, Vector3 dir)
        {
            // Zero worldPos is below ApplyRemoteBodyPose's threshold, and packedMove defaults to
            // 0, which unpacks as absent, so only look and any stored input are used.
            ApplyRemoteMountControl(unit, dir, Vector3.zero);
        }

        /// <summary>
        /// Host only. A target with squared length under 0.01, within 0.1 of the origin, counts as
        /// absent. A squared gap over 40000, more than 200 units, teleports the body; smaller gaps
        /// use MovePosition so physics interpolates.
        /// </summary>
        internal static void ApplyRemoteBodyPose(Unit unit, Vector3 pos)
        {
            if (BoltNetwork.IsServer && unit?.data?.mainRig != null && pos.sqrMagnitude >= 0.01f)
            {
                Rigidbody rb = unit.data.mainRig;
                if (rb.isKinematic) rb.isKinematic = false;
                Vector3 cur = rb.position;
                if ((pos - cur).sqrMagnitude > 40000f)
                    rb.position = pos;
                else
                    rb.MovePosition(pos);
            }
        }

        /// <summary>
        /// Applies a received control event: resolves the driven rider, refuses dismounted,
        /// released or unmounted units, then stores and applies look and move to the whole cluster,
        /// moves the body and disables mount AI.
        /// </summary>
        internal static void ApplyRemoteMountControl(Unit unit, Vector3 dir, Vector3 worldPos, int packedMove = 0)
        {
            if (unit == null || DismountHandledRiders.Contains(unit.InstanceId))
            {
                return;
            }
            Unit rider = ResolvePossessedRider(unit);
            if (rider != null)
            {
                if (DismountHandledRiders.Contains(rider.InstanceId)
                    || ReleasedRiders.Contains(rider.InstanceId))
                {
                    return;
                }
            }
            Mount mount = rider != null ? rider.GetComponent<Mount>() : unit.GetComponent<Mount>();
            if (mount != null && !mount.IsMounted)
            {
                return;
            }
            if (rider == null && !IsMountedOverrideRider(unit) && !IsChargeMountBody(unit))
            {
                return;
            }
            Vector3 move;
            // A packed value from the event wins; otherwise the last stored input for the rider or
            // unit is reused, and zero is used when none exists.
            if (TryUnpackMountInput(packedMove, out Vector3 unpacked))
            {
                move = unpacked;
            }
            else if (!TryGetRemoteMountInput(rider ?? unit, out move))
            {
                move = Vector3.zero;
            }
            dir.y = 0f;
            Vector3 look = Vector3.zero;
            if (dir.sqrMagnitude > 0.0001f)
            {
                look = dir.normalized;
            }
            // Marking the rider steered makes ShouldDrivePossessedMountLook true for it, so
            // MountUpdatePostfix keeps applying these values between events.
            if (rider != null)
            {
                HostClientSteeredRiders.Add(rider.InstanceId);
                if (look.sqrMagnitude > 0.0001f)
                {
                    RemoteMountLook[rider.InstanceId] = look;
                }
                RemoteMountInput[rider.InstanceId] = move;
            }
            // Look and input are stored under every member id, steerable or not, so
            // TryGetRemoteMountLook and TryGetRemoteMountInput succeed from either the rider or
            // the mount unit.
            CollectCavalryCluster(rider ?? unit, ClusterBuf);
            for (int i = 0; i < ClusterBuf.Count; i++)
            {
                Unit mountUnit = ClusterBuf[i];
                if (mountUnit == null)
                {
                    continue;
                }
                if (look.sqrMagnitude > 0.0001f)
                {
                    RemoteMountLook[mountUnit.InstanceId] = look;
                }
                RemoteMountInput[mountUnit.InstanceId] = move;
                if (!IsSteerableMountUnit(mountUnit, rider))
                {
                    continue;
                }
                SteeredMountIds.Add(mountUnit.InstanceId);
                if (mountUnit.data != null)
                {
                    ApplyFacingToUnit(mountUnit, look);
                    ApplyMountMoveVectors(mountUnit.data, move);
                }
                DisableUnitLookMoveAi(mountUnit);
            }
            ApplyRemoteBodyPose(unit, worldPos);
            DisableMountAiForRider(rider ?? unit);
        }

        /// <summary>
        /// Each axis maps x*50+100 into 0..200, covering -2..2 in steps of 0.02, with X in the low
        /// byte and Z in the next. Example: (1,0,0.5) gives X=150, Z=125, so
        /// 150|(125&lt;&lt;8)=32150; no input gives 100|(100&lt;&lt;8)=25700.
        /// </summary>
        private static int PackMountInput(Vector3 input)
        {
            int X = Mathf.Clamp(Mathf.RoundToInt(input.x * 50f) + 100, 0, 200);
            int Z = Mathf.Clamp(Mathf.RoundToInt(input.z * 50f) + 100, 0, 200);
            return X | (Z << 8);
        }

        /// <summary>
        /// Reverses PackMountInput; 0, a negative value or a byte over 200 reads as no packed
        /// input. Example: 32150 gives X=150, Z=125, back to (1,0,0.5).
        /// </summary>
        private static bool TryUnpackMountInput(int packed, out Vector3 input)
        {
            int X = packed & 0xFF;
            int Z = (packed >> 8) & 0xFF;
            if (packed <= 0 || X > 200 || Z > 200)
            {
                input = Vector3.zero;
                return false;
            }
            input = new Vector3((X - 100) / 50f, 0f, (Z - 100) / 50f);
            return true;
        }

        /// <summary>
        /// The rider is the Unit on the Mount that GetMountForUnit finds for this mount unit.
        /// </summary>
        private static Unit GetRiderFromMountUnit(Unit mountUnit)
        {
            Mount mount = GetMountForUnit(mountUnit);
            return mount != null ? mount.GetComponent<Unit>() : null;
        }

        /// <summary>
        /// Tries the rider id, then its mount unit id; stored vectors with squared length at most
        /// 0.0001 are not accepted.
        /// </summary>
        private static bool TryGetRemoteMountLook(Unit rider, out Vector3 desired)
        {
            desired = Vector3.zero;
            if (rider == null)
            {
                return false;
            }
            if (RemoteMountLook.TryGetValue(rider.InstanceId, out desired) && desired.sqrMagnitude > 0.0001f)
            {
                return true;
            }
            Unit mountUnit = GetMountUnitFromRider(rider);
            if (mountUnit != null && RemoteMountLook.TryGetValue(mountUnit.InstanceId, out desired)
                && desired.sqrMagnitude > 0.0001f)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same lookup order as for look, but a stored zero counts as found and means stop.
        /// </summary>
        private static bool TryGetRemoteMountInput(Unit rider, out Vector3 move)
        {
            move = Vector3.zero;
            if (rider == null)
            {
                return false;
            }
            if (RemoteMountInput.TryGetValue(rider.InstanceId, out move))
            {
                return true;
            }
            Unit mountUnit = GetMountUnitFromRider(rider);
            if (mountUnit != null && RemoteMountInput.TryGetValue(mountUnit.InstanceId, out move))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Client only, and only for a mounted rider not already dismounted. After the throttle
        /// check the rider's event goes first, then one per steerable cluster member, all with the
        /// same look and input; exceptions stop the rest silently.
        /// </summary>
        private static void SendMountControlToHost(Unit rider, Vector3 forward, Vector3 input)
        {
            if (!BoltNetwork.IsRunning || !BoltNetwork.IsClient
                || rider == null || DismountHandledRiders.Contains(rider.InstanceId))
            {
                return;
            }
            Mount mount = rider.GetComponent<Mount>();
            if (mount == null || !mount.IsMounted)
            {
                return;
            }
            forward.y = 0f;
            int unitId = rider.InstanceId;
            float now = Time.time;
            if (LastMountLookSend.TryGetValue(unitId, out float lastSend)
                && now - lastSend < MountLookSendInterval)
            {
                return;
            }
            LastMountLookSend[unitId] = now;
            try
            {
                SendControlEvent(rider, forward, input);
                CollectCavalryCluster(rider, ClusterBuf);
                for (int i = 0; i < ClusterBuf.Count; i++)
                {
                    Unit mountUnit = ClusterBuf[i];
                    if (mountUnit == null || ReferenceEquals(mountUnit, rider))
                    {
                        continue;
                    }
                    if (!IsSteerableMountUnit(mountUnit, rider))
                    {
                        continue;
                    }
                    SendControlEvent(mountUnit, forward, input);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The event carries the mount-look code in ForceWeapon, the normalized flat look, or
        /// forward when it is too short, in ForceDirection, the main rigidbody position in
        /// Position, and packed move input in TargetUnitSmallNetworkId.
        /// </summary>
        private static void SendControlEvent(Unit unit, Vector3 forward, Vector3 input)
        {
            if (unit == null || unit.NetworkId == 0UL)
            {
                return;
            }
            NetworkUnit netUnit = MultiplayerHelper.GetNetworkUnit(unit.NetworkId);
            if (netUnit?.entity == null || !netUnit.entity.IsAttached)
            {
                return;
            }
            UnitAttackEvent atk = UnitAttackEvent.Create(netUnit.entity);
            if (atk == null)
            {
                return;
            }
            atk.ForceWeapon = MountLookForceWeapon;
            atk.ForceDirection = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
            atk.Position = unit.data?.mainRig != null ? unit.data.mainRig.position : Vector3.zero;
            atk.TargetUnitSmallNetworkId = PackMountInput(input);
            atk.Send();
        }

        /// <summary>
        /// A finite positive breakForce on the MountPos makes a soft link, and every joint gets
        /// that force and torque limit. Otherwise joints become unbreakable, and the soft link is
        /// armed afterwards.
        /// </summary>
        private static void LockPossessedMountJoints(Mount mount)
        {
            if (mount?.joints == null)
            {
                return;
            }
            MountPos pos = GetMountPos(mount);
            bool useSoftLink = pos != null && pos.breakForce > 0f && !float.IsInfinity(pos.breakForce);
            for (int i = 0; i < mount.joints.Length; i++)
            {
                if (mount.joints[i] == null)
                {
                    continue;
                }
                if (useSoftLink)
                {
                    mount.joints[i].breakForce = pos.breakForce;
                    mount.joints[i].breakTorque = pos.breakForce;
                }
                else
                {
                    mount.joints[i].breakForce = float.PositiveInfinity;
                    mount.joints[i].breakTorque = float.PositiveInfinity;
                }
            }
            ArmSoftLinkIfNeeded(mount);
        }

        private static bool IsSoftMountLink(Mount mount)
        {
            MountPos pos = GetMountPos(mount);
            return pos != null && pos.breakForce > 0f && !float.IsInfinity(pos.breakForce);
        }

        /// <summary>
        /// Unity destroys a joint whose limit is exceeded, and destroyed components compare equal
        /// to null, so no remaining non-null joint means every link broke.
        /// </summary>
        private static bool HasLivingMountJoint(Mount mount)
        {
            ConfigurableJoint[] joints = mount?.joints;
            if (joints == null)
            {
                return false;
            }
            for (int i = 0; i < joints.Length; i++)
            {
                if (joints[i] != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Arming happens only while at least one joint exists, so a soft link that never had
        /// joints is not read as broken later.
        /// </summary>
        private static void ArmSoftLinkIfNeeded(Mount mount)
        {
            if (mount == null || !mount.IsMounted || !IsSoftMountLink(mount))
            {
                return;
            }
            Unit rider = mount.GetComponent<Unit>();
            if (rider != null && HasLivingMountJoint(mount))
            {
                SoftLinkArmedIds.Add(rider.InstanceId);
            }
        }

        /// <summary>
        /// Broken means an armed, attached soft link whose joints are all gone.
        /// </summary>
        private static bool SoftLinkBroken(Mount mount)
        {
            if (mount == null || !mount.IsMounted || !IsSoftMountLink(mount))
            {
                return false;
            }
            Unit rider = mount.GetComponent<Unit>();
            if (rider == null || !SoftLinkArmedIds.Contains(rider.InstanceId))
            {
                return false;
            }
            return !HasLivingMountJoint(mount);
        }

        /// <summary>
        /// A client reports to the host before calling Fall. FallPrefix allows it because
        /// SoftLinkBroken is true, and the later report from FallPostfix for the same ids falls
        /// within DismountSendInterval and is not sent.
        /// </summary>
        private static void TryFallFromSoftLink(Mount mount)
        {
            if (mount == null || !mount.IsMounted)
            {
                return;
            }
            if (BoltNetwork.IsClient && !BoltNetwork.IsServer && !_applyingHostDismount)
            {
                SendDismountToHost(mount.GetComponent<Unit>(),
                    mount.OtherData != null ? mount.OtherData.unit : null);
            }
            try
            {
                mount.Fall();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The list is cleared first, and rider and mount unit are added even when the cluster walk
        /// misses them.
        /// </summary>
        private static void SnapshotUnlinkTargets(Mount mount)
        {
            UnlinkSnapshot.Clear();
            if (mount == null)
            {
                return;
            }
            Unit rider = mount.GetComponent<Unit>();
            Unit mountPart = mount.OtherData != null ? mount.OtherData.unit : null;
            CollectCavalryCluster(rider ?? mountPart, ClusterBuf);
            for (int i = 0; i < ClusterBuf.Count; i++)
            {
                if (ClusterBuf[i] != null)
                {
                    UnlinkSnapshot.Add(ClusterBuf[i]);
                }
            }
            if (rider != null && !UnlinkSnapshot.Contains(rider))
            {
                UnlinkSnapshot.Add(rider);
            }
            if (mountPart != null && !UnlinkSnapshot.Contains(mountPart))
            {
                UnlinkSnapshot.Add(mountPart);
            }
        }

        /// <summary>
        /// One fresh id set per broadcast stops duplicate events. The snapshot is used when
        /// present, else a live cluster walk, and is cleared afterwards even on error.
        /// </summary>
        private static void SendHostDismountToClients(Unit rider, Unit mountUnit)
        {
            if (!BoltNetwork.IsServer)
            {
                return;
            }
            try
            {
                HashSet<int> sent = new HashSet<int>();
                SendDismountEvent(rider, sent);
                SendDismountEvent(mountUnit, sent);
                if (UnlinkSnapshot.Count > 0)
                {
                    for (int i = 0; i < UnlinkSnapshot.Count; i++)
                    {
                        SendDismountEvent(UnlinkSnapshot[i], sent);
                    }
                }
                else
                {
                    CollectCavalryCluster(rider ?? mountUnit, ClusterBuf);
                    for (int i = 0; i < ClusterBuf.Count; i++)
                    {
                        SendDismountEvent(ClusterBuf[i], sent);
                    }
                }
            }
            catch
            {
            }
            UnlinkSnapshot.Clear();
        }

        /// <summary>
        /// The first event is sent through a locally possessed cluster member's entity but names
        /// the seed, so it goes through an entity this client owns; rider and mount unit follow,
        /// with duplicates dropped.
        /// </summary>
        private static void SendDismountToHost(Unit rider, Unit mountUnit)
        {
            if (!BoltNetwork.IsClient || BoltNetwork.IsServer)
            {
                return;
            }
            try
            {
                HashSet<int> sent = new HashSet<int>();
                Unit seed = rider ?? mountUnit;
                SendDismountEvent(FindLocalEventSeed(seed), sent, seed);
                SendDismountEvent(rider, sent);
                SendDismountEvent(mountUnit, sent);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the unit if possessed here, else the first locally possessed cluster member,
        /// else the unit.
        /// </summary>
        private static Unit FindLocalEventSeed(Unit unit)
        {
            if (IsLocallyPossessed(unit))
            {
                return unit;
            }
            CollectCavalryCluster(unit, ClusterBuf);
            for (int i = 0; i < ClusterBuf.Count; i++)
            {
                Unit member = ClusterBuf[i];
                if (IsLocallyPossessed(member))
                {
                    return member;
                }
            }
            return unit;
        }

        /// <summary>
        /// refUnit is the unit the event names by SmallNetworkId, and unit is the preferred sender.
        /// Events are skipped for ids already sent in this batch and, on a client, for ids sent
        /// within 0.15 seconds. The sender falls back from unit to refUnit to any attached entity.
        /// </summary>
        private static void SendDismountEvent(Unit unit, HashSet<int> sent, Unit target = null)
        {
            Unit refUnit = target ?? unit;
            if (refUnit == null)
            {
                return;
            }
            int instanceId = refUnit.InstanceId;
            if (instanceId != 0 && sent != null && sent.Contains(instanceId))
            {
                return;
            }
            bool isClient = BoltNetwork.IsClient && !BoltNetwork.IsServer;
            float now = Time.time;
            if (isClient && instanceId != 0
                && LastDismountSend.TryGetValue(instanceId, out float lastSend)
                && now - lastSend < DismountSendInterval)
            {
                return;
            }
            BoltEntity entity = GetSendableEntity(unit != null ? unit : refUnit);
            if (entity == null)
            {
                entity = GetSendableEntity(refUnit);
            }
            if (entity == null)
            {
                entity = FindAnySendableEntity();
            }
            if (entity == null)
            {
                return;
            }
            UnitAttackEvent evt = UnitAttackEvent.Create(entity);
            if (evt != null)
            {
                evt.ForceWeapon = MountDismountForceWeapon;
                evt.TargetUnitSmallNetworkId = (int)refUnit.SmallNetworkId;
                evt.Send();
                // Only a created event is recorded, so a failed Create leaves the id free to be
                // sent again.
                if (instanceId != 0)
                {
                    sent?.Add(instanceId);
                    LastDismountSend[instanceId] = now;
                }
            }
        }

        /// <summary>
        /// An entity is sendable when the unit has a network id and the entity is attached and not
        /// frozen.
        /// </summary>
        private static BoltEntity GetSendableEntity(Unit unit)
        {
            if (unit == null || unit.NetworkId == 0UL)
            {
                return null;
            }
            NetworkUnit netUnit = MultiplayerHelper.GetNetworkUnit(unit.NetworkId);
            if (netUnit?.entity == null || !netUnit.entity.IsAttached || netUnit.entity.IsFrozen)
            {
                return null;
            }
            return netUnit.entity;
        }

        /// <summary>
        /// Returns the first attached, unfrozen entity, or null when enumeration fails.
        /// </summary>
        private static BoltEntity FindAnySendableEntity()
        {
            try
            {
                foreach (BoltEntity entity in BoltNetwork.Entities)
                {
                    if (entity != null && entity.IsAttached && !entity.IsFrozen)
                    {
                        return entity;
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Nonzero positive ids are cast to ushort for the network units manager; lookup errors
        /// give null.
        /// </summary>
        private static Unit FindUnitBySmallNetworkId(int smallNetworkId)
        {
            if (smallNetworkId <= 0)
            {
                return null;
            }
            try
            {
                TFBGames.INetworkUnitsManager mgr = ServiceLocator.GetService<TFBGames.INetworkUnitsManager>();
                return mgr?.GetUnitBySmallNetworkId((ushort)smallNetworkId);
            }
            catch
            {
            }
            return null;
        }

        internal static void ApplyHostDismount(Unit unit, int smallNetworkId = 0)
        {
            ApplyRemoteDismount(unit, false, smallNetworkId);
        }

        /// <summary>
        /// The unit named by SmallNetworkId replaces the event's unit when found. The Mount is
        /// taken from the unit or from tracked mounts, and the mount unit is captured before Fall
        /// clears the link.
        /// </summary>
        internal static void ApplyRemoteDismount(Unit unit, bool fromClient, int smallNetworkId = 0)
        {
            if (_applyingHostDismount)
            {
                return;
            }
            Unit sameInstanceUnit = FindUnitBySmallNetworkId(smallNetworkId);
            if (sameInstanceUnit != null)
            {
                unit = sameInstanceUnit;
            }
            if (unit == null)
            {
                return;
            }
            Mount mount = unit.GetComponent<Mount>();
            if (mount == null)
            {
                mount = GetMountForUnit(unit);
            }
            Unit rider = mount != null ? mount.GetComponent<Unit>()
                : unit.GetComponent<Mount>() != null ? unit : GetRiderFromMountUnit(unit);
            Unit previousMountUnit = mount != null && mount.OtherData != null
                ? mount.OtherData.unit : GetMountUnitFromRider(rider ?? unit);
            // 下马是对称断连：谁收到/发起都必须把整簇可能断开的 Mount 链式事件送往对端；
            // 否则客户端下马时只断种子一层，远端会让未断臂膀继续挂着。
            if (BoltNetwork.IsServer && mount != null && mount.IsMounted)
            {
                SnapshotUnlinkTargets(mount);
            }
            // Already unmounted: cleanup runs directly and the host still broadcasts, since no
            // Fall hooks will fire.
            if (mount == null || !mount.IsMounted)
            {
                HandlePossessedDismount(rider ?? unit, previousMountUnit);
                if (BoltNetwork.IsServer)
                {
                    SendHostDismountToClients(rider ?? unit, previousMountUnit);
                }
                return;
            }
            // The flag is reset in finally so an exception from Fall cannot leave later dismounts
            // blocked.
            _applyingHostDismount = true;
            try
            {
                mount.Fall();
            }
            catch
            {
            }
            finally
            {
                _applyingHostDismount = false;
            }
            if (BoltNetwork.IsServer)
            {
                SendHostDismountToClients(rider ?? unit, previousMountUnit);
            }
        }

        private static void DisableMountAiForRider(Unit rider)
        {
            Mount mount = rider != null ? rider.GetComponent<Mount>() : null;
            if (mount != null && mount.IsMounted)
            {
                DisableMountAi(mount);
            }
        }

        /// <summary>
        /// For override mounts, an unpossessed mount api is switched to active local control and
        /// the Mount's inputChanged flag is set.
        /// </summary>
        private static void DisableMountAi(Mount mount)
        {
            if (mount == null || !OverridesMountInput(mount))
            {
                return;
            }
            UnitAPI mountApi = GetMountApi(mount);
            if (mountApi != null && !mountApi.IsPossessed)
            {
                mountApi.SetIsRemotelyControlled(false);
                mountApi.SetActive(true, false);
            }
            mount.inputChanged = true;
        }

        /// <summary>
        /// Dismounted ids never count; local or steered marks count at once; otherwise the attached
        /// override Mount's rider must be driven here.
        /// </summary>
        internal static bool IsPlayerSteeredMount(Unit mountUnit)
        {
            if (mountUnit == null)
            {
                return false;
            }
            if (DismountHandledRiders.Contains(mountUnit.InstanceId))
            {
                return false;
            }
            if (LocalControlledMountIds.Contains(mountUnit.InstanceId))
            {
                return true;
            }
            if (SteeredMountIds.Contains(mountUnit.InstanceId))
            {
                return true;
            }
            Mount mount = GetMountForUnit(mountUnit);
            if (mount == null || !mount.IsMounted || !OverridesMountInput(mount))
            {
                return false;
            }
            return ShouldDrivePossessedMountLook(mount.GetComponent<Unit>());
        }

        /// <summary>
        /// Prefers the Mount's own api reference, then the UnitAPI above the mount data.
        /// </summary>
        private static UnitAPI GetMountApi(Mount mount)
        {
            if (mount == null)
            {
                return null;
            }
            UnitAPI api = mount.o_unitApi;
            if (api == null && mount.OtherData != null)
            {
                api = mount.OtherData.GetComponentInParent<UnitAPI>();
            }
            return api;
        }

        private static MountPos GetMountPos(Mount mount)
        {
            return mount?.myMountPos;
        }

        /// <summary>
        /// True when the Mount's MountPos overrides either the input direction or the full input.
        /// </summary>
        private static bool OverridesMountInput(Mount mount)
        {
            MountPos pos = GetMountPos(mount);
            return pos != null && (pos.overrideInputDirection || pos.overrideInputFull);
        }

        /// <summary>
        /// Possessed through this machine's api or by the local player according to PossessionSync.
        /// </summary>
        private static bool IsLocallyPossessed(Unit rider)
        {
            if (rider == null)
            {
                return false;
            }
            if (rider.api != null && rider.api.IsPossessed)
            {
                return true;
            }
            if (PossessionSync.IsUnitPossessedByLocalPlayer(rider))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the game's MainCam, else Unity's main camera. A camera looking straight down or up
        /// flattens to zero and returns false, leaving identity.
        /// </summary>
        private static bool TryGetLocalLookRotation(out Quaternion look)
        {
            look = Quaternion.identity;
            Vector3 forwardDir = Vector3.zero;
            if (MainCam.instance != null)
            {
                forwardDir = MainCam.instance.transform.forward;
            }
            else if (Camera.main != null)
            {
                forwardDir = Camera.main.transform.forward;
            }
            forwardDir.y = 0f;
            if (forwardDir.sqrMagnitude < 0.0001f)
            {
                return false;
            }
            look = Quaternion.LookRotation(forwardDir.normalized);
            return true;
        }

        /// <summary>
        /// Tracked mounts are searched first for one attached to this mount unit; failing that, the
        /// first attached Mount among its holder's riders.
        /// </summary>
        private static Mount GetMountForUnit(Unit mountUnit)
        {
            if (mountUnit == null)
            {
                return null;
            }
            CleanupTrackedMounts();
            foreach (Mount m in TrackedMounts)
            {
                if (m == null || !m.IsMounted || m.OtherData == null)
                {
                    continue;
                }
                Unit otherUnit = m.OtherData.unit;
                if (otherUnit != null && otherUnit.InstanceId == mountUnit.InstanceId)
                {
                    return m;
                }
            }
            RiderHolder holder = mountUnit.GetComponent<RiderHolder>();
            if (holder?.riders == null)
            {
                return null;
            }
            for (int i = 0; i < holder.riders.Count; i++)
            {
                Mount rider = holder.riders[i] != null ? holder.riders[i].GetComponent<Mount>() : null;
                if (rider != null && rider.IsMounted)
                {
                    return rider;
                }
            }
            return null;
        }

        /// <summary>
        /// True when the rider attached to this mount unit is possessed here or by anyone.
        /// </summary>
        private static bool IsMountOfPossessedRider(Unit mountUnit)
        {
            Mount mount = GetMountForUnit(mountUnit);
            if (mount == null)
            {
                return false;
            }
            Unit rider = mount.GetComponent<Unit>();
            return rider != null && (IsLocallyPossessed(rider)
                || PossessionSync.IsUnitPossessedByAnyone(rider));
        }

        private static void CleanupTrackedMounts()
        {
            // Unity's overloaded null check also matches destroyed Mounts, so these are dropped
            // too.
            TrackedMounts.RemoveWhere(m => m == null);
        }
    }
}
