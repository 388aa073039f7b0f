/*
 * After GameStateManager enters the battle or placement state, this clears the alive-teams cache
 * of the plug-in registered as Mod_Name.MultiTeam. ApplyPatches adds these Harmony postfixes only
 * when BepInEx's chainloader lists that plug-in.
 */
namespace Caldalin
{
    /// <summary>
    /// 存在 Mod_Name.MultiTeam 时，在进入战斗/布置阶段后使其存活队伍缓存失效。
    /// </summary>
    static class ForeignForcesInterop
    {
        private const string ForeignForcesGuid = "Mod_Name.MultiTeam";
        public static void ApplyPatches()
        {
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(ForeignForcesGuid)) return;
            var harmony = new HarmonyLib.Harmony("Caldalin.ForeignForces");
            var post = new HarmonyLib.HarmonyMethod(typeof(ForeignForcesInterop), nameof(InvalidateAliveTeams));
            harmony.Patch(HarmonyLib.AccessTools.Method(typeof(Landfall.TABS.GameState.GameStateManager), "EnterBattleState"),
                postfix: post);
            harmony.Patch(HarmonyLib.AccessTools.Method(typeof(Landfall.TABS.GameState.GameStateManager), "EnterPlacementState"),
                postfix: post);
        }
        private static void InvalidateAliveTeams() { InvalidateNow(); }
        /// <summary>
        /// Kept out of line so the JIT resolves the MultiTeam type only when this method runs. Only
        /// a postfix applied after the plug-in was found can call it.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void InvalidateNow() { Mod_Name.MultiTeamBattlePatches.InvalidateAliveTeamsCache(); }
    }
}
