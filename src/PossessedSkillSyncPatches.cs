/*
 * Makes the host the authority for the skills (ConditionalEvent) of units that a remote client
 * possesses, by patching the game's NetworkUnit and ConditionalEvent methods with Harmony. On a
 * client, a skill check on its possessed unit becomes a UnitAttackEvent query marked with
 * ForceWeapon 130. Local casting, delayed TurnOn and moves are suppressed, and
 * ConditionalEvent.Update only advances counters and stun. The host answers in
 * HandleHostPlayerSkillRequest by rerunning CheckConditionsUpdate with HostExecutingPlayerSkill
 * set, and CheckConditionsPostfix then sends a cooldown snapshot and broadcasts TurnOn. Clients
 * replay that TurnOn through ApplySkill with ApplyingHostSkill set, so the blocking prefixes let
 * the original code through. The shared state is the two static flags and per-unit dictionaries
 * keyed by Unit.InstanceId; the dodge helpers reuse the same cooldown reset and snapshot path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using Photon.Bolt;
using TFBGames;
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// 客机附身技能：主机拥有完全权威。
    ///
    /// 技能判定在主机执行；客机的 CheckConditionsUpdatePrefix 只向主机发技能查询，
    /// CheckConditionsPrefix / DelayTurnOnEventPrefix 拦下本地施放。
    /// ConditionalEventUpdatePrefix 在客机只推进冷却计数与眩晕计时。
    /// 主机执行后广播 TurnOn，客机把 Event 所带的冷却快照写回本地单位并重放技能。
    /// </summary>
    internal static class PossessedSkillSyncPatches
    {
        /// <summary>
        /// Created in ApplyPatches; PatchPassive uses it, so it must already be assigned when
        /// PatchPassive runs.
        /// </summary>
        private static Harmony _harmony;
        /// <summary>
        /// Key from MakeKey(unit, conditional event, instance) mapped to the Time.frameCount at
        /// which that TurnOn was last handled. A second TurnOn with the same key in the same frame
        /// counts as a duplicate. The TurnOff postfix removes the entry.
        /// </summary>
        private static readonly Dictionary<long, int> LastTurnOnFrame = new Dictionary<long, int>();
        /// <summary>
        /// Unit InstanceId mapped to the Time.time until which IsReplayingHostSkill reports true.
        /// ApplySkill sets it to now plus 1.5 s.
        /// </summary>
        private static readonly Dictionary<int, float> ReplaySkillUntil = new Dictionary<int, float>();

        // 客机把技能按键打包成 UnitAttackEvent 发给主机（ForceWeapon 作为标记），
        // 主机重新判断冷却、目标和现在是否应该施法。
        internal const int PlayerSkillQueryForceWeapon = 130;
        /// <summary>
        /// Same value as PlayerSkillQueryForceWeapon, so both names refer to one marker.
        /// </summary>
        internal const int ForceSkillRequest = PlayerSkillQueryForceWeapon;
        // 主机广播的投射物闪避标记（与 DodgeMovePatches 相同）
        internal const int ForceDodgeProjectile = DodgeMovePatches.ProjectileDodgeForceWeapon;
        /// <summary>
        /// Client side: the frame in which each unit last sent a skill query, used to send at most
        /// one query per unit per frame.
        /// </summary>
        private static readonly Dictionary<int, int> LastSkillQueryFrame = new Dictionary<int, int>();
        /// <summary>
        /// Client side: whether the last query sent for the unit was a forceFail one. A second
        /// forceFail in a row is not sent.
        /// </summary>
        private static readonly Dictionary<int, bool> LastSkillQueryFail = new Dictionary<int, bool>();
        /// <summary>
        /// Client side: time of the last non-fail (press) query. A forceFail within 0.25 s after it
        /// is not sent.
        /// </summary>
        private static readonly Dictionary<int, float> LastSkillQueryPressTime = new Dictionary<int, float>();
        /// <summary>
        /// Host-side counterpart of LastSkillQueryPressTime: a forceFail request within 0.25 s of a
        /// press is ignored.
        /// </summary>
        private static readonly Dictionary<int, float> LastHostSkillPressTime = new Dictionary<int, float>();
        /// <summary>
        /// SmallNetworkId of the last target resolved for each unit. ApplyPossessedSkillTarget
        /// falls back to it when a request carries no usable target.
        /// </summary>
        private static readonly Dictionary<int, int> LastHostSkillTargetId = new Dictionary<int, int>();

        // 躲避开始后的锁定截止时间，避免冷却期间重复触发躲避。
        private static readonly Dictionary<int, float> DodgeLockUntil = new Dictionary<int, float>();

        /// <summary>
        /// True only while ApplySkill runs TurnOnEvent and DoMovesAndContinuousEvent. The
        /// client-side blocking prefixes pass through while it is set, so the replayed skill runs
        /// the game's own code.
        /// </summary>
        internal static bool ApplyingHostSkill;
        /// <summary>
        /// True only while HandleHostPlayerSkillRequest runs CheckConditionsUpdate. It lets
        /// CheckConditionsPrefix pass and makes CheckConditionsPostfix broadcast TurnOn.
        /// </summary>
        internal static bool HostExecutingPlayerSkill;

        /// <summary>
        /// 重放附身技能期间（含重放后的短暂窗口）返回 true。
        /// </summary>
        internal static bool IsReplayingHostSkill(Unit unit) {
            // A null unit is never treated as replaying. While ApplyingHostSkill is set, every
            // unit counts as replaying, not only the one being applied.
            if (unit == null) return false;
            if (ApplyingHostSkill) return true;
            float until;
            // Example: ApplySkill at Time.time 10 stores 11.5, so calls up to 11.5 return true and
            // later calls return false.
            return ReplaySkillUntil.TryGetValue(unit.InstanceId, out until) && Time.time < until;
        }

        public static void ApplyPatches() {
            // Every lookup below that returns null skips its patch instead of failing.
            // IncrementCounters is the exception: it is patched without that check.
            _harmony = new Harmony("Caldalin.PossessedSkillSync");

            // The prefix skips the original UpdateConditionalEvents for units this machine only
            // observes while another player possesses them.
            var updateCondMethod = AccessTools.Method(typeof(NetworkUnit), "UpdateConditionalEvents");
            if (updateCondMethod != null) {
                _harmony.Patch(updateCondMethod, prefix: new HarmonyMethod(typeof(PossessedSkillSyncPatches), nameof(UpdateConditionalEventsPrefix)));
            }

            // OnEvent is overloaded, so the parameter type picks the TurnOn handler. Its prefix
            // forwards to the host or replays the host's broadcast.
            var onEventOn = AccessTools.Method(typeof(NetworkUnit), "OnEvent", new Type[] { typeof(UnitTurnOnConditionalEvent) });
            if (onEventOn != null) {
                _harmony.Patch(onEventOn, prefix: new HarmonyMethod(typeof(PossessedSkillSyncPatches), nameof(OnTurnOnConditionalEventPrefix)));
            }

            // The TurnOff prefix applies turn-off locally on clients. The postfix clears the
            // TurnOn duplicate key, so a later TurnOn of the same event is processed again.
            var onEventOff = AccessTools.Method(typeof(NetworkUnit), "OnEvent", new Type[] { typeof(UnitTurnOffConditionalEvent) });
            if (onEventOff != null) {
                _harmony.Patch(onEventOff,
                    prefix: new HarmonyMethod(typeof(PossessedSkillSyncPatches), nameof(OnTurnOffConditionalEventPrefix)),
                    postfix: new HarmonyMethod(typeof(PossessedSkillSyncPatches), nameof(OnTurnOffConditionalEventPostfix)));
            }

            // The postfix decides which side may send conditional events: never a client, and on
            // the host also remote-possessed units, player-steered mounts and linked extras.
            var canSend = AccessTools.Method(typeof(NetworkUnit), "CanUnitSendConditionalEvents");
            if (canSend != null) {
                _harmony.Patch(canSend, postfix: new HarmonyMethod(typeof(PossessedSkillSyncPatches), nameof(CanUnitSendConditionalEventsPostfix)));
            }

            // The prefix reduces the client-side Update to counters and stun. The postfix runs
            // extra host-side condition checks.
            var ceUpdate = AccessTools.Method(typeof(ConditionalEvent), "Update");
            if (ceUpdate != null) {
                _harmony.Patch(ceUpdate,
                    prefix: new HarmonyMethod(typeof(PossessedSkillSyncPatches), nameof(ConditionalEventUpdatePrefix)),
                    postfix: new HarmonyMethod(typeof(PossessedSkillSyncPatches), nameof(ConditionalEventUpdatePostfix)));
            }

            // Passive triggers on remote-possessed units are replaced by direct CheckConditions
            // calls with the matching condition type.
            PatchPassive(typeof(ConditionalEvent), "OnDealDamage", nameof(OnDealDamagePrefix));
            PatchPassive(typeof(ConditionalEvent), "OnUnitDamaged", nameof(OnUnitDamagedPrefix));
            PatchPassive(typeof(ConditionalEvent), "OnUnitAttacked", nameof(OnUnitAttackedPrefix));
            PatchPassive(typeof(ConditionalEvent), "OnUnitAttack", nameof(OnUnitAttackPrefix));

            // Client-side delayed TurnOn of a possessed unit is replaced with an empty coroutine,
            // because the host's broadcast performs the cast.
            var delayTurnOn = AccessTools.Method(typeof(ConditionalEvent), "DelayTurnOnEvent");
            if (delayTurnOn != null) {
                _harmony.Patch(delayTurnOn, prefix: new HarmonyMethod(typeof(PossessedSkillSyncPatches), nameof(DelayTurnOnEventPrefix)));
            }

            // Delayed moves and continuous events are suppressed the same way for locally
            // possessed and client-owned combat units.
            var delayMoves = AccessTools.Method(typeof(ConditionalEvent), "DelayMovesAndContinuousEvent");
            if (delayMoves != null) {
                _harmony.Patch(delayMoves, prefix: new HarmonyMethod(typeof(PossessedSkillSyncPatches), nameof(DelayMovesAndContinuousEventPrefix)));
            }

            // The prefix forces real (non-justCheck) checks to fail where the other side owns the
            // decision. The postfix syncs cooldowns and broadcasts after successful host checks.
            var checkConditions = AccessTools.Method(typeof(ConditionalEvent), "CheckConditions");
            if (checkConditions != null) {
                _harmony.Patch(checkConditions,
                    prefix: new HarmonyMethod(typeof(PossessedSkillSyncPatches), nameof(CheckConditionsPrefix)),
                    postfix: new HarmonyMethod(typeof(PossessedSkillSyncPatches), nameof(CheckConditionsPostfix)));
            }

            // On a client, the per-frame skill check of a possessed unit becomes a query to the
            // host.
            var checkConditionsUpdate = AccessTools.Method(typeof(ConditionalEvent), "CheckConditionsUpdate");
            if (checkConditionsUpdate != null) {
                _harmony.Patch(checkConditionsUpdate, prefix: new HarmonyMethod(typeof(PossessedSkillSyncPatches), nameof(CheckConditionsUpdatePrefix)));
            }

            // Keep counter progression aligned with the server-recognised skill state.
            _harmony.Patch(AccessTools.Method(typeof(ConditionalEvent), "IncrementCounters"),
                postfix: new HarmonyMethod(typeof(PossessedSkillSyncPatches), nameof(IncrementCountersPostfix)));

            // NetworkUnit.InitializeConditionalEvents 之后若仍没有注册任何事件，
            // 这里补注册并补 ConditionalEvent.NetworkId。
            var initCe = AccessTools.Method(typeof(NetworkUnit), "InitializeConditionalEvents");
            // Fills in conditional-event registration when the original initialisation left the
            // dictionary empty.
            if (initCe != null) {
                _harmony.Patch(initCe, postfix: new HarmonyMethod(typeof(PossessedSkillSyncPatches), nameof(InitializeConditionalEventsPostfix)));
            }

            Debug.Log("[Caldalin] PossessedSkillSyncPatches: 客机技能改为主机权威广播");
        }

        /// <summary>
        /// Installs a prefix found by method name on this class. A missing target method is
        /// skipped.
        /// </summary>
        private static void PatchPassive(Type type, string methodName, string prefixName) {
            var method = AccessTools.Method(type, methodName);
            if (method == null) return;
            _harmony.Patch(method, prefix: new HarmonyMethod(typeof(PossessedSkillSyncPatches), prefixName));
        }

        /// <summary>
        /// True when the unit is possessed by another player and this machine only watches it.
        /// </summary>
        private static bool IsSkillObserver(Unit unit) {
            return unit != null && PossessionSync.IsObservingOthersPossessedUnit(unit);
        }

        /// <summary>
        /// Runs only in a networked game and only when the original initialisation registered
        /// nothing. Ids are the component's index in GetComponentsInChildren order, the same order
        /// EnsureConditionalNetworkIds and FindConditionalEvent rely on, so host and client agree
        /// when their hierarchies match. An exception ends the loop with the entries added so far
        /// kept, and is logged.
        /// </summary>
        private static void InitializeConditionalEventsPostfix(NetworkUnit __instance) {
            if (!BoltNetwork.IsRunning || __instance == null) return;
            Unit unit = __instance.Unit;
            var dict = __instance.m_conditionalEvents;
            if (unit == null || dict == null || dict.Count > 0) return;

            var components = unit.GetComponentsInChildren<ConditionalEvent>();
            if (components == null || components.Length == 0) return;

            try {
                // The delegates bind to this NetworkUnit's own handlers, so the registered events
                // raise through the normal network path.
                var on = new ConditionalEvent.TurnedConditionalEventOnEventHandler(__instance.OnTurnedConditionalEventOn);
                var off = new ConditionalEvent.TurnedConditionalEventOffEventHandler(__instance.OnTurnedConditionalEventOff);
                for (int i = 0; i < components.Length; i++) {
                    var ce = components[i];
                    if (ce == null) continue;
                    // A null component is skipped but still uses up its index, so each id stays
                    // equal to the array position.
                    ce.NetworkId = i;
                    dict.Add(i, new NetworkUnit.ConditionalEventInfo(ce));
                    if (on != null) ce.TurnedConditionalEventOn += on;
                    if (off != null) ce.TurnedConditionalEventOff += off;
                }
            } catch (Exception ex) {
                Debug.LogWarning("[Caldalin] PossessedSkill: 补注册 ConditionalEvent 失败 " + ex.Message);
            }
        }

        /// <summary>
        /// Returning false skips the original for observed units. A null unit is not an observer,
        /// so the original runs.
        /// </summary>
        private static bool UpdateConditionalEventsPrefix(NetworkUnit __instance) {
            return !IsSkillObserver(__instance?.Unit);
        }

        // 客机 -> 主机：转发 TurnOn
        private static bool OnTurnOnConditionalEventPrefix(NetworkUnit __instance, UnitTurnOnConditionalEvent turnOnEvent) {
            // Events raised by this machine itself go straight to the original handler.
            if (turnOnEvent == null || turnOnEvent.FromSelf) return true;

            var unit = __instance?.Unit;
            if (unit == null) return true;

            // Used to detect the same TurnOn arriving more than once within one frame.
            long key = MakeKey(unit.InstanceId, turnOnEvent.ConditionalEventId, turnOnEvent.InstanceEventId);
            int frame = Time.frameCount;
            int lastFrame;
            // Duplicate in the same frame: the original is skipped, but on a client the cooldown
            // snapshot is still applied first.
            if (LastTurnOnFrame.TryGetValue(key, out lastFrame) && lastFrame == frame) {
                // 重复 TurnOn 仍带有冷却/距离快照；丢掉会留下一组已经消耗冷却的附身单位。
                if (BoltNetwork.IsClient && turnOnEvent.BinaryData != null && turnOnEvent.BinaryData.Length >= 9) {
                    HostCombatAuthorityPatches.ApplyPossessedCooldownSnapshot(unit, turnOnEvent.BinaryData);
                }
                return false;
            }
            // Recorded before the side-specific handling, so a later copy in this frame is treated
            // as a duplicate even if this one fails.
            LastTurnOnFrame[key] = frame;

            // 主机：只有能确定附身者连接、且事件来自该连接时，才在本地执行技能并广播。
            if (BoltNetwork.IsServer) {
                // uint.MaxValue means no possessor connection is known.
                uint hostPossessorConn = PossessionSync.GetPossessorConnectionId(unit);
                // A TurnOn raised by a connection other than the possessor's is dropped entirely.
                if (turnOnEvent.RaisedBy != null && turnOnEvent.RaisedBy.ConnectionId != hostPossessorConn) {
                    return false;
                }
                // With no known possessor this block is skipped, and the method returns true so
                // the original handler runs.
                if (hostPossessorConn != uint.MaxValue) {
                    try {
                        // Marks the unit as remotely controlled before the skill runs, so the host
                        // treats it as player-driven.
                        if (!unit.IsRemotelyControlled) {
                            unit.api?.SetIsRemotelyControlled(true);
                        }

                        UnitTransformSyncPatches.RecordSkillPossessor(unit, hostPossessorConn);
                        // A snapshot-sized BinaryData (9 or more bytes) is ignored here. Only 4 to
                        // 8 bytes are read as a target id.
                        ApplyPossessedSkillTarget(unit, turnOnEvent.BinaryData);
                        var ce = FindConditionalEvent(unit, turnOnEvent.ConditionalEventId);
                        if (ce != null) {
                            // Order: replay locally, send the cooldown snapshot, then broadcast
                            // TurnOn, which carries a fresh snapshot of its own.
                            ApplySkill(ce, turnOnEvent.InstanceEventId);
                            HostCombatAuthorityPatches.SendPossessedCooldownSnapshot(unit);
                            BroadcastTurnOn(__instance, turnOnEvent.ConditionalEventId, turnOnEvent.InstanceEventId);
                            return false;
                        }
                        Debug.LogWarning(string.Format(
                            "[Caldalin] PossessedSkill: 主机找不到 ConditionalEvent unit={0} ceId={1}",
                            unit.InstanceId, turnOnEvent.ConditionalEventId));
                    } catch (Exception ex) {
                        Debug.LogWarning("[Caldalin] PossessedSkill 主机执行技能: " + ex.Message);
                    }
                }
                // Reached when the event is not found or an exception occurs, so the original
                // handler gets the event.
                return true;
            }

            // 客机：收到主机广播的 TurnOn，本地重放
            if (BoltNetwork.IsClient) {
                // 重放前后都用主机快照对齐冷却。
                if (turnOnEvent.BinaryData != null && turnOnEvent.BinaryData.Length >= 9) {
                    // ApplySkill resets the instance's counters to fresh random values. Writing
                    // the host snapshot before it and again after it leaves the host's counters in
                    // place once the replay is done.
                    HostCombatAuthorityPatches.ApplyPossessedCooldownSnapshot(unit, turnOnEvent.BinaryData);
                }
                var ce = FindConditionalEvent(unit, turnOnEvent.ConditionalEventId);
                // An event id with no match still replays a component, because
                // FindConditionalEvent falls back by index or to the first component.
                if (ce != null) ApplySkill(ce, turnOnEvent.InstanceEventId);
                if (turnOnEvent.BinaryData != null && turnOnEvent.BinaryData.Length >= 9) {
                    HostCombatAuthorityPatches.ApplyPossessedCooldownSnapshot(unit, turnOnEvent.BinaryData);
                }
                // The client never passes a foreign TurnOn on to the original handler.
                return false;
            }

            // Reached only when Bolt is neither server nor client.
            return true;
        }

        /// <summary>
        /// Lookup order: matching NetworkId, then array index, then the first component. Example:
        /// networkId 5 on a unit with three components and no id match returns comps[0]. Null only
        /// for a null unit or one with no components.
        /// </summary>
        private static ConditionalEvent FindConditionalEvent(Unit unit, int networkId) {
            if (unit == null) return null;
            var comps = unit.GetComponentsInChildren<ConditionalEvent>();
            if (comps == null || comps.Length == 0) return null;
            for (int i = 0; i < comps.Length; i++) {
                if (comps[i] != null && comps[i].NetworkId == networkId) return comps[i];
            }
            // NetworkId 没对齐时按注册顺序兜底
            if (networkId >= 0 && networkId < comps.Length) return comps[networkId];
            return comps[0];
        }

        /// <summary>
        /// On a client, a foreign TurnOff is applied directly with TurnOffEvent and the original is
        /// skipped. The host keeps the original path.
        /// </summary>
        private static bool OnTurnOffConditionalEventPrefix(NetworkUnit __instance, UnitTurnOffConditionalEvent turnOffEvent) {
            if (turnOffEvent == null || turnOffEvent.FromSelf) return true;
            if (!BoltNetwork.IsClient) return true;

            var ce = FindConditionalEvent(__instance?.Unit, turnOffEvent.ConditionalEventId);
            if (ce != null) ce.TurnOffEvent(turnOffEvent.InstanceEventId);
            return false;
        }

        /// <summary>
        /// Runs even when the prefix skipped the original, so the duplicate key is always cleared
        /// once the event is handled.
        /// </summary>
        private static void OnTurnOffConditionalEventPostfix(NetworkUnit __instance, UnitTurnOffConditionalEvent turnOffEvent) {
            var unit = __instance?.Unit;
            if (unit == null || turnOffEvent == null) return;
            LastTurnOnFrame.Remove(MakeKey(unit.InstanceId, turnOffEvent.ConditionalEventId, turnOffEvent.InstanceEventId));
        }

        /// <summary>
        /// Outside a networked game the original result stands.
        /// </summary>
        private static void CanUnitSendConditionalEventsPostfix(NetworkUnit __instance, ref bool __result) {
            if (!BoltNetwork.IsRunning) return;

            // Clients never send conditional events, whatever the original decided.
            if (BoltNetwork.IsClient) {
                __result = false;
                return;
            }

            var unit = __instance != null ? __instance.Unit : null;
            if (unit == null) return;

            // On the host, sending is forced on for these units only while their entity is
            // attached and not frozen. Other units keep the original result.
            if (IsPossessedByRemoteClient(unit) || CavalryPossessionPatches.IsPlayerSteeredMount(unit)
                || LinkedPossessionSync.IsHostLinkedExtra(unit)) {
                var entity = __instance.entity;
                if (entity != null && entity.IsAttached && !entity.IsFrozen) {
                    __result = true;
                }
            }
        }

        /// <summary>
        /// Outside a client, or during a replay, the full Update runs.
        /// </summary>
        private static bool ConditionalEventUpdatePrefix(ConditionalEvent __instance) {
            if (!BoltNetwork.IsRunning || !BoltNetwork.IsClient) return true;
            // 客机只在重放主机 TurnOn 时跑完整的 ConditionalEvent.Update，
            // 其余时候只推进冷却计数和眩晕计时。
            if (ApplyingHostSkill) return true;
            // Without a resolvable unit the original Update runs unchanged.
            if (GetConditionalEventUnit(__instance) == null) return true;

            // Counter and stun errors are swallowed so a broken component does not stop the frame.
            try { __instance.IncrementCounters(); } catch { }
            try {
                // Stun counts down by frame time and may end slightly below zero, which still
                // reads as not stunned.
                if (__instance.isStunnedFor > 0f) {
                    __instance.isStunnedFor -= Time.deltaTime;
                }
            } catch { }
            // Skips the rest of Update, so the client never triggers the skill by itself.
            return false;
        }

        // 主机侧：联动单位/玩家操控的坐骑按 AI 方式补跑条件检查；
        // 远端附身单位上由主机判定的自动技能在 Update 后补跑 CheckConditionsUpdate。
        private static void ConditionalEventUpdatePostfix(ConditionalEvent __instance) {
            // Host only, and not while a replay is running.
            if (!BoltNetwork.IsRunning || !BoltNetwork.IsServer) return;
            if (ApplyingHostSkill) return;
            // Components that carry a ProjectileDodgeMove child are left out of these extra
            // checks.
            if (HasProjectileDodge(__instance)) return;

            Unit unit = GetConditionalEventUnit(__instance);
            if (unit == null) return;

            // Linked extras and player-steered mounts run their checks as if AI-driven. Vehicle
            // subsystems are skipped, and these units return here in either case.
            if (LinkedPossessionSync.IsHostLinkedExtra(unit) || CavalryPossessionPatches.IsPlayerSteeredMount(unit)) {
                if (!LinkedPossessionSync.IsVehicleSubsystem(unit)) {
                    ForceAiCheckConditions(__instance, unit);
                }
                return;
            }

            // Skills the host judges itself (not player-controllable, or ignoring possession) get
            // their condition check run here for remote-possessed units. Exceptions are swallowed.
            if (IsHostJudgedAutoSkill(__instance) && IsPossessedByRemoteClient(unit)) {
                try {
                    __instance.CheckConditionsUpdate(false);
                } catch {
                }
            }
        }

        // 主机侧：远端附身单位上「只在范围内计数」的冷却条件，在不满足范围判定时也继续累加。
        private static void IncrementCountersPostfix(ConditionalEvent __instance) {
            // Host only. Adds a second Time.deltaTime to UnitCooldown conditions that count only
            // in range, on remote-possessed units, when the range test below is not met.
            if (!BoltNetwork.IsRunning || !BoltNetwork.IsServer) return;
            if (__instance?.events == null) return;
            Unit unit = GetConditionalEventUnit(__instance);
            if (!IsPossessedByRemoteClient(unit)) return;
            DataHandler d = __instance.data;
            if (d == null) return;
            for (int i = 0; i < __instance.events.Length; i++) {
                ConditionalEventInstance ev = __instance.events[i];
                if (ev?.conditions == null) continue;
                for (int j = 0; j < ev.conditions.Length; j++) {
                    EventCondition cond = ev.conditions[j];
                    if (cond == null || cond.conditionType != EventCondition.ConditionType.UnitCooldown) continue;
                    if (!cond.onlyCountWhenUnitInRange) continue;
                    bool inExtendedRangeOutside = false;
                    // "Inside" means inRange for ExtendedRange, or distanceToTarget below
                    // cooldownRange for ExtendedRangeOrWeaponRange. Any other WhichRange value
                    // never counts as inside.
                    if (cond.whichRange == EventCondition.WhichRange.ExtendedRange && d.inRange) {
                        inExtendedRangeOutside = true;
                    } else if (cond.whichRange == EventCondition.WhichRange.ExtendedRangeOrWeaponRange
                               && d.distanceToTarget < cond.cooldownRange) {
                        inExtendedRangeOutside = true;
                    }
                    // Example: ExtendedRangeOrWeaponRange, distance 12, cooldownRange 10: not
                    // inside, so the counter gains the extra frame time.
                    if (!inExtendedRangeOutside) {
                        cond.counter += Time.deltaTime;
                    }
                }
            }
        }

        /// <summary>
        /// Runs CheckConditionsUpdate as if the unit were AI-controlled. Without input it runs
        /// directly.
        /// </summary>
        private static void ForceAiCheckConditions(ConditionalEvent ce, Unit unit) {
            if (ce == null || unit == null) return;
            if (HasProjectileDodge(ce)) return;

            GeneralInput input = null;
            try {
                input = unit.data != null ? unit.data.input : null;
            } catch { }
            if (input == null) {
                try {
                    ce.CheckConditionsUpdate(false);
                } catch { }
                return;
            }
            // A unit neither locally nor remotely controlled is left to the normal AI update.
            if (!input.hasControl && !input.IsRemotelyControlled) return;
            // A locally controlled unit's ignorePossession event is skipped here.
            if (input.hasControl && ce.ignorePossession) return;

            // The control flags are cleared only for this call and restored in finally, even if
            // the check throws.
            bool savedHasControl = input.hasControl;
            bool savedRemoteControlled = input.IsRemotelyControlled;
            if (savedHasControl) input.hasControl = false;
            if (savedRemoteControlled) input.SetIsRemotelyControlled(false);
            try {
                ce.CheckConditionsUpdate(false);
            } catch {
            } finally {
                if (savedHasControl) input.hasControl = true;
                if (savedRemoteControlled) input.SetIsRemotelyControlled(true);
            }
        }

        /// <summary>
        /// Client-only interception. The host, replays and host execution keep the original path.
        /// </summary>
        private static bool CheckConditionsUpdatePrefix(ConditionalEvent __instance, bool forceFail) {
            if (!BoltNetwork.IsRunning || ApplyingHostSkill || HostExecutingPlayerSkill) return true;
            if (!BoltNetwork.IsClient || BoltNetwork.IsServer) return true;
            if (__instance == null) return true;
            // Events the player cannot control keep their local check.
            if (!__instance.controllableByPlayer) return true;

            Unit unit = GetConditionalEventUnit(__instance);
            if (!PossessionSync.IsUnitPossessedByLocalPlayer(unit)
                && !LinkedPossessionSync.IsClientOwnedCombatUnit(unit)) {
                // Only units this client possesses or owns as combat units are redirected to the
                // host.
                return true;
            }
            // 骑兵的 CE 跳过主机查询，留在客机本地判定。
            if (LinkedPossessionSync.IsCavalryCombatExtra(unit)) return true;

            // Returning false skips the local check, so the host's reply decides the cast.
            SendPlayerSkillQuery(unit, forceFail);
            return false;
        }

        /// <summary>
        /// 客机 -> 主机的技能查询事件。主机在此重新进入原版
        /// ConditionalEvent.CheckConditionsUpdate；冷却/范围/条件判断是权威侧完成的。
        /// </summary>
        internal static void HandleHostPlayerSkillRequest(Unit unit, bool forceFail, byte[] binary) {
            // Ignored unless this is the host and the unit is remote-possessed or a linked extra.
            // Cavalry combat extras are ignored as well.
            if (unit == null || !BoltNetwork.IsServer
                || (!IsPossessedByRemoteClient(unit)
                    && !LinkedPossessionSync.IsHostLinkedExtra(unit)) || LinkedPossessionSync.IsCavalryCombatExtra(unit)) {
                return;
            }
            // Ids are realigned to index order first, so the ids broadcast later match the
            // client's FindConditionalEvent order.
            EnsureConditionalNetworkIds(unit);
            int unitId = unit.InstanceId;
            // Example: a press at 3.00 s is recorded. A forceFail at 3.10 s is dropped, and one at
            // 3.30 s is processed.
            if (forceFail) {
                float pressed;
                if (LastHostSkillPressTime.TryGetValue(unitId, out pressed)
                    && (Time.time - pressed) < 0.25f) return;
            } else {
                LastHostSkillPressTime[unitId] = Time.time;
            }
            // A fail request passes no data, so the last stored target is reused, if any.
            if (!forceFail) ApplyPossessedSkillTarget(unit, binary);
            else ApplyPossessedSkillTarget(unit, null);

            GeneralInput input = null;
            bool oldControl = false;
            try { input = unit.data != null ? unit.data.input : null; } catch { }
            if (input != null) {
                // UnitData.CheckConditions 要求 input.hasControl。
                oldControl = input.hasControl;
                input.hasControl = true;
            }
            // Set for the whole loop so the prefixes pass and CheckConditionsPostfix broadcasts
            // each TurnOn that fires.
            HostExecutingPlayerSkill = true;
            try {
                var events = unit.GetComponentsInChildren<ConditionalEvent>();
                if (events != null) foreach (var ce in events) {
                    if (ce == null || !ce.controllableByPlayer) continue;
                    // extraRange is set to 2 on each player-controllable event and stays at 2
                    // after the call.
                    ce.extraRange = 2f;
                    // The fail chance is zeroed only for this check and restored in finally.
                    float oldFail = ce.failChancePer100Hp;
                    ce.failChancePer100Hp = 0f;
                    try { ce.CheckConditionsUpdate(forceFail); }
                    finally { ce.failChancePer100Hp = oldFail; }
                }
            } catch {
            } finally {
                // Both the flag and the control state are restored even if the loop throws.
                HostExecutingPlayerSkill = false;
                if (input != null) input.hasControl = oldControl;
            }
            // Sent after every request, so the client's cooldowns follow the host's even when
            // nothing fired.
            HostCombatAuthorityPatches.SendPossessedCooldownSnapshot(unit);
        }

        /// <summary>
        /// Client side: sends the host a skill query for the unit, limited to one per unit per
        /// frame.
        /// </summary>
        private static void SendPlayerSkillQuery(Unit unit, bool forceFail) {
            if (unit == null) return;
            int unitId = unit.InstanceId;
            int frame = Time.frameCount;
            // 同一帧内 CheckConditionsUpdate 可能连续被调到（多个 ConditionalEvent 挂在同一个 unit 上），
            // 每个单位每帧只发一次。
            int lastFrame;
            if (LastSkillQueryFrame.TryGetValue(unitId, out lastFrame) && lastFrame == frame) return;
            // A forceFail query is not sent after another forceFail, or within 0.25 s of the last
            // press.
            if (forceFail) {
                bool lastFail;
                float pressed;
                if ((LastSkillQueryFail.TryGetValue(unitId, out lastFail) && lastFail)
                    || (LastSkillQueryPressTime.TryGetValue(unitId, out pressed)
                        && (Time.time - pressed) < 0.25f)) return;
            } else {
                LastSkillQueryPressTime[unitId] = Time.time;
            }
            // Recorded before the entity checks below, so the frame counts as used even if nothing
            // is sent.
            LastSkillQueryFrame[unitId] = frame;
            LastSkillQueryFail[unitId] = forceFail;

            EnsureConditionalNetworkIds(unit);
            var netUnit = FindNetworkUnit(unit);
            // Without an attached, unfrozen entity the query is silently dropped.
            if (netUnit?.entity == null || !netUnit.entity.IsAttached || netUnit.entity.IsFrozen) return;
            try {
                var ev = UnitAttackEvent.Create(netUnit.entity);
                if (ev != null) {
                    // The ForceWeapon value marks the attack event as a skill query.
                    ev.ForceWeapon = PlayerSkillQueryForceWeapon;
                    // The direction carries the press or fail flag: zero for forceFail,
                    // Vector3.right otherwise.
                    ev.ForceDirection = forceFail ? Vector3.zero : Vector3.right;
                    int targetId = GetClientSkillTargetId(unit);
                    // Four bytes of target id. Id 0 means no target, and then no BinaryData is
                    // attached.
                    if (targetId > 0) ev.BinaryData = BitConverter.GetBytes(targetId);
                    ev.Send();
                }
            } catch { }
        }

        /// <summary>
        /// Returns the unit's current target first, then the unit under the possession camera's aim
        /// rigidbody (never the unit itself), otherwise 0.
        /// </summary>
        private static int GetClientSkillTargetId(Unit unit) {
            try {
                if (unit != null && unit.data != null && unit.data.targetData != null && unit.data.targetData.unit != null) {
                    return unit.data.targetData.unit.SmallNetworkId;
                }
            } catch { }
            try {
                if (MainCam.instance == null) return 0;
                var possess = MainCam.instance.GetComponentInParent<CameraAbilityPossess>();
                if (possess == null) return 0;
                Rigidbody aim = possess.targetRig;
                if (aim == null) return 0;
                Unit aimUnit = aim.GetComponentInParent<Unit>();
                if (aimUnit != null && aimUnit != unit) return aimUnit.SmallNetworkId;
            } catch { }
            return 0;
        }

        /// <summary>
        /// justCheck calls and games without a network run the original.
        /// </summary>
        private static bool CheckConditionsPrefix(ConditionalEvent __instance, ConditionalEventInstance eventToCheck, EventCondition.ConditionType conditionCall, bool justCheck, bool forceFail, ref bool __result) {
            if (justCheck) return true;
            if (!BoltNetwork.IsRunning) return true;

            // 重放或主机执行玩家技能时不拦。
            if (ApplyingHostSkill || HostExecutingPlayerSkill) return true;

            Unit unit = GetConditionalEventUnit(__instance);
            if (unit == null) return true;
            // Cavalry extras and mounts always keep the original check on both sides.
            if (LinkedPossessionSync.IsCavalryCombatExtra(unit)
                || CavalryPossessionPatches.IsPlayerSteeredMount(unit)
                || CavalryPossessionPatches.IsLocallyControlledMount(unit)) {
                return true;
            }

            bool isVehicle = LinkedPossessionSync.IsVehicleSubsystem(unit);

            // On the host, only EveryFrame checks are blocked, and only for vehicle subsystems or
            // for player-controllable events of remote-possessed units. Example: EveryFrame on a
            // remote-possessed unit whose event is controllable and not ignorePossession yields
            // false.
            if (BoltNetwork.IsServer) {
                if (conditionCall != EventCondition.ConditionType.EveryFrame) return true;
                if (!isVehicle && IsHostJudgedAutoSkill(__instance)) return true;
                if (!isVehicle && !IsPossessedByRemoteClient(unit)) return true;

                __result = false;
                return false;
            }

            // On a client, every real check on vehicles and on locally possessed or client-owned
            // units fails, so only host broadcasts cast skills.
            if (BoltNetwork.IsClient) {
                if (isVehicle || PossessionSync.IsUnitPossessedByLocalPlayer(unit) || LinkedPossessionSync.IsClientOwnedCombatUnit(unit)) {
                    __result = false;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Host only, after a real check passed. Units outside the three player-driven groups are
        /// left alone.
        /// </summary>
        private static void CheckConditionsPostfix(ConditionalEvent __instance, ConditionalEventInstance eventToCheck, bool justCheck, bool __result) {
            if (justCheck || !__result || !BoltNetwork.IsRunning || !BoltNetwork.IsServer) return;
            Unit unit = GetConditionalEventUnit(__instance);
            if (!IsPossessedByRemoteClient(unit)
                && !CavalryPossessionPatches.IsPlayerSteeredMount(unit)
                && !LinkedPossessionSync.IsHostLinkedExtra(unit)) return;
            // The snapshot goes out for any passing check, including automatic ones outside a
            // player request.
            HostCombatAuthorityPatches.SendPossessedCooldownSnapshot(unit);

            // 只有主机执行客机请求的玩家技能时才广播 TurnOn。
            if (HostExecutingPlayerSkill && eventToCheck != null) {
                var netUnit = FindNetworkUnit(unit);
                if (netUnit != null) BroadcastTurnOn(netUnit, __instance.NetworkId, eventToCheck.NetworkId);
            }
        }

        /// <summary>
        /// Always false off the host. Otherwise true for a remotely controlled unit, or for one
        /// whose possessor connection is neither uint.MaxValue nor 0.
        /// </summary>
        private static bool IsPossessedByRemoteClient(Unit unit) {
            if (unit == null || !BoltNetwork.IsServer) return false;
            if (unit.IsRemotelyControlled) return true;
            uint conn = PossessionSync.GetPossessorConnectionId(unit);
            return conn != uint.MaxValue && conn != 0;
        }

        /// <summary>
        /// Automatic here means the player cannot trigger it, or it ignores possession.
        /// </summary>
        private static bool IsHostJudgedAutoSkill(ConditionalEvent ce) {
            return ce != null && (!ce.controllableByPlayer || ce.ignorePossession);
        }

        /// <summary>
        /// Checks each non-null instance against the given trigger type as a real check without
        /// forceFail.
        /// </summary>
        private static void RunPassiveChecks(ConditionalEvent ce, EventCondition.ConditionType conditionCall) {
            if (ce?.events == null) return;
            for (int i = 0; i < ce.events.Length; i++) {
                if (ce.events[i] != null) ce.CheckConditions(ce.events[i], conditionCall, false, false);
            }
        }

        /// <summary>
        /// True only on the host, for events the player cannot control on remote-possessed units.
        /// </summary>
        private static bool ShouldRunPossessedPassive(ConditionalEvent ce) {
            return ce != null && !ce.controllableByPlayer && IsPossessedByRemoteClient(GetConditionalEventUnit(ce));
        }

        /// <summary>
        /// Replaces the original damage trigger with direct checks, then skips it.
        /// </summary>
        private static bool OnDealDamagePrefix(ConditionalEvent __instance) {
            if (!ShouldRunPossessedPassive(__instance)) return true;
            RunPassiveChecks(__instance, EventCondition.ConditionType.OnDealDamage);
            return false;
        }

        private static bool OnUnitDamagedPrefix(ConditionalEvent __instance) {
            if (!ShouldRunPossessedPassive(__instance)) return true;
            RunPassiveChecks(__instance, EventCondition.ConditionType.OnUnitDamaged);
            return false;
        }

        /// <summary>
        /// Host-judged dodges are checked first and, unlike the other passives, no matter whether
        /// the event is player-controllable.
        /// </summary>
        private static bool OnUnitAttackedPrefix(ConditionalEvent __instance, Rigidbody enemyWeapon) {
            // 躲避由主机判定时，直接按被攻击条件检查。
            if (DodgeMovePatches.ShouldHostJudgeDodge(GetConditionalEventUnit(__instance))) {
                // The attacking weapon is cached before the checks, which may read it.
                __instance.cachedEnemyWeapon = enemyWeapon;
                RunPassiveChecks(__instance, EventCondition.ConditionType.OnUnitAttacked);
                return false;
            }
            if (!ShouldRunPossessedPassive(__instance)) return true;
            __instance.cachedEnemyWeapon = enemyWeapon;
            RunPassiveChecks(__instance, EventCondition.ConditionType.OnUnitAttacked);
            return false;
        }

        private static bool OnUnitAttackPrefix(ConditionalEvent __instance) {
            if (!ShouldRunPossessedPassive(__instance)) return true;
            RunPassiveChecks(__instance, EventCondition.ConditionType.OnUnitAttack);
            return false;
        }

        /// <summary>
        /// Client-only. Host execution and replays keep the real delayed TurnOn.
        /// </summary>
        private static bool DelayTurnOnEventPrefix(ConditionalEvent __instance, ConditionalEventInstance eventToCheck, ref IEnumerator __result) {
            if (ApplyingHostSkill || HostExecutingPlayerSkill) return true;
            if (!BoltNetwork.IsRunning || !BoltNetwork.IsClient || __instance == null || eventToCheck == null) return true;

            Unit unit = GetConditionalEventUnit(__instance);
            if (!PossessionSync.IsUnitPossessedByLocalPlayer(unit)
                && !LinkedPossessionSync.IsClientOwnedCombatUnit(unit)) {
                return true;
            }

            // 骑兵技能放行本地延迟施放。
            if (LinkedPossessionSync.IsCavalryCombatExtra(unit)) return true;

            // 客机不在本地延迟施放技能，改由主机广播的 TurnOn 重放。
            __result = EmptyRoutine();
            return false;
        }

        /// <summary>
        /// On clients the moves of locally possessed units are always suppressed. Client-owned
        /// combat units are suppressed unless they are cavalry.
        /// </summary>
        private static bool DelayMovesAndContinuousEventPrefix(ConditionalEvent __instance, ref IEnumerator __result) {
            if (ApplyingHostSkill) return true;
            if (!BoltNetwork.IsRunning || __instance == null) return true;

            Unit unit = GetConditionalEventUnit(__instance);
            if (BoltNetwork.IsClient) {
                // 本地附身单位一律压掉；客机自有战斗单位中骑兵放行。
                if (PossessionSync.IsUnitPossessedByLocalPlayer(unit)
                    || (LinkedPossessionSync.IsClientOwnedCombatUnit(unit)
                        && !LinkedPossessionSync.IsCavalryCombatExtra(unit))) {
                    __result = EmptyRoutine();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Finishes on its first step without yielding a value.
        /// </summary>
        private static IEnumerator EmptyRoutine() {
            yield break;
        }

        /// <summary>
        /// Order matters: clear isOn, reset the cooldown state, mark the replay and open its 1.5 s
        /// window, then turn on and run the moves under ApplyingHostSkill.
        /// </summary>
        private static void ApplySkill(ConditionalEvent ce, int instanceEventId) {
            if (ce == null) return;

            ResetInstanceIsOn(ce, instanceEventId);
            ApplySkillCooldownState(ce, instanceEventId, true);
            var unit = GetConditionalEventUnit(ce);
            HostCombatAuthorityPatches.MarkReplayNoSpawn(unit);
            if (unit != null) ReplaySkillUntil[unit.InstanceId] = Time.time + 1.5f;

            ApplyingHostSkill = true;
            try {
                ce.TurnOnEvent(instanceEventId);
                ce.DoMovesAndContinuousEvent(instanceEventId);
            } finally {
                // Cleared in finally, so an exception in the skill does not leave every prefix in
                // pass-through mode.
                ApplyingHostSkill = false;
            }
        }

        /// <summary>
        /// Lookup by NetworkId first, then by index. Null when neither matches.
        /// </summary>
        private static ConditionalEventInstance GetEventInstance(ConditionalEvent ce, int instanceEventId) {
            if (ce?.events == null) return null;
            for (int i = 0; i < ce.events.Length; i++) {
                if (ce.events[i] != null && ce.events[i].NetworkId == instanceEventId) {
                    return ce.events[i];
                }
            }
            if (instanceEventId >= 0 && instanceEventId < ce.events.Length) {
                return ce.events[instanceEventId];
            }
            return null;
        }

        /// <summary>
        /// Restarts an instance's cooldown and applies its stun and weapon-stop side effects. An
        /// instance that cannot be found is ignored.
        /// </summary>
        internal static void ApplySkillCooldownState(ConditionalEvent ce, int instanceEventId, bool resetCounters) {
            var inst = GetEventInstance(ce, instanceEventId);
            if (inst == null) return;

            if (resetCounters && inst.conditions != null) {
                for (int i = 0; i < inst.conditions.Length; i++) {
                    var cond = inst.conditions[i];
                    if (cond != null) {
                        // The counter restarts at or below zero. Example: extraRandomCooldown 2
                        // gives a value between -2 and 0, so up to 2 s are added to the cooldown.
                        cond.counter = UnityEngine.Random.Range(0f, -cond.extraRandomCooldown);
                    }
                }
            }

            // A non-zero stun duration stuns every move on this component.
            if (inst.stunAllEventsFor != 0f) {
                ce.StunAllOfMyMovesFor(inst.stunAllEventsFor);
            }

            if (inst.stopWeaponAttacksFor == 0f) return;
            WeaponHandler handler = null;
            try { handler = ce.data?.weaponHandler; } catch { }
            if (handler == null) {
                // Without a weapon handler in the data, the first one under the root object is
                // used.
                try { handler = ce.transform.root.GetComponentInChildren<WeaponHandler>(); } catch { }
            }
            handler?.StopAttacksFor(inst.stopWeaponAttacksFor);
        }

        /// <summary>
        /// Host-side gate for a dodge. It returns false while the lock is active or the cooldown is
        /// not ready, and otherwise restarts the cooldown and sets a new lock.
        /// </summary>
        internal static bool TryBeginDodgeSkill(Unit unit, DodgeMove dodge) {
            if (unit == null || dodge == null) return false;
            EnsureConditionalNetworkIds(unit);
            float until;
            if (DodgeLockUntil.TryGetValue(unit.InstanceId, out until) && Time.time < until) return false;

            ConditionalEvent ce;
            ConditionalEventInstance inst;
            if (TryGetDodgeEvent(unit, dodge, out ce, out inst) && ce != null && inst != null) {
                if (!IsDodgeCooldownReady(ce, inst)) return false;
                ApplySkillCooldownState(ce, inst.NetworkId, true);
                float cooldown = GetCooldownValue(inst);
                // Example: cooldown 3 locks for 3 s, cooldown 0 for 0.8 s, and cooldown 0.05 for
                // 0.12 s.
                DodgeLockUntil[unit.InstanceId] = Time.time + Mathf.Max(0.12f, cooldown > 0f ? cooldown : 0.8f);
                HostCombatAuthorityPatches.SendPossessedCooldownSnapshot(unit);
                return true;
            }
            // With no matching event the dodge is still allowed, with a fixed 0.8 s lock.
            DodgeLockUntil[unit.InstanceId] = Time.time + 0.8f;
            return true;
        }

        /// <summary>
        /// Ready only when the component is not stunned and every UnitCooldown counter is strictly
        /// above its value. Counter 2 against value 2 is not ready.
        /// </summary>
        private static bool IsDodgeCooldownReady(ConditionalEvent ce, ConditionalEventInstance inst) {
            if (ce == null || inst == null) return false;
            try { if (ce.isStunnedFor > 0f) return false; } catch { }
            if (inst.conditions == null) return true;
            for (int i = 0; i < inst.conditions.Length; i++) {
                var cond = inst.conditions[i];
                if (cond != null && cond.conditionType == EventCondition.ConditionType.UnitCooldown
                    && !(cond.counter > cond.value)) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Only components that reference the dodge are scanned. Preference order: an instance that
        /// both uses the dodge and has a cooldown, then the first instance with a cooldown, then
        /// the first instance using the dodge. Failing all three, the dodge's parent component is
        /// tried.
        /// </summary>
        private static bool TryGetDodgeEvent(Unit unit, DodgeMove dodge, out ConditionalEvent ce, out ConditionalEventInstance inst) {
            ce = null;
            inst = null;
            ConditionalEvent lastCe = null;
            ConditionalEventInstance firstInst = null;
            ConditionalEventInstance cooldownInst = null;

            ConditionalEvent[] all = null;
            try { all = unit.GetComponentsInChildren<ConditionalEvent>(); } catch { }
            if (all != null) foreach (var candidate in all) {
                if (candidate == null) continue;
                if (!EventHasDodge(candidate, dodge)) continue;
                if (candidate.events == null) continue;
                for (int i = 0; i < candidate.events.Length; i++) {
                    var candidateInst = candidate.events[i];
                    if (candidateInst == null) continue;
                    bool usesDodge = InstanceUsesDodge(candidateInst, dodge);
                    bool hasCooldown = InstanceHasCooldown(candidateInst);
                    if (usesDodge && hasCooldown) {
                        ce = candidate;
                        inst = candidateInst;
                        return true;
                    }
                    // lastCe tracks the component of the chosen fallback. A cooldown instance
                    // overrides a component taken earlier from a dodge-only instance.
                    if (hasCooldown && cooldownInst == null) {
                        lastCe = candidate;
                        cooldownInst = candidateInst;
                    }
                    if (usesDodge && firstInst == null) {
                        if (lastCe == null) lastCe = candidate;
                        firstInst = candidateInst;
                    }
                }
            }
            if (cooldownInst != null) {
                ce = lastCe;
                inst = cooldownInst;
                return true;
            }
            if (firstInst != null) {
                ce = lastCe;
                inst = firstInst;
                return true;
            }

            // 兜底：DodgeMove 没对上任何 ConditionalEvent 时，从父级找
            try { ce = dodge.GetComponentInParent<ConditionalEvent>(); } catch { }
            if (ce?.events == null) return false;
            for (int i = 0; i < ce.events.Length; i++) {
                if (ce.events[i] != null) {
                    if (InstanceHasCooldown(ce.events[i])) { inst = ce.events[i]; return true; }
                    if (inst == null) inst = ce.events[i];
                }
            }
            return inst != null;
        }

        /// <summary>
        /// Matches when an instance's moves include the dodge, a ProjectileDodgeMove child points
        /// to it, or the dodge is itself a Move child. Inactive children count too.
        /// </summary>
        private static bool EventHasDodge(ConditionalEvent ce, DodgeMove dodge) {
            if (ce == null || dodge == null) return false;
            if (ce.events != null) {
                for (int i = 0; i < ce.events.Length; i++) {
                    if (InstanceUsesDodge(ce.events[i], dodge)) return true;
                }
            }
            try {
                var projectileMoves = ce.GetComponentsInChildren<ProjectileDodgeMove>(true);
                if (projectileMoves != null) {
                    for (int i = 0; i < projectileMoves.Length; i++) {
                        if (projectileMoves[i] != null && projectileMoves[i].dodge == dodge) return true;
                    }
                }
                var moves = ce.GetComponentsInChildren<Move>(true);
                if (moves != null) {
                    for (int i = 0; i < moves.Length; i++) {
                        if (moves[i] == dodge) return true;
                    }
                }
            } catch { }
            return false;
        }

        /// <summary>
        /// Inactive children count too. A lookup error reads as having none.
        /// </summary>
        private static bool HasProjectileDodge(ConditionalEvent ce) {
            if (ce == null) return false;
            try {
                return ce.GetComponentInChildren<ProjectileDodgeMove>(true) != null;
            } catch {
                return false;
            }
        }

        private static bool InstanceHasCooldown(ConditionalEventInstance inst) {
            if (inst?.conditions == null) return false;
            for (int i = 0; i < inst.conditions.Length; i++) {
                if (inst.conditions[i] != null && inst.conditions[i].conditionType == EventCondition.ConditionType.UnitCooldown) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the largest UnitCooldown value, or 0 if there is none. Example: values 2 and 5
        /// give 5.
        /// </summary>
        private static float GetCooldownValue(ConditionalEventInstance inst) {
            if (inst?.conditions == null) return 0f;
            float result = 0f;
            for (int i = 0; i < inst.conditions.Length; i++) {
                var cond = inst.conditions[i];
                if (cond != null && cond.conditionType == EventCondition.ConditionType.UnitCooldown && cond.value > result) {
                    result = cond.value;
                }
            }
            return result;
        }

        // 躲避：把所有使用该 DodgeMove 的 event 冷却 reset 掉（找不到时退回父级 ConditionalEvent），
        // 然后发送冷却快照。
        internal static void ResetAndSyncDodgeCooldowns(Unit unit, DodgeMove dodge) {
            // Restarts every instance whose moves include the dodge. If none does, it restarts all
            // instances of the dodge's parent component.
            if (unit == null) return;
            EnsureConditionalNetworkIds(unit);
            ConditionalEvent[] all = null;
            try { all = unit.GetComponentsInChildren<ConditionalEvent>(); } catch { }
            if (all != null) {
                bool touched = false;
                foreach (var ce in all) {
                    if (ce?.events == null) continue;
                    for (int i = 0; i < ce.events.Length; i++) {
                        var inst = ce.events[i];
                        if (inst?.moves == null) continue;
                        if (InstanceUsesDodge(inst, dodge)) {
                            ApplySkillCooldownState(ce, inst.NetworkId, true);
                            touched = true;
                        }
                    }
                }
                if (!touched && dodge != null) {
                    ConditionalEvent parent = null;
                    try { parent = dodge.GetComponentInParent<ConditionalEvent>(); } catch { }
                    if (parent?.events != null) {
                        for (int i = 0; i < parent.events.Length; i++) {
                            if (parent.events[i] != null) {
                                ApplySkillCooldownState(parent, parent.events[i].NetworkId, true);
                            }
                        }
                    }
                }
            }
            // The snapshot is sent even when nothing was reset.
            HostCombatAuthorityPatches.SendPossessedCooldownSnapshot(unit);
        }

        /// <summary>
        /// Compares each move by reference with the given dodge.
        /// </summary>
        private static bool InstanceUsesDodge(ConditionalEventInstance inst, DodgeMove dodge) {
            if (inst?.moves == null || dodge == null) return false;
            for (int j = 0; j < inst.moves.Length; j++) {
                if (inst.moves[j] == dodge) return true;
            }
            return false;
        }

        // 重置指定 event 的 isOn，避免上一次的 isOn=true 让重放的 TurnOn 失效
        private static void ResetInstanceIsOn(ConditionalEvent ce, int instanceEventId) {
            if (ce == null || ce.events == null) return;
            for (int i = 0; i < ce.events.Length; i++) {
                if (ce.events[i] != null && ce.events[i].NetworkId == instanceEventId) {
                    ce.events[i].isOn = false;
                }
            }
        }

        /// <summary>
        /// Broadcasts a TurnOn with the unit's current cooldown snapshot packed into BinaryData.
        /// Receivers apply data of 9 or more bytes as a snapshot. A missing or detached entity
        /// sends nothing.
        /// </summary>
        private static void BroadcastTurnOn(NetworkUnit networkUnit, int conditionalEventId, int instanceEventId) {
            if (networkUnit == null || networkUnit.entity == null || !networkUnit.entity.IsAttached) return;
            try {
                var send = UnitTurnOnConditionalEvent.Create(networkUnit.entity);
                if (send != null) {
                    send.ConditionalEventId = conditionalEventId;
                    send.InstanceEventId = instanceEventId;
                    if (networkUnit.Unit != null) {
                        send.BinaryData = HostCombatAuthorityPatches.PackPossessedCooldownSnapshot(networkUnit.Unit);
                    }
                    send.Send();
                }
            } catch (Exception ex) {
                Debug.LogWarning("[Caldalin] PossessedSkill 主机广播 TurnOn: " + ex.Message);
            }
        }

        /// <summary>
        /// Prefers the unit from the component's data, then the first Unit under the root object,
        /// otherwise null.
        /// </summary>
        private static Unit GetConditionalEventUnit(ConditionalEvent ce) {
            if (ce == null) return null;
            try {
                if (ce.data != null && ce.data.unit != null) return ce.data.unit;
            } catch { }
            try {
                return ce.transform.root.GetComponentInChildren<Unit>();
            } catch {
                return null;
            }
        }

        /// <summary>
        /// 应用客机发来的目标（或上一次记录的目标），让 UnitData 的距离/角度判定通过，
        /// 并把附身单位转向目标。
        /// </summary>
        private static void ApplyPossessedSkillTarget(Unit unit, byte[] binary) {
            // Data of 4 to 8 bytes holds a target id. Longer data is a cooldown snapshot and is
            // not read here. Example: 4 bytes encoding 37 select the unit whose SmallNetworkId is
            // 37.
            if (unit?.data == null) return;
            int targetId = 0;
            if (binary != null && binary.Length >= 4 && binary.Length < 9) {
                targetId = BitConverter.ToInt32(binary, 0);
            }
            // Without a usable id the last stored target is reused. With neither, the unit's
            // targeting is left unchanged.
            if (targetId <= 0) LastHostSkillTargetId.TryGetValue(unit.InstanceId, out targetId);
            if (targetId <= 0) return;

            Unit target = null;
            try {
                var manager = ServiceLocator.GetService<INetworkUnitsManager>();
                // The id is narrowed to ushort, the type of SmallNetworkId lookups.
                if (manager != null) target = manager.GetUnitBySmallNetworkId((ushort)targetId);
            } catch { }
            if (target?.data == null) return;
            LastHostSkillTargetId[unit.InstanceId] = target.SmallNetworkId;

            Rigidbody targetRig = target.data.mainRig;
            Vector3 selfPos = unit.data.mainRig != null ? unit.data.mainRig.position : unit.transform.position;
            Vector3 direction = (targetRig != null ? targetRig.position : target.data.transform.position) - selfPos;
            float distance = direction.magnitude;
            unit.data.targetMainRig = targetRig;
            unit.data.targetData = target.data;
            unit.data.distanceToTarget = distance;
            // inRange and a zero angle are forced so the distance and angle conditions pass
            // against this target.
            unit.data.inRange = true;
            unit.data.angleToTarget = 0f;
            try {
                var input = unit.data.input;
                // 只按水平方向转向。
                direction.y = 0f;
                // The rotation is set only for a non-trivial horizontal direction, which avoids
                // LookRotation on a near-zero vector.
                if (input != null && direction.sqrMagnitude > 0.001f) input.SetRotation(Quaternion.LookRotation(direction));
            } catch { }
        }

        /// <summary>
        /// Overwrites component ids with their index order and instance ids with their array index,
        /// so both sides address events by the same numbers.
        /// </summary>
        internal static void EnsureConditionalNetworkIds(Unit unit) {
            if (unit == null) return;
            var components = unit.GetComponentsInChildren<ConditionalEvent>();
            if (components == null) return;
            for (int i = 0; i < components.Length; i++) {
                var ce = components[i];
                if (ce == null) continue;
                ce.NetworkId = i;
                var events = ce.events;
                if (events == null) continue;
                for (int j = 0; j < events.Length; j++) {
                    if (events[j] != null) events[j].NetworkId = j;
                }
            }
        }

        /// <summary>
        /// Lookup by NetworkId first, then a scan of Bolt entities with a unit state for the
        /// NetworkUnit that owns this unit.
        /// </summary>
        private static NetworkUnit FindNetworkUnit(Unit unit) {
            if (unit == null || !BoltNetwork.IsRunning) return null;
            try {
                if (unit.NetworkId != 0) {
                    var byNet = MultiplayerHelper.GetNetworkUnit(unit.NetworkId);
                    if (byNet != null) return byNet;
                }
            } catch { }
            foreach (var entity in BoltNetwork.Entities) {
                if (entity == null || !entity.StateIs<IUnitState>()) continue;
                var nu = entity.GetComponent<NetworkUnit>();
                if (nu != null && nu.Unit == unit) return nu;
            }
            return null;
        }

        /// <summary>
        /// Unit id shifted left 16 bits, XORed with the low 8 bits of each event id. Example: unit
        /// 3, component 1, instance 2 gives 196608 ^ 256 ^ 2 = 196866.
        /// </summary>
        private static long MakeKey(int unitInstanceId, int conditionalEventId, int instanceEventId) {
            return ((long)unitInstanceId << 16) ^ ((conditionalEventId & 0xFF) << 8) ^ (instanceEventId & 0xFF);
        }
    }
}
