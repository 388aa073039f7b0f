using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Photon.Bolt;
using Photon.Bolt.Matchmaking;
using Steamworks;
using TFBGames;
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// Harmony prefixes that replace the vote flow: the host changes map and rules itself and
    /// broadcasts the result, and clients only apply what arrives.
    /// </summary>
    internal static class MapVotePatches
    {
        public static void ApplyPatches()
        {
            var harmony = new Harmony("Caldalin.MapVote");

            var reqMap = AccessTools.Method(typeof(NetworkBattleController), "RequestChangeMap", null, null);
            if (reqMap != null)
                harmony.Patch(reqMap, new HarmonyMethod(typeof(MapVotePatches), nameof(RequestChangeMapPrefix)));

            // OnEvent is overloaded per event type, so each overload is looked up by its parameter
            // type. A null lookup skips that patch instead of throwing.
            var onReqMap = AccessTools.Method(typeof(NetworkBattleController), "OnEvent", new[] { typeof(RequestMapChange) }, null);
            if (onReqMap != null)
                harmony.Patch(onReqMap, new HarmonyMethod(typeof(MapVotePatches), nameof(OnRequestMapChangePrefix)));

            var popup = AccessTools.Method(typeof(ModalPanel), "PopUp",
                new[] { typeof(string), typeof(UnityEngine.Events.UnityAction), typeof(string), typeof(float), typeof(bool), typeof(string[]) }, null);
            if (popup != null)
                harmony.Patch(popup, new HarmonyMethod(typeof(MapVotePatches), nameof(WaitingPopupPrefix)));

            var reqRule = AccessTools.Method(typeof(NetworkBattleController), "RequestChangeRule", null, null);
            if (reqRule != null)
                harmony.Patch(reqRule, new HarmonyMethod(typeof(MapVotePatches), nameof(RequestChangeRulePrefix)));

            var sendSettings = AccessTools.Method(typeof(MultiplayerSettingsMenu), "SendSettingsProposal", null, null);
            if (sendSettings != null)
                harmony.Patch(sendSettings, new HarmonyMethod(typeof(MapVotePatches), nameof(SendSettingsProposalPrefix)));

            var onReqRules = AccessTools.Method(typeof(NetworkBattleController), "OnEvent", new[] { typeof(RequestRulesChange) }, null);
            if (onReqRules != null)
                harmony.Patch(onReqRules, new HarmonyMethod(typeof(MapVotePatches), nameof(OnRequestRulesChangePrefix)));

            var onRespRule = AccessTools.Method(typeof(NetworkBattleController), "OnEvent", new[] { typeof(RespondRuleChange) }, null);
            if (onRespRule != null)
                harmony.Patch(onRespRule, new HarmonyMethod(typeof(MapVotePatches), nameof(OnRespondRuleChangePrefix)));

            var onRespMap = AccessTools.Method(typeof(NetworkBattleController), "OnEvent", new[] { typeof(RespondMapChange) }, null);
            if (onRespMap != null)
                harmony.Patch(onRespMap, new HarmonyMethod(typeof(MapVotePatches), nameof(OnRespondMapChangePrefix)));

            Debug.Log("[Caldalin] MapVotePatches: 禁止客机换图投票，主机直接切场景");
        }

        private static bool RequestChangeMapPrefix(NetworkBattleController __instance, MapAsset.MapType mapType, int mapIndex)
        {
            if (!BoltNetwork.IsRunning) return true;

            // 客机：不允许直接发 RequestMapChange，绕过投票
            if (!BoltNetwork.IsServer)
            {
                Debug.Log("[Caldalin] 已拦截客机换图请求");
                return false;
            }

            // 主机：不发 RequestMapChange（服务端不处理），直接换图并广播
            try
            {
                var token = RoomProps.CurrentToken();
                // Without a session token the map still switches and is broadcast; only the
                // matchmaking session keeps its old map.
                if (token != null)
                {
                    NetworkSessionHelper.UpdateMap(token, mapType, mapIndex);
                    BoltMatchmaking.UpdateSession(token);
                }
                Debug.Log($"[Caldalin] 主机换图：type={(int)mapType} index={mapIndex}，广播给客机");
                // The map starts locally before the broadcast. If this throws, the catch returns
                // true and the original request runs, so no response goes out for a map that never
                // loaded.
                RoomPasswordSystem.StartGameWithMap(mapType, mapIndex);
                // Only clients are targeted. The host has already started the map above, so
                // receiving its own response would load the map a second time.
                var event_ = RespondMapChange.Create(GlobalTargets.AllClients, ReliabilityModes.ReliableOrdered);
                event_.Status = true;
                event_.MapType = (int)mapType;
                event_.MapIndex = mapIndex;
                event_.Send();
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[Caldalin] 主机直接换图失败: " + e.Message);
                // Falling back to the original lets the stock request path run when the direct
                // switch fails.
                return true;
            }

            return false;
        }

        private static bool OnRespondMapChangePrefix(RespondMapChange response)
        {
            // Only successful responses on a client are taken over. Anything else goes to the
            // original handler.
            if (!BoltNetwork.IsClient || response == null || !response.Status) return true;
            // The response carries only type and index, so an empty string and false are passed
            // for the remaining arguments.
            GameModeSwitchPatches.HandleClientMapStart(response.MapType, response.MapIndex, "", false);
            return false;
        }

        private static bool OnRequestMapChangePrefix()
        {
            // 服务端不处理 RequestMapChange，客机被拦截后也不会发。若仍收到则直接跳过
            if (!BoltNetwork.IsRunning) return true;
            return false;
        }

        private static bool WaitingPopupPrefix(string popUptext, ref int __result)
        {
            // The host never waits for an answer now, so both waiting prompts are suppressed with
            // a result of 0. Clients still see them.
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
            return true;
        }

        private static bool SendSettingsProposalPrefix()
        {
            // Clients cannot send settings proposals. The host and offline play keep the original.
            if (BoltNetwork.IsClient)
            {
                return false;
            }
            return true;
        }

        private static bool RequestChangeRulePrefix(NetworkBattleController __instance, int maxUnits, int maxBudget, bool blindMode)
        {
            if (!BoltNetwork.IsRunning) return true;

            // 客机：不直接改规则
            if (!BoltNetwork.IsServer)
            {
                return false;
            }

            // 主机：不发 RequestRulesChange，直接更新规则并广播
            try
            {
                var ruleSetting = __instance.m_maxUnitsAllowed;
                // The requested unit count is clamped to the controller's limit, e.g. 120 with a
                // limit of 100 gives 100. The budget and blind mode pass through unchanged.
                var allowedRule = maxUnits <= ruleSetting ? maxUnits : ruleSetting;
                // The host applies the accepted rule through the response path instead of sending
                // a request.
                __instance.RespondToRuleChange(true, allowedRule, maxBudget, blindMode);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[Caldalin] RequestChangeRulePrefix: " + e.Message);
                return true;
            }

            return false;
        }

        private static bool OnRequestRulesChangePrefix()
        {
            if (!BoltNetwork.IsRunning) return true;

            // 服务端不处理规则修改请求，我们直接在 RequestChangeRulePrefix 里处理
            return false;
        }

        private static bool OnRespondRuleChangePrefix(NetworkBattleController __instance, RespondRuleChange response)
        {
            if (!BoltNetwork.IsRunning || __instance == null || response == null)
                return true;

            if (!response.Status)
                return true;

            try
            {
                var settings = __instance.m_projectMarsGameSettings ?? ServiceLocator.GetService<ProjectMarsGameSettingsAsset>();
                if (settings == null)
                    return true;

                // The cap is applied again on receipt, so a value above this side's limit is still
                // clamped.
                var cap = __instance.m_maxUnitsAllowed;
                var uc = settings.UnitCap;
                // UnitCap and GameBudget are copied, edited and assigned back, which is required
                // if they are value types.
                uc.current = response.MaxUnits <= cap ? response.MaxUnits : cap;
                settings.UnitCap = uc;

                var gb = settings.GameBudget;
                gb.current = response.MaxBudget;
                settings.GameBudget = gb;

                settings.ProjectMarsTurnStyle = response.BlindMode ? ProjectMarsGameSettingsAsset.TurnStyle.Blinds : ProjectMarsGameSettingsAsset.TurnStyle.Sequential;

                __instance.blindMode = response.BlindMode;
                __instance.maxBudget = response.MaxBudget;

                var menu = __instance.m_settingsMenu;
                // Fallback for when the controller holds no menu reference, so the waiting popup
                // can still be closed.
                if (menu == null)
                    menu = Object.FindObjectOfType<MultiplayerSettingsMenu>();
                if (menu != null)
                    menu.CloseWaitingForResponsePopup();

                // The reload comes last, so it sees the settings and fields written above.
                __instance.ReloadMapAfterSettingsChange();
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[Caldalin] OnRespondRuleChangePrefix: " + e.Message);
                // On failure the original handler processes the response, possibly after some
                // settings were already written.
                return true;
            }

            return false;
        }
    }
}
