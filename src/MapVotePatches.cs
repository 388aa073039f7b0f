/*
 * Replaces the multiplayer map and rule voting with host-only control by installing Harmony
 * prefixes on NetworkBattleController, ModalPanel and MultiplayerSettingsMenu. ApplyPatches must
 * run before the patched methods are used. On the server, a map request updates the matchmaking
 * session, starts the scene and broadcasts a RespondMapChange, which each client's prefix passes
 * to GameModeSwitchPatches.HandleClientMapStart. Clients cannot send map or settings requests,
 * incoming request events are dropped while Bolt runs, and the server's waiting popups are
 * suppressed. Each prefix returns true to run the original method and false to skip it, and caught
 * exceptions return true so the game's own logic takes over.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using Photon.Bolt;
using Photon.Bolt.Matchmaking;
using Photon.Bolt.Utils;
using Landfall.TABS;
using TFBGames;

namespace Caldalin
{
    /// <summary>
    /// 多人房换图：禁止客机发起投票，主机直接换图 / 改规则。
    /// RequestChangeMap / RequestChangeRule 在客机直接拦，服务器直接执行并广播。
    /// 拦 RequestMapChange / RequestRulesChange 事件和 MultiplayerSettingsMenu.SendSettingsProposal。
    /// OnEvent(RespondRuleChange) 直接应用设置，包 try-catch。
    /// 服务器不显示等待投票的 popup。
    /// </summary>
    internal static class MapVotePatches
    {
        public static void ApplyPatches()
        {
            // Every patch installed below is registered under this one Harmony id.
            var harmony = new Harmony("Caldalin.MapVote");

            // ── 拦 RequestChangeMap（公共入口）——客机直接拦，服务器直接换图 ──────
            var reqChangeMapMethod = AccessTools.Method(typeof(NetworkBattleController), nameof(NetworkBattleController.RequestChangeMap));
            // Each target is resolved by reflection and patched only when found, so a missing
            // target leaves that path with its original behaviour instead of throwing.
            if (reqChangeMapMethod != null)
            {
                harmony.Patch(
                    reqChangeMapMethod,
                    prefix: new HarmonyMethod(typeof(MapVotePatches), nameof(RequestChangeMapPrefix)));
            }

            // ── 拦 OnEvent(RequestMapChange)——联机时直接拒 ────────────────────────
            var reqChangeMapEventMethod = AccessTools.Method(typeof(NetworkBattleController), "OnEvent",
                new Type[] { typeof(RequestMapChange) });
            // OnEvent has one overload per event type, so the Type array picks the
            // RequestMapChange overload.
            if (reqChangeMapEventMethod != null)
            {
                harmony.Patch(
                    reqChangeMapEventMethod,
                    prefix: new HarmonyMethod(typeof(MapVotePatches), nameof(OnRequestMapChangePrefix)));
            }

            // ── 服务器按 popup 文本抑制等待投票的 popup ──────────────────────────
            var modalPopUpMethod = AccessTools.Method(typeof(ModalPanel), "PopUp",
                new Type[] {
                    typeof(string),
                    typeof(UnityEngine.Events.UnityAction),
                    typeof(string),
                    typeof(float),
                    typeof(bool),
                    typeof(string[])
                });
            // The six parameter types must match the PopUp overload exactly, otherwise the lookup
            // returns null and the server shows its waiting popups again.
            if (modalPopUpMethod != null)
            {
                harmony.Patch(
                    modalPopUpMethod,
                    prefix: new HarmonyMethod(typeof(MapVotePatches), nameof(WaitingPopupPrefix)));
            }

            // ── 拦 RequestChangeRule（公共入口）——客机直接拦，服务器直接应用 ──────
            var reqChangeRuleMethod = AccessTools.Method(typeof(NetworkBattleController), nameof(NetworkBattleController.RequestChangeRule));
            if (reqChangeRuleMethod != null)
            {
                harmony.Patch(
                    reqChangeRuleMethod,
                    prefix: new HarmonyMethod(typeof(MapVotePatches), nameof(RequestChangeRulePrefix)));
            }

            // ── 拦 MultiplayerSettingsMenu.SendSettingsProposal（绕过公共 API）─────
            var menuProposalMethod = AccessTools.Method(typeof(MultiplayerSettingsMenu), "SendSettingsProposal");
            // SendSettingsProposal is found by its string name, so renaming it leaves the menu
            // path unpatched with no error.
            if (menuProposalMethod != null)
            {
                harmony.Patch(
                    menuProposalMethod,
                    prefix: new HarmonyMethod(typeof(MapVotePatches), nameof(SendSettingsProposalPrefix)));
            }

            // ── 拦 OnEvent(RequestRulesChange)——客机发的设置变更事件 ─────────────
            var proposalSettingsMethod = AccessTools.Method(typeof(NetworkBattleController), "OnEvent",
                new Type[] { typeof(RequestRulesChange) });
            if (proposalSettingsMethod != null)
            {
                harmony.Patch(
                    proposalSettingsMethod,
                    prefix: new HarmonyMethod(typeof(MapVotePatches), nameof(OnRequestRulesChangePrefix)));
            }

            // ── 拦 OnEvent(RespondRuleChange)——同意时直接应用设置 ─────────────────
            var respondRuleMethod = AccessTools.Method(typeof(NetworkBattleController), "OnEvent",
                new Type[] { typeof(RespondRuleChange) });
            if (respondRuleMethod != null)
            {
                harmony.Patch(
                    respondRuleMethod,
                    prefix: new HarmonyMethod(typeof(MapVotePatches), nameof(OnRespondRuleChangePrefix)));
            }

            // ── 拦 OnEvent(RespondMapChange)——客机收到主机广播后开始加载地图 ───────
            var respondMapMethod = AccessTools.Method(typeof(NetworkBattleController), "OnEvent",
                new Type[] { typeof(RespondMapChange) });
            if (respondMapMethod != null)
            {
                harmony.Patch(
                    respondMapMethod,
                    prefix: new HarmonyMethod(typeof(MapVotePatches), nameof(OnRespondMapChangePrefix)));
            }

            // Logged once after all lookups, whether or not every target was found and patched.
            Debug.Log("[Caldalin] MapVotePatches: 禁止客机换图投票，主机直接切场景");
        }

        // ───────────────────── RequestChangeMap prefix ─────────────────────

        /// <summary>
        /// 主机发起换图时，直接设置场景名并广播给客机。
        /// 客机发起时直接拦截。
        /// </summary>
        private static bool RequestChangeMapPrefix(
            NetworkBattleController __instance,
            MapAsset.MapType mapType,
            int mapIndex)
        {
            // Outside a running Bolt session the original map change runs unchanged.
            if (!BoltNetwork.IsRunning) return true;

            if (BoltNetwork.IsServer)
            {
                // 主机直接换图，不走客机投票流程
                try
                {
                    // 1) 更新 BoltMatchmaking.CurrentSession.MapType / MapIndex
                    //    （sv-caption 投票显示走这个 SoT，不更新会显示旧地图名）
                    var session = BoltMatchmaking.CurrentSession;
                    if (session != null)
                    {
                        // The token is first read through BoltUtils, and exceptions from that call
                        // are swallowed so the reflective fallback below can still be tried.
                        object token = null;
                        try { token = BoltUtils.GetProtocolToken(session); }
                        catch { }
                        if (token == null)
                            token = session.GetType().GetMethod("GetProtocolToken")?.Invoke(session, null);
                        if (token != null)
                        {
                            // 反射找 NetworkSessionHelper.UpdateMap(IProtocolToken token, MapAsset.MapType mapType, int mapIndex)
                            foreach (var m in typeof(NetworkSessionHelper).GetMethods())
                            {
                                // Selects an UpdateMap overload with exactly three parameters
                                // whose second parameter type name contains "MapType", which
                                // distinguishes it from any other UpdateMap overloads.
                                if (m.Name != "UpdateMap") continue;
                                var ps = m.GetParameters();
                                if (ps.Length == 3 && ps[1].ParameterType.Name.Contains("MapType"))
                                {
                                    // The null target means the matched method must be static; an
                                    // instance method would throw here and the outer catch would
                                    // fall back to the original.
                                    m.Invoke(null, new object[] { token, mapType, mapIndex });
                                    // Stops after the first matching overload so the session is
                                    // updated only once.
                                    break;
                                }
                            }
                            // Pushes the updated token back to matchmaking only when it implements
                            // IProtocolToken.
                            if (token is IProtocolToken itoken)
                                BoltMatchmaking.UpdateSession(itoken);
                        }
                    }

                    Debug.Log($"[Caldalin] 主机换图：type={(int)mapType} index={mapIndex}，广播给客机");

                    // 2) 设置场景名
                    RoomPasswordSystem.StartGameWithMap(mapType, mapIndex);

                    // 3) 手动广播给所有已连接的客机
                    var respond = RespondMapChange.Create(
                        GlobalTargets.AllClients,
                        ReliabilityModes.ReliableOrdered);
                    // Status must be true, because OnRespondMapChangePrefix on clients ignores
                    // responses without it and hands them to the original handler.
                    respond.Status   = true;
                    respond.MapType  = (int)mapType;
                    respond.MapIndex = mapIndex;
                    respond.Send();
                }
                catch (Exception ex)
                {
                    // Steps completed before the exception, such as the session update or scene
                    // start, are not undone before the original runs.
                    Debug.LogWarning($"[Caldalin] 主机直接换图失败: {ex.Message}");
                    return true; // 降级到原版
                }

                // Skipping the original avoids the vote round-trip entirely.
                return false; // 跳过原 RequestChangeMap
            }
            else
            {
                Debug.Log("[Caldalin] 已拦截客机换图请求");
                // A client's map request is dropped locally and nothing is sent.
                return false;
            }
        }

        // ───────────────────── OnEvent(RespondMapChange) prefix ─────────────────────

        /// <summary>
        /// 客机收到主机广播的 RespondMapChange 事件。
        /// HandleClientMapStart 会清理 classSelection 并调用 LoadingSceneManager.StartGame。
        /// 成功后返回 false 跳过原版 OnEvent（避免 IsServer 为 false 时的其他逻辑）。
        /// </summary>
        private static bool OnRespondMapChangePrefix(RespondMapChange response)
        {
            // Acts only on clients receiving an accepted response; servers, null responses and
            // rejected responses run the original handler.
            if (!BoltNetwork.IsClient || response == null || !response.Status)
                return true;

            // The map fields arrive as the ints set by the host's broadcast and are passed
            // straight through.
            GameModeSwitchPatches.HandleClientMapStart(response.MapType, response.MapIndex, "", false);
            // Once the map start has been handed off, the original OnEvent is skipped.
            return false;
        }

        // ───────────────────── OnEvent(RequestMapChange) prefix ─────────────────────

        /// <summary>
        /// 联机时阻止处理 RequestMapChange 事件。
        /// </summary>
        private static bool OnRequestMapChangePrefix()
        {
            // While Bolt runs, every RequestMapChange event is dropped on server and clients, so
            // maps change only through the host's broadcast.
            if (BoltNetwork.IsRunning)
                return false;
            return true;
        }

        // ───────────────────── ModalPanel.PopUp prefix ─────────────────────

        /// <summary>
        /// 服务器上抑制以下等待 popup：
        /// - "MP_POPUP_MAPCHANGE_WAITING_FOR_PLAYER"
        /// - "MP_POPUP_WAITING_FOR_PROPOSAL_ANSWER"（settings proposal 等客机回答 popup）
        /// 其他文本走原版。
        /// </summary>
        private static bool WaitingPopupPrefix(string popUptext, ref int __result)
        {
            // Harmony binds popUptext by name to the original parameter, and __result (declared
            // ref int) becomes the return value the caller sees, here 0 instead of what PopUp
            // would return.
            if (popUptext == "MP_POPUP_MAPCHANGE_WAITING_FOR_PLAYER" && BoltNetwork.IsServer)
            {
                __result = 0;
                return false;
            }

            if (popUptext == "MP_POPUP_WAITING_FOR_PROPOSAL_ANSWER" && BoltNetwork.IsServer)
            {
                __result = 0;
                return false;
            }

            // Any other text, and both waiting keys on a client, show the popup normally.
            return true;
        }

        // ───────────────────── SendSettingsProposal prefix ─────────────────────

        /// <summary>
        /// 客机不允许发送设置提议；主机走原版。
        /// </summary>
        private static bool SendSettingsProposalPrefix()
        {
            // Only clients are blocked; the server and offline play run the original proposal.
            if (BoltNetwork.IsClient)
                return false;
            return true;
        }

        // ───────────────────── RequestChangeRule prefix ─────────────────────

        /// <summary>
        /// 拦 NetworkBattleController.RequestChangeRule 公共入口（主机设置按钮点击经此路径）；
        /// 客机（IsClient）返回 false 拦截；
        /// 服务器（IsServer）直接调用 RespondToRuleChange，跳过原版 RequestChangeRule。
        /// </summary>
        private static bool RequestChangeRulePrefix(
            NetworkBattleController __instance,
            int maxUnits,
            int maxBudget,
            bool blindMode)
        {
            // Offline, the original rule change runs unchanged.
            if (!BoltNetwork.IsRunning) return true;

            if (BoltNetwork.IsServer)
            {
                // 主机直接同意规则变更
                try
                {
                    // The cap is read from the private field m_maxUnitsAllowed; the (int) cast
                    // throws if the field holds another type, which the catch turns into a
                    // fallback.
                    var maxUnitsAllowedField = AccessTools.Field(typeof(NetworkBattleController), "m_maxUnitsAllowed");
                    int maxUnitsAllowed = maxUnitsAllowedField != null
                        ? (int)maxUnitsAllowedField.GetValue(__instance)
                        : maxUnits;

                    // Clamps the requested unit count, e.g. maxUnits 20 with a cap of 12 gives 12,
                    // while 8 stays 8; without the field the cap equals maxUnits, so no clamp
                    // applies.
                    int newMaxUnits = maxUnits <= maxUnitsAllowed ? maxUnits : maxUnitsAllowed;
                    // Accepts the request with the clamped unit count, while budget and blind mode
                    // pass through unchanged.
                    __instance.RespondToRuleChange(true, newMaxUnits, maxBudget, blindMode);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[Caldalin] RequestChangeRulePrefix: {ex.Message}");
                    // On failure the original RequestChangeRule runs instead.
                    return true; // 降级到原版
                }
            }

            // Reached both after a successful host change and on every client call, so a client's
            // call does nothing.
            return false; // 拦截——客机 + 服务器都不走原版 RequestChangeRule
        }

        // ───────────────────── OnEvent(RequestRulesChange) prefix ─────────────────────

        /// <summary>
        /// 拦截 RequestRulesChange 事件（MultiplayerSettingsMenu 发的设置变更请求）。
        /// 客机侧已被 RequestChangeRulePrefix 拦截，正常情况下不会发此事件。
        /// 联机时此处直接拒绝，不让设置被客机篡改。
        /// </summary>
        private static bool OnRequestRulesChangePrefix()
        {
            // Offline the original handler runs; online every RequestRulesChange is dropped.
            if (!BoltNetwork.IsRunning) return true;

            // 无论主机还是客机，都直接拒绝
            return false;
        }

        // ───────────────────── OnEvent(RespondRuleChange) prefix ─────────────────────

        /// <summary>
        /// 收到同意的 RespondRuleChange 时直接应用设置、关闭等待 popup 并重新加载地图。
        /// 包 try-catch，出错时回落原版。
        /// </summary>
        private static bool OnRespondRuleChangePrefix(NetworkBattleController __instance, RespondRuleChange response)
        {
            // Without a session, controller or response there is nothing to apply, so the original
            // handler runs.
            if (!BoltNetwork.IsRunning || __instance == null || response == null)
                return true;

            // Rejected responses follow the original handling.
            if (!response.Status)
                return true;

            try
            {
                // Private members are looked up by name on each call; any that are missing come
                // back null and the code below falls back for each one.
                var settingsField = AccessTools.Field(typeof(NetworkBattleController), "m_projectMarsGameSettings");
                var maxUnitsAllowedField = AccessTools.Field(typeof(NetworkBattleController), "m_maxUnitsAllowed");
                var settingsMenuField = AccessTools.Field(typeof(NetworkBattleController), "m_settingsMenu");
                var reloadMethod = AccessTools.Method(typeof(NetworkBattleController), "ReloadMapAfterSettingsChange");

                // Settings come from the controller's field or else from the ServiceLocator, and
                // if neither yields an asset the original handler runs.
                var settings = settingsField?.GetValue(__instance) as ProjectMarsGameSettingsAsset
                    ?? ServiceLocator.GetService<ProjectMarsGameSettingsAsset>();
                if (settings == null)
                    return true;

                // Uses the same clamp as RequestChangeRulePrefix, e.g. MaxUnits 20 with
                // m_maxUnitsAllowed 12 sets current to 12.
                int maxUnitsAllowed = maxUnitsAllowedField != null
                    ? (int)maxUnitsAllowedField.GetValue(__instance)
                    : response.MaxUnits;

                // 应用响应中的设置
                var unitCap = settings.UnitCap;
                unitCap.current = response.MaxUnits <= maxUnitsAllowed ? response.MaxUnits : maxUnitsAllowed;
                // Writing unitCap back through the setter makes the change take effect whether
                // UnitCap is a struct or a reference type.
                settings.UnitCap = unitCap;

                var gameBudget = settings.GameBudget;
                gameBudget.current = response.MaxBudget;
                settings.GameBudget = gameBudget;

                // BlindMode true selects the Blind turn style; false selects BuildAndBattle.
                if (response.BlindMode)
                    settings.ProjectMarsTurnStyle = ProjectMarsGameSettingsAsset.TurnStyle.Blind;
                else
                    settings.ProjectMarsTurnStyle = ProjectMarsGameSettingsAsset.TurnStyle.BuildAndBattle;

                // Budget and blind mode are mirrored onto the controller, but the clamped unit
                // count is stored only in the settings asset.
                __instance.blindMode = response.BlindMode;
                __instance.maxBudget = response.MaxBudget;

                // 关闭等待投票的 popup
                var menu = settingsMenuField?.GetValue(__instance) as MultiplayerSettingsMenu
                    ?? UnityEngine.Object.FindObjectOfType<MultiplayerSettingsMenu>();
                // The (object) cast checks only for a null reference and bypasses
                // UnityEngine.Object's overloaded equality.
                if ((object)menu != null)
                    menu.CloseWaitingForResponsePopup();

                // 强制重新加载地图以应用新设置
                if (reloadMethod != null)
                    reloadMethod.Invoke(__instance, null);
                else
                    TABSSceneManager.ReloadMap();
            }
            catch (Exception ex)
            {
                // Settings already written before the exception stay applied when the original
                // handler then runs.
                Debug.LogWarning($"[Caldalin] OnRespondRuleChangePrefix: {ex.Message}");
                return true;
            }

            // Skips the original because the settings and the map reload are already done.
            return false; // 拦截——设置已应用，不走原版
        }
    }
}
