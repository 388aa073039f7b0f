/*
 * Returns the local Steam persona name, or null if the Steamworks call throws.
 */
using Steamworks;

namespace Caldalin
{
    internal static class SteamName
    {
        public static string Local()
        {
            try { return SteamFriends.GetPersonaName(); }
            catch { return null; }
        }
    }
}
