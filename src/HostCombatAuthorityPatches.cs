/*
 * Makes the host the only machine that really resolves combat in a Bolt multiplayer session, by
 * patching weapon, projectile, spawn and ECS methods with Harmony. On a client,
 * WeaponHandler.Attack is blocked, and for a locally possessed or dragged unit it becomes a
 * throttled UnitAttackEvent. The host's NetworkUnit.OnEvent prefix checks the target and the
 * cooldown, then runs the real Attack. A client prefix replays the host's broadcast with
 * ApplyingHostCombat set, which reopens the blocked path. Several sync packets share the same
 * event and are told apart by ForceWeapon codes, and cooldown state travels as a byte snapshot;
 * ApplyPatches must run before any of this takes effect.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Systems;
using Photon.Bolt;
using Photon.Bolt.Matchmaking;
using TFBGames;
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// 战斗执行权在主机：客机只打包攻击意图，主机用真实 WeaponHandler 开火。
    ///
    /// 执行顺序：
    /// ① 本地附身 WeaponHandler.Attack → 发 UnitAttackEvent
    /// ② 主机收到后补执行同一段 Attack（伤害结算、子弹生成走主机代码）
    /// ③ 主机再转发事件；客机按主机广播回放攻击
    ///
    /// 单机（不在多人房间 / 无 Bolt）时所有 Patch 直接放行。
    /// </summary>
    internal static class HostCombatAuthorityPatches
    {
        /// <summary>
        /// Codes written into UnitAttackEvent.ForceWeapon in place of a real hand, so one event
        /// type can carry sync packets. Both OnEvent prefixes branch on these codes before treating
        /// an event as an attack: 124 carries a cooldown snapshot in BinaryData, and 125 is dropped
        /// on both host and client.
        /// </summary>
        internal const int CooldownSyncForceWeapon = 124;
        internal const int DodgeSnapForceWeapon = 125;
        /// <summary>客机按住移动键时由附身 Unit 上报的同步包。</summary>
        private const int HoldSyncForceWeapon = 126;
        /// <summary>客机锁定/解除锁定目标同步。</summary>
        private const int TargetLockForceWeapon = 127;
        /// <summary>
        /// Minimum seconds between two attack packets from one client unit. With 0.08, presses at
        /// t=1.00 and t=1.05 produce one packet, and a press at t=1.09 sends again.
        /// </summary>
        private const float ClientAttackSendInterval = 0.08f;
        /// <summary>
        /// Length of the per-unit replay window that MarkClientReplay opens and
        /// IsReplayingHostCombat reads.
        /// </summary>
        private const float ClientReplaySeconds = 3f;
        private static Harmony _harmony;
        /// <summary>
        /// Keyed by Unit.InstanceId: the Time.time at which the client last sent an attack packet
        /// for that unit.
        /// </summary>
        private static readonly Dictionary<int, float> LastClientAttackSend = new Dictionary<int, float>();
        /// <summary>
        /// Keyed by Unit.InstanceId: the Time.time until which the unit counts as replaying host
        /// combat. Entries are overwritten and never removed here, so every reader compares the
        /// value with the current time.
        /// </summary>
        private static readonly Dictionary<int, float> SuppressSpawnUntil = new Dictionary<int, float>();

        /// <summary>
        /// True only while ApplyHostAttack calls WeaponHandler.Attack on a client, and it lets the
        /// original methods run in WeaponHandlerAttackPrefix and UnitAttackPrefix. It is cleared in
        /// a finally block, so an attack that throws cannot leave it set.
        /// </summary>
        internal static bool ApplyingHostCombat;

        public static void ApplyPatches()
        {
            // All patches share one Harmony id. Each target is looked up by reflection and patched
            // only if found, so a method that cannot be resolved drops only its own patch.
            _harmony = new Harmony("Caldalin.HostCombatAuthority");
            var weaponHandlerAttack = AccessTools.Method(
                typeof(WeaponHandler),
                nameof(WeaponHandler.Attack),
                new System.Type[]
                {
                    typeof(Vector3),
                    typeof(Rigidbody),
                    typeof(Vector3),
                    typeof(WeaponHandler.ForceWeapon)
                });
            if (weaponHandlerAttack != null)
            {
                // The prefix and postfix pass an int through Harmony's __state, which lets the
                // postfix undo the muscleControl change the prefix made on this same call.
                _harmony.Patch(
                    weaponHandlerAttack,
                    prefix: new HarmonyMethod(typeof(HostCombatAuthorityPatches), nameof(WeaponHandlerAttackPrefix)),
                    postfix: new HarmonyMethod(typeof(HostCombatAuthorityPatches), nameof(WeaponHandlerAttackPostfix)));
            }

            var unitAttack = AccessTools.Method(
                typeof(Unit),
                nameof(Unit.Attack),
                new System.Type[] { typeof(Vector3), typeof(Rigidbody), typeof(Vector3) });
            if (unitAttack != null)
            {
                _harmony.Patch(
                    unitAttack,
                    prefix: new HarmonyMethod(typeof(HostCombatAuthorityPatches), nameof(UnitAttackPrefix)));
            }

            var onAttackStarted = AccessTools.Method(
                typeof(NetworkUnit),
                "OnAttackStarted");
            if (onAttackStarted != null)
            {
                _harmony.Patch(
                    onAttackStarted,
                    prefix: new HarmonyMethod(typeof(HostCombatAuthorityPatches), nameof(OnAttackStartedPrefix)));
            }

            // The overload taking UnitAttackEvent is the single entry point for attacks and for
            // every sync packet coded in ForceWeapon.
            var onEvent = AccessTools.Method(
                typeof(NetworkUnit),
                "OnEvent",
                new System.Type[] { typeof(UnitAttackEvent) });
            if (onEvent != null)
            {
                // Two prefixes on the same method: the first acts only on the server and the
                // second only on a client, so each returns true straight away on the other side.
                _harmony.Patch(
                    onEvent,
                    prefix: new HarmonyMethod(typeof(HostCombatAuthorityPatches), nameof(OnHostUnitAttackEventPrefix)));
                _harmony.Patch(
                    onEvent,
                    prefix: new HarmonyMethod(typeof(HostCombatAuthorityPatches), nameof(OnUnitAttackEventPrefix)));
            }

            var rangeWeaponAttack = AccessTools.Method(
                typeof(RangeWeapon),
                "Attack",
                new System.Type[]
                {
                    typeof(Vector3),
                    typeof(Rigidbody),
                    typeof(Vector3),
                    typeof(bool)
                });
            if (rangeWeaponAttack != null)
            {
                // The prefix clears the server-side remote flag for the duration of a ranged
                // Attack, and the postfix sets it again only when __state is 2.
                _harmony.Patch(
                    rangeWeaponAttack,
                    prefix: new HarmonyMethod(typeof(HostCombatAuthorityPatches), nameof(RangeWeaponAttackPrefix)),
                    postfix: new HarmonyMethod(typeof(HostCombatAuthorityPatches), nameof(RangeWeaponAttackPostfix)));
            }

            var delayShoot = AccessTools.Method(typeof(RangeWeapon), "DelayShoot");
            if (delayShoot != null)
            {
                // Rewrites the remote-control check inside DelayShoot so that the host spawns
                // projectiles itself; see DelayShootTranspiler.
                _harmony.Patch(
                    delayShoot,
                    transpiler: new HarmonyMethod(typeof(HostCombatAuthorityPatches), nameof(DelayShootTranspiler)));
            }

            var meleeWeaponAttack = AccessTools.Method(
                typeof(MeleeWeapon),
                "Attack",
                new System.Type[]
                {
                    typeof(Vector3),
                    typeof(Rigidbody),
                    typeof(Vector3),
                    typeof(bool)
                });
            if (meleeWeaponAttack != null)
            {
                _harmony.Patch(
                    meleeWeaponAttack,
                    prefix: new HarmonyMethod(typeof(HostCombatAuthorityPatches), nameof(MeleeWeaponAttackPrefix)),
                    postfix: new HarmonyMethod(typeof(HostCombatAuthorityPatches), nameof(MeleeWeaponAttackPostfix)));
            }

            // Clients stop sending projectile spawn events; the OnEvent patch below decides how a
            // client handles spawn events that arrive.
            var sendSpawnEvent = AccessTools.Method(
                typeof(NetworkProjectilesManager),
                "SendSpawnEvent");
            if (sendSpawnEvent != null)
            {
                _harmony.Patch(
                    sendSpawnEvent,
                    prefix: new HarmonyMethod(typeof(HostCombatAuthorityPatches), nameof(SendSpawnEventPrefix)));
            }

            var onSpawnEvent = AccessTools.Method(
                typeof(NetworkProjectilesManager),
                "OnEvent",
                new System.Type[] { typeof(SpawnProjectileEvent) });
            if (onSpawnEvent != null)
            {
                _harmony.Patch(
                    onSpawnEvent,
                    prefix: new HarmonyMethod(typeof(HostCombatAuthorityPatches), nameof(OnSpawnProjectileEventPrefix)));
            }

            var clientSendSpawnUnit = AccessTools.Method(
                typeof(NetworkUnitsManager),
                "ClientSendSpawnUnitEvent");
            if (clientSendSpawnUnit != null)
            {
                _harmony.Patch(
                    clientSendSpawnUnit,
                    prefix: new HarmonyMethod(typeof(HostCombatAuthorityPatches), nameof(ClientSendSpawnUnitEventPrefix)));
            }

            var ecsSync = AccessTools.Method(typeof(UnitECSToMonoSyncSystem), "OnUpdate");
            if (ecsSync != null)
            {
                // 把 SetAttackTarget 前的 IsRemotelyControlled 判定换成 SkipEcsAttackTargetIfClientRemote。
                _harmony.Patch(
                    ecsSync,
                    transpiler: new HarmonyMethod(typeof(HostCombatAuthorityPatches), nameof(UnitEcsToMonoTranspiler)));
            }

            // On the host, the direction of a shot fired for a remotely possessed unit comes from
            // that player's aim.
            var getSpawnDirection = AccessTools.Method(typeof(RangeWeapon), "GetSpawnDirection");
            if (getSpawnDirection != null)
            {
                _harmony.Patch(
                    getSpawnDirection,
                    prefix: new HarmonyMethod(typeof(HostCombatAuthorityPatches), nameof(GetSpawnDirectionPrefix)));
            }

            Debug.Log("[Caldalin] HostCombatAuthorityPatches: 客机按主机广播完整模拟攻击");
        }

        /// <summary>
        /// Scans the ECS sync update for the first call to a method named SetAttackTarget, then
        /// walks back to the nearest call to UnitAPI.IsRemotelyControlled. It replaces that call
        /// with SkipEcsAttackTargetIfClientRemote. If either call or helper is missing, the method
        /// is returned unchanged.
        /// </summary>
        private static IEnumerable<CodeInstruction> UnitEcsToMonoTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var codes = new List<CodeInstruction>(instructions);
            var getRemote = AccessTools.PropertyGetter(typeof(UnitAPI), nameof(UnitAPI.IsRemotelyControlled));
            _ = AccessTools.Method(typeof(UnitAPI), nameof(UnitAPI.SetAttackTarget));
            var skipSetAttackTarget = AccessTools.Method(typeof(HostCombatAuthorityPatches), nameof(SkipEcsAttackTargetIfClientRemote));

            // 找到第一处 SetAttackTarget 调用
            int setTargetIndex = -1;
            for (int i = 0; i < codes.Count; i++)
            {
                // Matches by name only, so any overload called SetAttackTarget counts as the
                // anchor.
                if (!(codes[i].operand is MethodInfo m) || m.Name != nameof(UnitAPI.SetAttackTarget))
                {
                    continue;
                }

                setTargetIndex = i;
                break;
            }

            if (setTargetIndex > 0 && getRemote != null && skipSetAttackTarget != null)
            {
                // Looks at most 47 instructions back. For example, with SetAttackTarget at index
                // 100 it checks indices 99 down to 53 and stops at the first getter call it finds.
                for (int i = setTargetIndex - 1; i >= 0 && setTargetIndex - i < 48; i--)
                {
                    var op = codes[i].operand as MethodInfo;
                    if (op != getRemote)
                    {
                        continue;
                    }

                    // A static method that takes the same UnitAPI and returns bool leaves the
                    // evaluation stack exactly as the instance getter did. Labels and exception
                    // blocks are copied over, so branches that target this instruction still land
                    // on it.
                    codes[i] = new CodeInstruction(OpCodes.Call, skipSetAttackTarget) { labels = codes[i].labels, blocks = codes[i].blocks };
                    break;
                }
            }

            return codes;
        }

        /// <summary>
        /// Stands in for the IsRemotelyControlled getter. A null api yields true instead of
        /// throwing, and any other api yields the getter's own value.
        /// </summary>
        private static bool SkipEcsAttackTargetIfClientRemote(UnitAPI api)
        {
            return api == null || api.IsRemotelyControlled;
        }

        // ——— 场景判定（多处复用）———

        private static bool InMultiplayerRoom()
        {
            // The room counts only while Bolt runs and a matchmaking session exists. If the
            // session lookup throws, the code falls back to single-player behaviour.
            if (!BoltNetwork.IsRunning) return false;
            try { return BoltMatchmaking.CurrentSession != null; } catch { return false; }
        }

        // ——— WeaponHandler.Attack ———

        private static bool WeaponHandlerAttackPrefix(
            WeaponHandler __instance,
            Vector3 position,
            Rigidbody targetRig,
            Vector3 forceDirection,
            WeaponHandler.ForceWeapon forceWeapon,
            ref int __state)
        {
            // Zero means "nothing relaxed", so the postfix restores nothing unless
            // TryRelaxWeaponInput stored a value.
            __state = 0;

            if (!InMultiplayerRoom())
                return true;

            // On the host, and on a client during a host replay, the real Attack runs. Before it
            // does, a dependent unit's low muscle control is raised for this one call.
            if (BoltNetwork.IsServer || ApplyingHostCombat)
            {
                var candidateUnit = GetWeaponHandlerUnit(__instance);
                // A vehicle subsystem fires on the host only during a replay or while the host is
                // executing a player skill; otherwise its Attack is skipped.
                if (!ApplyingHostCombat &&
                    LinkedPossessionSync.IsVehicleSubsystem(candidateUnit) &&
                    !PossessedSkillSyncPatches.HostExecutingPlayerSkill)
                    return false;

                TryRelaxWeaponInput(__instance, ref __state);
                return true;
            }

            // Client path: the original Attack is always skipped here. Only a unit possessed by
            // the local player, or one it drags along, turns the press into a packet for the host.
            var unit = GetWeaponHandlerUnit(__instance);
            if (LinkedPossessionSync.IsVehicleSubsystem(unit))
                return false;

            if (PossessionSync.IsUnitPossessedByLocalPlayer(unit) || LinkedPossessionSync.IsClientDraggedExtra(unit))
                TrySendAttackToHost(unit, position, targetRig, forceDirection, forceWeapon);

            return false;
        }

        private static void WeaponHandlerAttackPostfix(WeaponHandler __instance, int __state)
        {
            RestoreWeaponInput(__instance, __state);
        }

        private static void TryRelaxWeaponInput(WeaponHandler handler, ref int __state)
        {
            __state = 0;
            var unit = GetWeaponHandlerUnit(handler);
            if (!ShouldRelaxWeaponChecks(unit)) return;
            if (unit.data == null) return;
            // Only control values below 0.7 are raised. For example, 0.35 is stored as
            // RoundToInt(350)+1 = 351 and raised to 1, and the postfix writes (351-1)/1000 = 0.35
            // back. The restored value is kept to three decimals.
            if (unit.data.muscleControl >= 0.7f) return;
            // 编码旧值 +1；0f 旧值需编码为 1，否则无法区分「未放宽」
            __state = Mathf.RoundToInt(unit.data.muscleControl * 1000f) + 1;
            unit.data.muscleControl = 1f;
        }

        private static void RestoreWeaponInput(WeaponHandler handler, int __state)
        {
            // A state of 0 or less means the prefix changed nothing, so nothing is restored.
            if (__state <= 0)
                return;
            try
            {
                var unit = GetWeaponHandlerUnit(handler);
                if (unit?.data != null)
                    unit.data.muscleControl = (__state - 1) / 1000f;
            }
            catch { }
        }

        /// <summary>
        /// Applies only to units that follow a local controller: dragged or host-linked extras, a
        /// locally controlled mount, or an AI co-rider of that mount. The possessed unit itself and
        /// vehicle subsystems are excluded.
        /// </summary>
        private static bool ShouldRelaxWeaponChecks(Unit unit)
        {
            if (unit == null) return false;
            if (PossessionSync.IsUnitPossessedByLocalPlayer(unit)) return false;
            if (LinkedPossessionSync.IsVehicleSubsystem(unit)) return false;
            return LinkedPossessionSync.IsClientDraggedExtra(unit)
                   || LinkedPossessionSync.IsHostLinkedExtra(unit)
                   || CavalryPossessionPatches.IsLocallyControlledMount(unit)
                   || CavalryPossessionPatches.IsAiCoRiderOfLocalMount(unit);
        }

        // ——— Unit.Attack（保留，供非 WeaponHandler 路径）———

        private static bool UnitAttackPrefix(Unit __instance)
        {
            // Used for attacks that do not go through WeaponHandler. Clients run the original only
            // during a replay or for dragged extras, and never for vehicle subsystems.
            if (!InMultiplayerRoom() || BoltNetwork.IsServer)
                return true;

            if (ApplyingHostCombat)
                return true;

            if (LinkedPossessionSync.IsVehicleSubsystem(__instance))
                return false;

            if (LinkedPossessionSync.IsClientDraggedExtra(__instance))
                return true;

            return false;
        }

        // ——— 远程攻击（已在主机补执行时允许）———

        private static bool OnAttackStartedPrefix(
            NetworkUnit __instance,
            Unit unit,
            Vector3 position,
            Rigidbody targetRigidbody,
            Vector3 forceDirection,
            WeaponHandler.ForceWeapon forceWeapon)
        {
            if (!InMultiplayerRoom())
                return true;
            // Clients never start attacks through this path. On the host, local units run the
            // original, while remotely controlled units have the attack broadcast as an event
            // instead.
            if (BoltNetwork.IsClient)
                return false;

            if (unit == null || !unit.IsRemotelyControlled)
                return true;

            SendAttackEvent(__instance, unit, position, targetRigidbody, forceDirection, forceWeapon);
            return false;
        }

        // ——— 主机：收到客机攻击 → 补执行 ———

        private static bool OnHostUnitAttackEventPrefix(NetworkUnit __instance, UnitAttackEvent attackEvent)
        {
            // Runs only on the server; events the host itself raised go through the WeaponHandler
            // patch instead.
            if (attackEvent == null || !BoltNetwork.IsRunning || !BoltNetwork.IsServer)
                return true;

            if (attackEvent.FromSelf)
                return true; // 主机自己的事件由 WeaponHandler patch 处理

            // Cooldown snapshots, dodge snaps and projectile dodges are for clients, so the host
            // drops them.
            if (attackEvent.ForceWeapon == CooldownSyncForceWeapon)
                return false;

            if (attackEvent.ForceWeapon == DodgeSnapForceWeapon)
                return false;

            if (attackEvent.ForceWeapon == PossessedSkillSyncPatches.ForceDodgeProjectile)
            {
                return false;
            }

            if (attackEvent.ForceWeapon == PossessedSkillSyncPatches.ForceSkillRequest)
            {
                // The bool argument is derived from ForceDirection.x < 0.5, because the packet has
                // no separate flag field. The skill payload travels in BinaryData.
                PossessedSkillSyncPatches.HandleHostPlayerSkillRequest(
                    __instance != null ? __instance.Unit : null,
                    attackEvent.ForceDirection.x < 0.5f,
                    attackEvent.BinaryData);
                return false;
            }

            if (attackEvent.ForceWeapon == CavalryPossessionPatches.ForceMountCommand)
            {
                CavalryPossessionPatches.ApplyRemoteMountControl(
                    __instance != null ? __instance.Unit : null,
                    attackEvent.ForceDirection,
                    attackEvent.Position,
                    attackEvent.TargetUnitSmallNetworkId);
                return false;
            }

            if (attackEvent.ForceWeapon == CavalryPossessionPatches.ForceDismountCommand)
            {
                CavalryPossessionPatches.ApplyRemoteDismount(
                    __instance != null ? __instance.Unit : null,
                    true,
                    attackEvent.TargetUnitSmallNetworkId);
                return false;
            }

            if (attackEvent.ForceWeapon == LinkedPossessionSync.ForceTransform)
            {
                LinkedPossessionSync.ApplyRemoteTransform(
                    __instance != null ? __instance.Unit : null,
                    attackEvent.Position,
                    attackEvent.ForceDirection);
                return false;
            }

            // Hold-sync packets go on to the original handler without any attack being executed.
            if (attackEvent.ForceWeapon == HoldSyncForceWeapon)
                return true;

            if (attackEvent.ForceWeapon == TargetLockForceWeapon)
            {
                WeaponCombatSyncPatches.ApplyTargetLock(__instance, attackEvent);
                return false;
            }

            // Anything below here is a real attack request. It needs a unit with a WeaponHandler;
            // without one, the original handler runs.
            var unit = __instance != null ? __instance.Unit : null;
            if (unit == null || unit.WeaponHandler == null)
                return true;

            var ownerConn = PossessionSync.GetPossessorConnectionId(unit);
            // Host-linked extras are driven by the host itself, so their events are left to the
            // original handler.
            if (LinkedPossessionSync.IsHostLinkedExtra(unit))
                return true;
            if (!unit.IsRemotelyControlled)
            {
                // A unit that is not flagged remote and has no real possessor connection (MaxValue
                // or 0) goes to the original handler. A unit with a possessor connection is
                // executed here even if its input is not flagged remote.
                if (ownerConn == uint.MaxValue || ownerConn == 0u)
                    return true;
            }

            Rigidbody hostTargetRig = null;
            // A target id of 0 means no target. A resolved rig is kept only if the sent aim
            // direction points within 15 degrees of it; otherwise the attack fires without a
            // target.
            if (attackEvent.TargetUnitSmallNetworkId > 0)
            {
                hostTargetRig = ResolveAttackTargetRig(unit, attackEvent.TargetUnitSmallNetworkId);
                // 方向一致性二次校验：瞄准方向与目标刚体必须同向（<=15°）。
                if (hostTargetRig != null && !IsCrosshairAligned(attackEvent.ForceDirection, unit, hostTargetRig))
                    hostTargetRig = null;
            }
            // The locked-target record follows the result of this check, so a misaligned or
            // unknown target also clears any earlier lock.
            if (hostTargetRig != null)
                WeaponCombatSyncPatches.RememberLockedTarget(unit, attackEvent.TargetUnitSmallNetworkId);
            else
                WeaponCombatSyncPatches.ClearLockedTarget(unit);
            var hostForce = (WeaponHandler.ForceWeapon)attackEvent.ForceWeapon;
            // This may replace ForceWeapon.None with the ready hand. When no weapon is ready,
            // nothing fires, and a snapshot is sent so the client's cooldown counters match the
            // host's.
            if (!TryLockPossessedAttackWeapon(unit, ref hostForce))
            {
                SendPossessedCooldownSnapshot(unit);
                return false;
            }

            GeneralInput input = null;
            bool forcement = false;
            try
            {
                input = unit.data != null ? unit.data.input : null;
            }
            catch { }

            // The remote flag is set only if it was off, and the finally block clears it only in
            // that case, so a unit that was already remote keeps its flag. During the call,
            // RangeWeaponAttackPrefix clears the flag again around the ranged Attack itself.
            if (input != null && !input.IsRemotelyControlled)
            {
                input.SetIsRemotelyControlled(true);
                forcement = true;
            }

            // The turret is turned to the sent look direction before firing, so the shot leaves
            // along the player's aim.
            TankPossessionSync.SnapTurretToLook(unit, attackEvent.ForceDirection);
            try
            {
                unit.WeaponHandler.Attack(attackEvent.Position, hostTargetRig, attackEvent.ForceDirection, hostForce);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Caldalin] HostCombat: 主机补执行附身攻击失败 unit={unit.InstanceId} {ex.Message}");
            }
            finally
            {
                if (forcement && input != null)
                    input.SetIsRemotelyControlled(false);
            }

            // A snapshot is sent even after a failed attack, so clients always receive the host's
            // counters after a request.
            SendPossessedCooldownSnapshot(unit);
            return false;
        }

        /// <summary>
        /// 客机：处理主机转发的攻击事件与各类同步包。
        /// </summary>
        private static bool OnUnitAttackEventPrefix(NetworkUnit __instance, UnitAttackEvent attackEvent)
        {
            // Client-side dispatcher for events the host forwards. On the host, and outside a
            // room, it lets the original handler run.
            if (attackEvent == null)
                return true;

            if (!InMultiplayerRoom())
                return true;

            if (!BoltNetwork.IsClient)
                return true;

            if (attackEvent.ForceWeapon == CooldownSyncForceWeapon)
            {
                // A client applies only snapshots it did not raise itself.
                if (!attackEvent.FromSelf)
                    ApplyPossessedCooldownSnapshot(__instance != null ? __instance.Unit : null, attackEvent.BinaryData);
                return false;
            }

            if (attackEvent.ForceWeapon == DodgeSnapForceWeapon)
                return false;

            if (attackEvent.ForceWeapon == PossessedSkillSyncPatches.ForceDodgeProjectile)
            {
                if (!attackEvent.FromSelf)
                {
                    DodgeMovePatches.ApplyRemoteProjectileDodge(
                        __instance != null ? __instance.Unit : null,
                        attackEvent.Position,
                        attackEvent.BinaryData);
                }
                return false;
            }

            if (attackEvent.ForceWeapon == PossessedSkillSyncPatches.ForceSkillRequest)
            {
                // 仅主机执行玩家离散技能；客机不本地执行。
                return false;
            }

            if (attackEvent.ForceWeapon == CavalryPossessionPatches.ForceMountCommand)
            {
                // Mount commands and skill requests are dropped on clients, because only the host
                // carries them out.
                return false; // 仅主机执行指令
            }

            if (attackEvent.ForceWeapon == CavalryPossessionPatches.ForceDismountCommand)
            {
                if (!attackEvent.FromSelf)
                {
                    CavalryPossessionPatches.ApplyHostDismount(
                        __instance != null ? __instance.Unit : null,
                        attackEvent.TargetUnitSmallNetworkId);
                }
                return false;
            }

            if (attackEvent.ForceWeapon == LinkedPossessionSync.ForceTransform)
            {
                // The IsServer check cannot fail here, since the method has already returned on
                // any non-client.
                if (!BoltNetwork.IsServer && !attackEvent.FromSelf)
                {
                    LinkedPossessionSync.ApplyRemoteTransform(
                        __instance != null ? __instance.Unit : null,
                        attackEvent.Position,
                        attackEvent.ForceDirection);
                }
                return false;
            }

            // Hold and target-lock packets go on to the original handler on clients.
            if (attackEvent.ForceWeapon == HoldSyncForceWeapon ||
                attackEvent.ForceWeapon == TargetLockForceWeapon)
            {
                return true;
            }

            // 客机：忽略自己发出的回声
            if (attackEvent.FromSelf)
                return true;

            // Every other event from another peer is replayed locally as a host attack; the
            // client's own echoes were passed to the original handler above.
            ApplyHostAttack(__instance, attackEvent);
            return false;
        }

        // ——— RangeWeapon.DelayShoot：主机上按本地控制生成子弹 ———

        private static IEnumerable<CodeInstruction> DelayShootTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var isRemoteGetter = AccessTools.PropertyGetter(typeof(GeneralInput), nameof(GeneralInput.IsRemotelyControlled));
            var helper = AccessTools.Method(typeof(HostCombatAuthorityPatches), nameof(IsRemoteForProjectileSpawn));

            // Each instruction is kept, and after every call to GeneralInput.IsRemotelyControlled
            // a call to IsRemoteForProjectileSpawn is inserted. That helper takes the bool just
            // pushed and pushes its filtered value, so the stack depth does not change.
            foreach (var ins in instructions)
            {
                yield return ins;
                if (isRemoteGetter == null || helper == null)
                    continue;
                if ((ins.opcode == OpCodes.Call || ins.opcode == OpCodes.Callvirt)
                    && ins.operand as MethodInfo == isRemoteGetter)
                {
                    yield return new CodeInstruction(OpCodes.Call, helper);
                }
            }
        }

        /// <summary>
        /// The server always sees false, so it takes the local-control branch and spawns
        /// projectiles itself. Clients keep the real value.
        /// </summary>
        private static bool IsRemoteForProjectileSpawn(bool isRemote)
        {
            if (BoltNetwork.IsServer)
                return false;
            return isRemote;
        }

        // ——— RangeWeapon.Attack：主机补执行远程附身者弹丸 ———

        private static bool RangeWeaponAttackPrefix(RangeWeapon __instance, ref int __state)
        {
            // State 0 means untouched and 2 means the flag was cleared and must be restored. The
            // prefix itself never skips the original.
            __state = 0;
            if (!InMultiplayerRoom())
                return true;
            if (__instance == null)
                return true;

            GeneralInput input = null;
            try
            {
                if (__instance.connectedData != null)
                    input = __instance.connectedData.input;
            }
            catch { }

            if (input == null)
                return true;

            // Only the server clears a set remote flag; clients leave it alone.
            if (BoltNetwork.IsServer && input.IsRemotelyControlled)
            {
                input.SetIsRemotelyControlled(false);
                __state = 2;
            }

            return true;
        }

        private static void RangeWeaponAttackPostfix(RangeWeapon __instance, int __state)
        {
            if (__state != 2 || __instance == null)
                return;

            try
            {
                var input = __instance.connectedData != null ? __instance.connectedData.input : null;
                // The flag is set back only if it is still off, and any exception during the
                // restore is swallowed.
                if (input != null && !input.IsRemotelyControlled)
                    input.SetIsRemotelyControlled(true);
            }
            catch { }
        }

        // ——— MeleeWeapon.Attack：附属单位临时放宽 hasControl ———

        private static bool ShouldRelaxMeleeFacing(Unit unit)
        {
            // Uses the same unit categories as ShouldRelaxWeaponChecks, but is kept as a separate
            // check for the melee path.
            if (unit == null)
                return false;
            if (PossessionSync.IsUnitPossessedByLocalPlayer(unit))
                return false;
            if (LinkedPossessionSync.IsVehicleSubsystem(unit))
                return false;
            return LinkedPossessionSync.IsClientDraggedExtra(unit)
                   || LinkedPossessionSync.IsHostLinkedExtra(unit)
                   || CavalryPossessionPatches.IsLocallyControlledMount(unit)
                   || CavalryPossessionPatches.IsAiCoRiderOfLocalMount(unit);
        }

        // IL: if (connectedData.input.hasControl || (!IsRemotelyControlled && IsLookingAtTarget())) { ArmPosLineAnim(isRemote:...) }
        private static void MeleeWeaponAttackPrefix(MeleeWeapon __instance, ref bool __state)
        {
            __state = false;
            if (__instance == null || !InMultiplayerRoom())
                return;
            var dh = __instance.connectedData;
            if (dh?.input == null || dh.unit == null)
                return;
            // If input already has control there is nothing to do, and __state stays false so the
            // postfix does not clear control the unit owned.
            if (dh.input.hasControl)
                return;
            if (!ShouldRelaxMeleeFacing(dh.unit))
                return;
            // Per the condition above, setting hasControl makes the first clause true, so the arm
            // animation runs without the facing check.
            dh.input.hasControl = true;
            __state = true;
        }

        private static void MeleeWeaponAttackPostfix(MeleeWeapon __instance, bool __state)
        {
            // hasControl is cleared only when this call's prefix set it.
            if (!__state || __instance == null)
                return;
            try
            {
                var dh = __instance.connectedData;
                if (dh?.input != null)
                    dh.input.hasControl = false;
            }
            catch { }
        }

        // ——— 弹丸网络事件：客机不发送生成事件，主机转发的由 UnitSpawnerPatches 处理 ———

        private static bool SendSpawnEventPrefix()
        {
            if (!InMultiplayerRoom())
                return true;
            // In a room, clients never send projectile spawn events, and the host always does.
            return !BoltNetwork.IsClient;
        }

        private static bool OnSpawnProjectileEventPrefix(NetworkProjectilesManager __instance, SpawnProjectileEvent spawnEvent)
        {
            if (!InMultiplayerRoom() || !BoltNetwork.IsClient)
                return true;
            // Null events and the client's own events are dropped. Other events run the original
            // only if UnitSpawnerPatches did not handle them.
            if (spawnEvent == null || spawnEvent.FromSelf)
                return false;
            return !UnitSpawnerPatches.TryHandleClientSpawnProjectile(__instance, spawnEvent);
        }

        private static bool ClientSendSpawnUnitEventPrefix()
        {
            if (!InMultiplayerRoom())
                return true;
            // In a room, clients never send unit spawn events.
            return !BoltNetwork.IsClient;
        }

        // ——— 客机：执行主机下发的攻击 ———

        private static void ApplyHostAttack(NetworkUnit networkUnit, UnitAttackEvent attackEvent)
        {
            // Replays one host-broadcast attack on a client. It resolves the target by its small
            // network id, opens the replay window, and calls the real WeaponHandler.Attack with
            // ApplyingHostCombat set. Afterwards it applies the cooldown snapshot the host
            // attached.
            var unit = networkUnit != null ? networkUnit.Unit : null;
            if (unit == null || unit.WeaponHandler == null || attackEvent == null)
                return;

            Rigidbody targetRig = null;
            try
            {
                var nm = ServiceLocator.GetService<INetworkUnitsManager>();
                // Target id 0 means no target, and a failed lookup also leaves the rig null, so
                // the attack replays without a target.
                if (nm != null && attackEvent.TargetUnitSmallNetworkId > 0)
                {
                    var target = nm.GetUnitBySmallNetworkId((ushort)attackEvent.TargetUnitSmallNetworkId);
                    if (target != null && target.data != null)
                        targetRig = target.data.mainRig;
                }
            }
            catch { }

            // The window is marked before firing, so anything spawned during this Attack already
            // falls inside the 3-second replay window.
            MarkClientReplay(unit);

            GeneralInput input = null;
            bool forcement = false;
            try
            {
                if (unit.data != null)
                    input = unit.data.input;
            }
            catch { }

            if (input != null && !input.IsRemotelyControlled)
            {
                input.SetIsRemotelyControlled(true);
                forcement = true;
            }

            // While this flag is set, WeaponHandlerAttackPrefix lets the original Attack run on
            // the client.
            ApplyingHostCombat = true;
            try
            {
                var forceWeapon = (WeaponHandler.ForceWeapon)attackEvent.ForceWeapon;
                // 设 ApplyingHostCombat → WeaponHandlerAttackPrefix 放行原版 Attack
                unit.WeaponHandler.Attack(
                    attackEvent.Position,
                    targetRig,
                    attackEvent.ForceDirection,
                    forceWeapon);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Caldalin] HostCombat: 客机回放攻击失败 unit={unit.InstanceId} {ex.Message}");
            }
            finally
            {
                ApplyingHostCombat = false;
                if (forcement && input != null)
                    input.SetIsRemotelyControlled(false);
            }

            // The host attaches a snapshot only when it is the sender. At least 9 bytes (two
            // floats and a count) are needed before it is read.
            if (attackEvent.BinaryData != null && attackEvent.BinaryData.Length >= 9)
                ApplyPossessedCooldownSnapshot(unit, attackEvent.BinaryData);
        }

        /// <summary>
        /// Client side of a possessed attack. It throttles per unit, refuses to send while the
        /// weapon is on cooldown, and settles the target. It then sends the event and zeroes
        /// internalCounter on the chosen weapons.
        /// </summary>
        private static void TrySendAttackToHost(
            Unit unit,
            Vector3 position,
            Rigidbody targetRig,
            Vector3 forceDirection,
            WeaponHandler.ForceWeapon forceWeapon)
        {
            if (unit == null)
                return;

            var id = unit.InstanceId;
            var now = Time.time;
            // A throttled press is dropped without any cooldown or target work.
            if (LastClientAttackSend.TryGetValue(id, out var last) && now - last < ClientAttackSendInterval)
                return;
            // 武器仍在冷却 → 不发包
            if (!TryLockPossessedAttackWeapon(unit, ref forceWeapon))
                return;
            // The send time is recorded only after the cooldown check passes, so presses refused
            // for cooldown do not start a new throttle interval.
            LastClientAttackSend[id] = now;

            // 只有瞄准方向对准目标刚体才算「锁定攻击」；否则按无目标发送。
            if (targetRig == null)
            {
                // 沿镜头方向匹配附身目标；无目标则为空。
                targetRig = ResolveLocalPossessedTargetRig(unit);
            }
            else if (!IsCrosshairAligned(forceDirection, unit, targetRig))
            {
                targetRig = null;
            }

            var networkUnit = FindNetworkUnit(unit);
            if (networkUnit == null)
                return;

            SendAttackEvent(networkUnit, unit, position, targetRig, forceDirection, forceWeapon);

            // The original Attack never runs on a client, so the weapon counters are reset here by
            // hand. The host's next snapshot overwrites them.
            foreach (var weapon in ResolveAttackWeapons(unit.WeaponHandler, forceWeapon))
            {
                if (weapon != null)
                    weapon.internalCounter = 0f;
            }
        }

        /// <summary>
        /// Returns false when every candidate weapon is on cooldown. An explicit hand is kept as it
        /// is, while None is rewritten to the first ready hand. For example, with both weapons
        /// equipped and only the left one cooling down, the result is RightWeapon. Because
        /// forceWeapon is passed by ref, the caller's event carries the chosen hand.
        /// </summary>
        private static bool TryLockPossessedAttackWeapon(Unit unit, ref WeaponHandler.ForceWeapon forceWeapon)
        {
            if (IsPossessedAttackOnCooldown(unit, forceWeapon))
                return false;

            if (forceWeapon != WeaponHandler.ForceWeapon.None)
                return true;

            var wh = unit.WeaponHandler;
            foreach (var weapon in ResolveAttackWeapons(wh, WeaponHandler.ForceWeapon.None))
            {
                if (weapon == null || weapon.IsOnCooldown())
                    continue;

                // A ready weapon that is not the left one is taken to be the right one, since
                // ResolveAttackWeapons yields only those two.
                if (weapon == wh.leftWeapon)
                    forceWeapon = WeaponHandler.ForceWeapon.LeftWeapon;
                else
                    forceWeapon = WeaponHandler.ForceWeapon.RightWeapon;
                return true;
            }

            return false;
        }

        /// <summary>
        /// A missing handler, or a handler with no weapons, counts as on cooldown, so no attack is
        /// sent or executed for it.
        /// </summary>
        private static bool IsPossessedAttackOnCooldown(Unit unit, WeaponHandler.ForceWeapon forceWeapon)
        {
            var wh = unit != null ? unit.WeaponHandler : null;
            if (wh == null)
                return true;

            foreach (var weapon in ResolveAttackWeapons(wh, forceWeapon))
            {
                if (weapon != null && !weapon.IsOnCooldown())
                    return false;
            }

            return true;
        }

        internal static void SendPossessedCooldownSnapshot(Unit unit)
        {
            // Only the host sends snapshots, and only through an attached, unfrozen Bolt entity.
            if (!BoltNetwork.IsServer || unit == null)
                return;

            var networkUnit = FindNetworkUnit(unit);
            var entity = networkUnit != null ? networkUnit.entity : null;
            if (entity == null || !entity.IsAttached || entity.IsFrozen)
                return;

            try
            {
                var ev = UnitAttackEvent.Create(entity);
                if (ev != null)
                {
                    // Code 124 tells clients to read BinaryData as a snapshot rather than replay
                    // an attack.
                    ev.ForceWeapon = CooldownSyncForceWeapon;
                    ev.BinaryData = PackPossessedCooldownSnapshot(unit);
                    ev.Send();
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] HostCombat: 发送冷却同步失败 " + ex.Message);
            }
        }

        /// <summary>
        /// Layout: bytes 0–3 hold the left weapon counter, bytes 4–7 the right one, byte 8 the
        /// record count, and then 7-byte records. Each record holds the ConditionalEvent NetworkId,
        /// the event NetworkId and the condition index (one byte each), then the counter as a
        /// 4-byte float. A missing weapon is packed as 0.
        /// </summary>
        internal static byte[] PackPossessedCooldownSnapshot(Unit unit)
        {
            var weaponHandler = unit != null ? unit.WeaponHandler : null;
            float leftCd = weaponHandler != null && weaponHandler.leftWeapon != null ? weaponHandler.leftWeapon.internalCounter : 0f;
            float rightCd = weaponHandler != null && weaponHandler.rightWeapon != null ? weaponHandler.rightWeapon.internalCounter : 0f;

            var list = new List<byte>(64);
            ConditionalEvent[] conditionalEvents = null;
            try
            {
                conditionalEvents = unit.GetComponentsInChildren<ConditionalEvent>();
            }
            catch { }

            byte count = 0;
            if (conditionalEvents != null)
            {
                for (int e = 0; e < conditionalEvents.Length; e++)
                {
                    // At most 24 Cooldown conditions are packed, so the largest snapshot is 9 +
                    // 24×7 = 177 bytes. Conditions past the limit are left out without notice.
                    if (count >= 24) break;
                    var ce = conditionalEvents[e];
                    if (ce == null || ce.events == null)
                        continue;
                    for (int ei = 0; ei < ce.events.Length; ei++)
                    {
                        if (count >= 24) break;
                        var evt = ce.events[ei];
                        if (evt == null || evt.conditions == null)
                            continue;
                        for (int ci = 0; ci < evt.conditions.Length; ci++)
                        {
                            if (count >= 24) break;
                            var cond = evt.conditions[ci];
                            if (cond == null || cond.conditionType != EventCondition.ConditionType.Cooldown)
                                continue;
                            // The ids and index are truncated to one byte, and
                            // ApplyPossessedCooldownSnapshot matches them the same way.
                            list.Add((byte)ce.NetworkId);
                            list.Add((byte)evt.NetworkId);
                            list.Add((byte)ci);
                            // BitConverter is used on both the pack and the apply side, so both
                            // read the float with the same byte order.
                            var cdBytes = BitConverter.GetBytes(cond.counter);
                            list.AddRange(cdBytes);
                            count++;
                        }
                    }
                }
            }

            // The nine header bytes are always written, so a unit with no weapons or conditions
            // still produces a valid 9-byte snapshot.
            var data = new byte[9 + list.Count];
            int p = 0;
            BitConverter.GetBytes(leftCd).CopyTo(data, p); p += 4;
            BitConverter.GetBytes(rightCd).CopyTo(data, p); p += 4;
            data[p++] = count;
            if (list.Count > 0)
            {
                list.CopyTo(data, p);
            }
            return data;
        }

        /// <summary>
        /// Reverses PackPossessedCooldownSnapshot: it writes both weapon counters, then each
        /// record's counter into the matching Cooldown condition. Records that cannot be matched
        /// are skipped.
        /// </summary>
        internal static void ApplyPossessedCooldownSnapshot(Unit unit, byte[] data)
        {
            if (unit == null || data == null || data.Length < 9)
                return;

            var weaponHandler = unit.WeaponHandler;
            float leftCd = BitConverter.ToSingle(data, 0);
            float rightCd = BitConverter.ToSingle(data, 4);
            if (weaponHandler != null)
            {
                if (weaponHandler.leftWeapon != null) weaponHandler.leftWeapon.internalCounter = leftCd;
                if (weaponHandler.rightWeapon != null) weaponHandler.rightWeapon.internalCounter = rightCd;
            }

            int count = data[8];
            int pos = 9;
            ConditionalEvent[] conditionalEvents = null;
            try
            {
                conditionalEvents = unit.GetComponentsInChildren<ConditionalEvent>();
            }
            catch { }

            for (int i = 0; i < count; i++)
            {
                // A truncated payload stops the loop. For example, with count 2 and length 16, the
                // first record fits (9+7 = 16) and the second is not read.
                if (pos + 7 > data.Length) break;
                int ceId = data[pos++];
                int evtId = data[pos++];
                int condIndex = data[pos++];
                float cd = BitConverter.ToSingle(data, pos); pos += 4;

                // The cursor moves forward even when there are no components to write into, so the
                // record is consumed anyway.
                if (conditionalEvents == null) continue;

                ConditionalEvent targetCe = null;
                for (int e = 0; e < conditionalEvents.Length; e++)
                {
                    if (conditionalEvents[e] != null && conditionalEvents[e].NetworkId == ceId)
                    {
                        targetCe = conditionalEvents[e];
                        break;
                    }
                }
                // If no NetworkId matches, the id is tried as an array index; for example, ceId 2
                // with three components selects the third.
                if (targetCe == null && ceId >= 0 && ceId < conditionalEvents.Length) targetCe = conditionalEvents[ceId];
                if (targetCe == null || targetCe.events == null) continue;

                ConditionalEventInstance evt = null;
                for (int ei = 0; ei < targetCe.events.Length; ei++)
                {
                    if (targetCe.events[ei] != null && targetCe.events[ei].NetworkId == evtId)
                    {
                        evt = targetCe.events[ei];
                        break;
                    }
                }
                // The event is looked up the same way as the component: by NetworkId first, then
                // by index.
                if (evt == null && evtId >= 0 && evtId < targetCe.events.Length) evt = targetCe.events[evtId];
                // The condition index must fall inside the event's conditions array; out-of-range
                // records are skipped.
                if (evt == null || evt.conditions == null || condIndex < 0 || condIndex >= evt.conditions.Length) continue;

                var cond = evt.conditions[condIndex];
                if (cond != null) cond.counter = cd;
            }
        }

        /// <summary>
        /// An explicit hand yields only that weapon when it exists. Otherwise, including when the
        /// forced hand is empty, it yields both weapons (left first) or whichever one exists, and
        /// nothing when neither exists.
        /// </summary>
        private static IEnumerable<Weapon> ResolveAttackWeapons(WeaponHandler wh, WeaponHandler.ForceWeapon forceWeapon)
        {
            if (wh == null)
                yield break;

            if (forceWeapon == WeaponHandler.ForceWeapon.LeftWeapon && wh.leftWeapon != null)
            {
                yield return wh.leftWeapon;
                yield break;
            }

            if (forceWeapon == WeaponHandler.ForceWeapon.RightWeapon && wh.rightWeapon != null)
            {
                yield return wh.rightWeapon;
                yield break;
            }

            if (wh.leftWeapon != null && wh.rightWeapon != null)
            {
                yield return wh.leftWeapon;
                yield return wh.rightWeapon;
            }
            else if (wh.rightWeapon != null)
            {
                yield return wh.rightWeapon;
            }
            else if (wh.leftWeapon != null)
            {
                yield return wh.leftWeapon;
            }
        }

        /// <summary>
        /// Builds and sends a UnitAttackEvent, with the target encoded as its small network id (0
        /// for none). With excludeOwner set, the event goes to everyone except the entity's owner
        /// and controller.
        /// </summary>
        private static void SendAttackEvent(
            NetworkUnit networkUnit,
            Unit unit,
            Vector3 position,
            Rigidbody targetRigidbody,
            Vector3 forceDirection,
            WeaponHandler.ForceWeapon forceWeapon,
            bool excludeOwner = false)
        {
            if (networkUnit == null || unit == null)
                return;

            var entity = networkUnit.entity;
            // An entity that is missing, detached or frozen cannot carry events, so nothing is
            // sent.
            if (entity == null || !entity.IsAttached || entity.IsFrozen)
                return;

            try
            {
                var targetUnit = ResolveUnitFromRig(targetRigidbody);
                int targetSmallId = targetUnit != null ? targetUnit.SmallNetworkId : 0;

                var ev = excludeOwner
                    ? UnitAttackEvent.Create(entity, EntityTargets.EveryoneExceptOwnerAndController)
                    : UnitAttackEvent.Create(entity);
                if (ev != null)
                {
                    ev.TargetUnitSmallNetworkId = targetSmallId;
                    ev.Position = position;
                    ev.ForceDirection = forceDirection;
                    ev.ForceWeapon = (int)forceWeapon;
                    // Only the server attaches a cooldown snapshot, which ApplyHostAttack reads on
                    // clients.
                    if (BoltNetwork.IsServer)
                        ev.BinaryData = PackPossessedCooldownSnapshot(unit);
                    ev.Send();
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] HostCombat: 发送攻击事件失败 " + ex.Message);
            }
        }

        // ——— 回放窗口 ———

        /// <summary>当前是否处于客机主机回放窗口。</summary>
        internal static bool IsReplayingHostCombat(Unit unit)
        {
            // True during any replay call, while a host skill is being applied, or inside the
            // unit's 3-second window after MarkClientReplay.
            if (ApplyingHostCombat || PossessedSkillSyncPatches.ApplyingHostSkill)
                return true;
            if (unit == null)
                return false;
            return SuppressSpawnUntil.TryGetValue(unit.InstanceId, out var until) && Time.time < until;
        }

        /// <summary>是否有任意活动中的客机回放窗口。</summary>
        private static bool HasActiveReplay()
        {
            // Like IsReplayingHostCombat, but across all units. It scans every window and returns
            // true as soon as one is still open.
            if (ApplyingHostCombat || PossessedSkillSyncPatches.ApplyingHostSkill)
                return true;
            if (SuppressSpawnUntil.Count == 0)
                return false;
            float now = Time.time;
            foreach (var kv in SuppressSpawnUntil)
            {
                if (now < kv.Value)
                    return true;
            }
            return false;
        }

        /// <summary>回放时标记：后续一段时间内视为处于回放窗口。</summary>
        internal static void MarkClientReplay(Unit unit)
        {
            if (unit == null)
                return;
            // Each replay pushes the end of the window to 3 seconds from now; it does not add to
            // what was left.
            SuppressSpawnUntil[unit.InstanceId] = Time.time + ClientReplaySeconds;
        }

        /// <summary>兼容旧调用。</summary>
        internal static void MarkReplayNoSpawn(Unit unit)
        {
            MarkClientReplay(unit);
        }

        // ——— 主机开火方向 = 附身玩家的瞄准方向 ———

        private static bool GetSpawnDirectionPrefix(
            RangeWeapon __instance,
            Vector3 directionToTarget,
            Rigidbody targetRig,
            Vector3 forcedDirection,
            ref Vector3 __result)
        {
            // Runs only on the server. The local player's own unit, and units with no possessor
            // and a MaxValue connection, keep the game's own direction.
            if (!BoltNetwork.IsServer || __instance == null)
                return true;

            Unit unit = null;
            try
            {
                unit = __instance.connectedData != null ? __instance.connectedData.unit : null;
            }
            catch { }

            if (unit == null || PossessionSync.IsUnitPossessedByLocalPlayer(unit))
                return true;

            if (!PossessionSync.IsUnitPossessedByAnyone(unit) && PossessionSync.GetPossessorConnectionId(unit) == uint.MaxValue)
                return true;

            Transform shootTf = null;
            try { shootTf = __instance.shootPosition; } catch { }
            var origin = shootTf != null ? shootTf.position : __instance.transform.position;
            // When the sent aim lies within 15 degrees of the target, the shot goes straight at
            // the target rig from the shoot point. Otherwise it follows the sent aim direction,
            // and only a near-zero aim falls back to the original method.
            if (targetRig != null && IsCrosshairAligned(forcedDirection, origin, targetRig))
            {
                var toTarget = targetRig.position - origin;
                if (toTarget.sqrMagnitude > 0.0001f)
                {
                    __result = toTarget.normalized;
                    return false;
                }
            }
            if (forcedDirection.sqrMagnitude > 0.0001f)
            {
                __result = forcedDirection.normalized;
                return false;
            }
            return true;
        }

        /// <summary>射击方向与目标刚体的偏离 ≤15° 才认「同一敌方单位」。</summary>
        private static bool IsCrosshairAligned(Vector3 aimDir, Unit unit, Rigidbody targetRig)
        {
            // The origin is the shoot position of the right ranged weapon, or else the left one,
            // falling back to the main rig and then the transform. Aim is measured from where the
            // shot actually leaves.
            if (unit == null) return false;
            Vector3 origin = Vector3.zero;
            try
            {
                Transform op = null;
                var wh = unit != null ? unit.WeaponHandler : null;
                RangeWeapon rw = null;
                if (wh != null) rw = wh.rightWeapon as RangeWeapon ?? wh.leftWeapon as RangeWeapon;
                if (rw != null) op = rw.shootPosition;
                origin = op != null
                    ? op.position
                    : unit.data != null && unit.data.mainRig != null ? unit.data.mainRig.position : unit.transform.position;
            }
            catch
            {
                if (unit == null) return false;
                origin = unit.data != null && unit.data.mainRig != null ? unit.data.mainRig.position : unit.transform.position;
            }
            return IsCrosshairAligned(aimDir, origin, targetRig);
        }

        /// <summary>
        /// Aligned means 15 degrees or less. For example, aim (0,0,1) against a target offset of
        /// (1,0,10) gives about 5.7° and passes, while an offset of (5,0,5) gives 45° and fails. A
        /// zero-length aim or a zero-length offset never counts as aligned.
        /// </summary>
        private static bool IsCrosshairAligned(Vector3 aimDir, Vector3 origin, Rigidbody targetRig)
        {
            if (targetRig == null || aimDir.sqrMagnitude < 0.0001f)
                return false;
            Vector3 toTarget = targetRig.position - origin;
            if (toTarget.sqrMagnitude < 0.0001f)
                return false;
            return Vector3.Angle(aimDir, toTarget) <= 15f;
        }

        /// <summary>
        /// The id is narrowed to ushort for the lookup. A unit that resolves to itself, has no
        /// data, or causes an exception gives no target.
        /// </summary>
        private static Rigidbody ResolveAttackTargetRig(Unit self, int targetId)
        {
            if (targetId <= 0) return null;
            try
            {
                var nm = ServiceLocator.GetService<INetworkUnitsManager>();
                var u = nm?.GetUnitBySmallNetworkId((ushort)targetId);
                if (u == null || u == self || u.data == null) return null;
                return u.data.mainRig;
            }
            catch { return null; }
        }

        /// <summary>
        /// Takes the possess camera's current target rig. It rejects the rig when it belongs to the
        /// unit itself or when the camera's forward direction is more than 15 degrees off it.
        /// </summary>
        private static Rigidbody ResolveLocalPossessedTargetRig(Unit unit)
        {
            try
            {
                if (MainCam.instance == null) return null;
                var possess = MainCam.instance.GetComponentInParent<CameraAbilityPossess>();
                var rig = possess != null ? possess.targetRig : null;
                if (rig == null) return null;
                var u = rig.GetComponentInParent<Unit>();
                if (u == null || u == unit) return null;
                if (!IsCrosshairAligned(MainCam.instance.transform.forward, unit, rig))
                    return null;
                return rig;
            }
            catch { return null; }
        }

        /// <summary>
        /// Looks for a Unit on the rig's parents first, then on the root object.
        /// </summary>
        private static Unit ResolveUnitFromRig(Rigidbody rig)
        {
            if (rig == null)
                return null;
            try
            {
                var unit = rig.GetComponentInParent<Unit>();
                if (unit != null)
                    return unit;
                return rig.transform.root != null ? rig.transform.root.GetComponent<Unit>() : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tries the handler's own unit reference first, then searches its parents for a Unit;
        /// exceptions in either step are treated as not found.
        /// </summary>
        private static Unit GetWeaponHandlerUnit(WeaponHandler handler)
        {
            if (handler == null) return null;
            try { var u = handler.unit; if (u != null) return u; } catch { }
            try { return handler.GetComponentInParent<Unit>(); } catch { return null; }
        }

        /// <summary>
        /// Fast path: look up by the unit's NetworkId. If that fails, scan every Bolt entity with
        /// IUnitState for the NetworkUnit whose Unit matches.
        /// </summary>
        private static NetworkUnit FindNetworkUnit(Unit unit)
        {
            if (unit == null || !BoltNetwork.IsRunning)
                return null;
            try
            {
                if (unit.NetworkId != 0)
                {
                    var nu = MultiplayerHelper.GetNetworkUnit(unit.NetworkId);
                    if (nu != null) return nu;
                }
            }
            catch { }

            foreach (var entity in BoltNetwork.Entities)
            {
                if (entity == null || !entity.StateIs<IUnitState>())
                    continue;
                var nu = entity.GetComponent<NetworkUnit>();
                if (nu != null && nu.Unit == unit)
                    return nu;
            }

            return null;
        }
    }
}
