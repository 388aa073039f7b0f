// Stand-in for Steamworks.NET (the Steam API wrapper), written for this project: only what the plug-in uses.
namespace Steamworks
{
    public static class SteamFriends
    {
        // No Steam client here: the persona name is the local user name.
        public static string GetPersonaName() => string.IsNullOrEmpty(System.Environment.UserName) ? "Player" : System.Environment.UserName;
    }
}
