// Stand-in for the two other plug-ins that the plug-in talks to (a four-teams mod and a multi-team
// "foreign forces" mod), written for this project: only what the plug-in uses. Both are soft
// dependencies: nothing here runs unless a host or test loads them.
using System.Runtime.CompilerServices;
using BepInEx;

namespace Lilzalupa.FourTeams
{
    [BepInPlugin("dorberel.tabs.fourteams", "FourTeams", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance;
        public bool FourEnabled { get; private set; }

        private void Awake() { Instance = this; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ToggleMode()
        {
            FourEnabled = !FourEnabled;
            Logger.LogInfo("Four teams " + (FourEnabled ? "on" : "off"));
        }
    }
}

// The plug-in only imports these namespaces.
namespace FourTeams { internal static class Namespace { } }
namespace FourTeams.Utils { internal static class Namespace { } }

namespace Mod_Name
{
    public static class MultiTeamBattlePatches
    {
        public static int AliveTeamsCacheVersion { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void InvalidateAliveTeamsCache() => AliveTeamsCacheVersion++;
    }
}
