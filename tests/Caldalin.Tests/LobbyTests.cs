/*
 * Drives the online lobby end to end through EngineLoop. EngineLoop advances frames, records every
 * drawn widget as a "kind: text" string in Drawn, and clicks buttons or types text by label. Each
 * test starts from Plugin.Offline and seeds rooms with ListRoom into both the room list read
 * through Cloud and Bolt's SessionList. It then asserts on Drawn, on room properties and on the
 * packets collected by Plugin.Sent. The finally blocks hide the lobby, go offline and clear Cloud,
 * so rooms and sessions from one test do not leak into the next.
 */
using System.Linq;
using Photon.Bolt;
using Landfall.TABS;
using Photon.Bolt.Matchmaking;
using TFBGames;
using UdpKit.Platform.Photon;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Caldalin.Tests
{
    public class LobbyTests
    {
        /// <summary>
        /// The button is looked up by its object name in the menu's container after one frame. The
        /// German check then shows that the label id is read again when the language changes, not
        /// fixed when the button is made.
        /// </summary>
        [Fact]
        public void MainMenuButtonOpensRoomListAndFollowsLanguage()
        {
            Plugin.Offline();
            var menu = new GameObject("Menu").AddComponent<MainMenuButtons>();
            try
            {
                EngineLoop.Frame();
                var button = menu.m_ButtonsContainer.Find("MP16_ModLobbyButton");
                Assert.Equal("Online Mod", button.GetComponentInChildren<LocalizeText>().LocaleID);
                Assert.Contains(button.GetComponent<Button>(), menu.NavigationOrder);
                button.GetComponent<Button>().onClick.Invoke();
                EngineLoop.Frame();
                Assert.Contains("window: Online Mod - Rooms", EngineLoop.Drawn);
                Localizer.SetLanguage(Localizer.Language.German);
                Assert.Equal("Online-Mod", button.GetComponentInChildren<LocalizeText>().LocaleID);
            }
            finally
            {
                // Restoring English and destroying the menu here keeps later tests from seeing
                // German ids or a second lobby button.
                Localizer.SetLanguage(Localizer.Language.English);
                ModLobbyUIManager.Hide();
                Object.Destroy(menu.gameObject);
                EngineLoop.Frame();
            }
        }

        /// <summary>
        /// Rooms are sorted by their properties. The room with MP16_Mod "0" is left out, while the
        /// room with a password and a lock flag but no MP16_Mod key still counts, which gives "2
        /// mod rooms". MP16_Mode 1 is shown as Classic, MP16_Started and MP16_Locked pick the
        /// status words on each row, and player counts are shown against 16.
        /// </summary>
        [Fact]
        public void RoomListShowsOnlyModRoomsWithTheirStateAndRefreshes()
        {
            Plugin.Offline();
            ListRoom("Mod-1", 3, ("MP16_Mod", "1"), ("MP16_Mode", 1), ("MP16_Started", 1), ("HostPlayerDisplayName", "Alice"));
            ListRoom("Pw-2", 2, ("MP16_Password", "secret"), ("MP16_Locked", 1));
            ListRoom("Vanilla", 1, ("MP16_Mod", "0"));
            try
            {
                ModLobbyUIManager.ShowRoomList();
                EngineLoop.Frame();
                Assert.Contains("label: 2 mod rooms", EngineLoop.Drawn);
                Assert.Contains("label: Host: Alice", EngineLoop.Drawn);
                Assert.Contains("label: Mode: Classic", EngineLoop.Drawn);
                Assert.Contains("label: Players: 3/16    Scene started    Unlocked", EngineLoop.Drawn);
                Assert.Contains("label: Players: 2/16    Scene not started    Locked", EngineLoop.Drawn);
                Assert.DoesNotContain("label: Room: Vanilla", EngineLoop.Drawn);
                // A locked room's row offers a "Locked" button; clicking it must leave Bolt
                // stopped and the room list still on screen.
                Assert.Contains("button: Locked", EngineLoop.Drawn);
                EngineLoop.Click("Locked");
                EngineLoop.Frame();
                Assert.False(BoltNetwork.IsRunning);
                Assert.Contains("window: Online Mod - Rooms", EngineLoop.Drawn);
                // The room added here is counted only after Refresh is clicked and two frames
                // pass, which raises the total from 2 to 3.
                ListRoom("Mod-3", 1, ("MP16_Mod", "1"));
                EngineLoop.Click("Refresh");
                EngineLoop.Frames(2);
                Assert.Contains("label: 3 mod rooms", EngineLoop.Drawn);
            }
            finally { ModLobbyUIManager.Hide(); Plugin.Offline(); Cloud.Clear(); }
        }

        /// <summary>
        /// Picking a mode after Create Room starts a Bolt server within five frames. The session
        /// token then holds the room code as MP16_Password, always "L" followed by eight lowercase
        /// hex digits, and MP16_Mode, which is 1 for Classic.
        /// </summary>
        [Fact]
        public void CreatingARoomWithAModePublishesCodeAndModeAndShowsTheLobby()
        {
            Plugin.Offline();
            try
            {
                ModLobbyUIManager.ShowRoomList();
                EngineLoop.Frame();
                EngineLoop.Click("Create Room");
                EngineLoop.Frame();
                EngineLoop.Click("Select Classic");
                EngineLoop.Frames(5);
                Assert.True(BoltNetwork.IsServer);
                var token = (PhotonRoomProperties)BoltMatchmaking.CurrentSession.GetProtocolToken();
                Assert.Matches("^L[0-9a-f]{8}$", token.GetValue<string>("MP16_Password"));
                Assert.Equal(1, token.GetValue<int>("MP16_Mode"));
                EngineLoop.Frame();
                var drawn = EngineLoop.Drawn;
                Assert.Contains("window: Room Lobby", drawn);
                Assert.Contains("label: You are the host", drawn);
                Assert.Contains("label: Mode: Classic", drawn);
                // The join code is cut out of its label, so the Copy button can be checked against
                // the system clipboard with exactly the same text.
                var code = drawn.First(d => d.StartsWith("label: JoinCode: ")).Substring("label: JoinCode: ".Length);
                EngineLoop.Click("Copy");
                EngineLoop.Frame();
                Assert.Equal(code, GUIUtility.systemCopyBuffer);
                Assert.Contains("button: Start (select scene)", EngineLoop.Drawn);
                // The host starts alone on Red, so the count reads "Red (1)". Its own row carries
                // ID 0 and the "(host)" tag. Clicking "B" moves it to "Blue (1)" two frames later.
                Assert.Contains("label: Red (1)", EngineLoop.Drawn);
                Assert.Contains(EngineLoop.Drawn, d => d.StartsWith("label: ID 0  ") && d.EndsWith("  (host)"));
                EngineLoop.Click("B");
                EngineLoop.Frames(2);
                Assert.Contains("label: Blue (1)", EngineLoop.Drawn);
            }
            finally { ModLobbyUIManager.Hide(); Plugin.Offline(); Cloud.Clear(); }
        }

        /// <summary>
        /// Covers three join paths: an empty code with no listed room does nothing, a matching code
        /// joins, and a code that no longer matches the session token is refused. The last part
        /// checks that the host drops a connection that never sends the handshake packet.
        /// </summary>
        [Fact]
        public void JoiningByCodeChecksTheCodeAndTheHostWaitsForTheHandshake()
        {
            Plugin.Offline();
            try
            {
                ModLobbyUIManager.ShowRoomList();
                // With the text field empty and no rooms listed, Join must not start Bolt, and the
                // room list stays on screen.
                EngineLoop.TypeText("");
                EngineLoop.Click("Join");
                EngineLoop.Frame();
                Assert.False(BoltNetwork.IsRunning);
                Assert.Contains("window: Online Mod - Rooms", EngineLoop.Drawn);

                // Here MP16_Mod is an int rather than the string used elsewhere, and the typed
                // code equals MP16_Password. After 300 frames the client is in the session and has
                // sent exactly one packet marked 0xCAFE0004, to connection 1, the host. Sixty more
                // frames complete the connection.
                ListRoom("Coded", 1, ("MP16_Mod", 1), ("MP16_Password", "Labcdef12"));
                EngineLoop.TypeText("Labcdef12");
                EngineLoop.Click("Join");
                EngineLoop.Frames(300);
                Assert.Equal("Coded", BoltMatchmaking.CurrentSession?.HostName);
                var hello = Assert.Single(Plugin.Sent(0xCAFE0004));
                Assert.Equal(1u, hello.TargetConnection.ConnectionId);
                EngineLoop.Frames(60);
                Assert.True(BoltNetwork.IsConnected);

                Plugin.Offline();
                // The cloud room and SessionList still carry the old code, but the session's token
                // is then changed. The typed old code matches the listing but not the token, so
                // the join is refused and no handshake packet goes out.
                var stale = ListRoom("Stale", 1, ("MP16_Mod", 1), ("MP16_Password", "Lold00000"));
                ((PhotonRoomProperties)stale.GetProtocolToken())["MP16_Password"] = "Lnew11111";
                ModLobbyUIManager.ShowRoomList();
                EngineLoop.TypeText("Lold00000");
                EngineLoop.Click("Join");
                EngineLoop.Frames(300);
                Assert.False(BoltNetwork.IsRunning);
                Assert.Empty(Plugin.Sent(0xCAFE0004));

                // Connection 2 never sends the handshake while connection 3 does. Both are still
                // present after 14*60 frames, and by 16*60 frames only 3 remains, so the host's
                // limit for an unanswered connection falls between those two counts.
                Plugin.Offline();
                HostRoom("Select Sandbox");
                BoltStandIn.AddConnection(2);
                BoltStandIn.AddConnection(3);
                Plugin.Receive(Hello(), 3, "Bob");
                EngineLoop.Frames(14 * 60);
                Assert.Equal(2, BoltNetwork.Connections.Count());
                EngineLoop.Frames(2 * 60);
                Assert.Equal(new uint[] { 3 }, BoltNetwork.Connections.Select(c => c.ConnectionId));
            }
            finally { ModLobbyUIManager.Hide(); Plugin.Offline(); Cloud.Clear(); }
        }

        /// <summary>
        /// Besides the 16-seat capacity, each failing join takes its own branch. A closed room
        /// shows the locked popup, a full room fails with no popup, and a room that is missing at
        /// the moment of joining is picked up once it returns.
        /// </summary>
        [Fact]
        public void RoomsTakeSixteenPlayersAndJoinFailuresTakeTheirBranches()
        {
            Plugin.Offline();
            var modal = ServiceLocator.GetService<Landfall.TABS.ModalPanel>();
            try
            {
                HostRoom("Select Sandbox");
                // MaxPlayers on the Photon room must be exactly 16, while Bolt's ConnectionsMax
                // only needs to be at least 16.
                Assert.Equal(16, PhotonPoller.Instance.LoadBalancerClient.CurrentRoom.MaxPlayers);
                Assert.True(BoltMatchmaking.CurrentSession.ConnectionsMax >= 16);

                Plugin.Offline();
                modal.LastPopUpText = null;
                ListRoom("Closed", 2, ("MP16_Mod", 1));
                // Cloud hands out the shared room list, so closing the room here changes the same
                // object the join will look up.
                Cloud["Closed"].IsOpen = false;
                JoinListed();
                Assert.Equal("This room is locked", modal.LastPopUpText);
                EngineLoop.Frames(600);

                Plugin.Offline();
                modal.LastPopUpText = null;
                // Sixteen players fill a 16-seat room. The join gives up without any popup, unlike
                // the closed room above.
                ListRoom("Full", 16, ("MP16_Mod", 1));
                JoinListed();
                EngineLoop.Frames(600);
                Assert.Null(modal.LastPopUpText);
                Assert.False(BoltNetwork.IsRunning);

                Plugin.Offline();
                // The room is taken out of Cloud but stays in SessionList, so Join does not start
                // Bolt. Once the same room object is put back, the client joins it within 100
                // frames without another click.
                ListRoom("Late", 1, ("MP16_Mod", 1));
                var late = Cloud["Late"];
                Cloud.Remove("Late");
                JoinListed();
                Assert.False(BoltNetwork.IsRunning);
                Cloud["Late"] = late;
                EngineLoop.Frames(100);
                Assert.Equal("Late", BoltMatchmaking.CurrentSession?.HostName);
            }
            finally { ModLobbyUIManager.Hide(); Plugin.Offline(); Cloud.Clear(); }
        }

        /// <summary>
        /// The lobby-made room has sixteen clients plus the host, one more than its 16 seats, yet
        /// it stays open and visible with HostRoomIsPublic false. A room created directly through
        /// INetworkService instead closes when the fifteenth client arrives and reopens after one
        /// leaves.
        /// </summary>
        [Fact]
        public void RoomStaysOpenAndVisibleButNotPublicAndClosesOnlyWhenFullWithoutCode()
        {
            Plugin.Offline();
            try
            {
                HostRoom("Select Sandbox");
                for (uint id = 1; id <= 16; id++) BoltStandIn.AddConnection(id);
                EngineLoop.Frames(130);
                var room = PhotonPoller.Instance.LoadBalancerClient.CurrentRoom;
                Assert.True(room.IsOpen);
                Assert.True(room.IsVisible);
                Assert.Equal(false, room.CustomProperties["HostRoomIsPublic"]);

                Plugin.Offline();
                // The session is created without the lobby, with both flags false, which skips the
                // lobby's Create Room step.
                ServiceLocator.GetService<INetworkService>().CreateSessionAsync(new CreateSessionProperties(MapAsset.MapType.Main, 0, false, false), null);
                for (uint id = 1; id <= 14; id++) BoltStandIn.AddConnection(id);
                room = PhotonPoller.Instance.LoadBalancerClient.CurrentRoom;
                Assert.True(room.IsOpen);
                // Fourteen clients plus the host keep the room open. The fifteenth makes 16 and
                // closes it at once, with no frame in between, while reopening after the removal
                // takes frames to pass (130 here).
                BoltStandIn.AddConnection(15);
                Assert.False(room.IsOpen);
                BoltStandIn.RemoveConnection(15);
                EngineLoop.Frames(130);
                Assert.True(room.IsOpen);
                Assert.True(room.IsVisible);
            }
            finally { Plugin.Offline(); }
        }

        /// <summary>
        /// Locking from the F1 panel only sets MP16_Locked and leaves the room open, so the host
        /// turns joiners away itself. A new connection gets one packet marked 0xCAFE0009 and is
        /// gone within 15 frames.
        /// </summary>
        [Fact]
        public void LockingTheRoomFromF1MarksItAndTurnsJoinersAway()
        {
            Plugin.Offline();
            var modal = ServiceLocator.GetService<Landfall.TABS.ModalPanel>();
            try
            {
                HostRoom("Select Sandbox");
                ModLobbyUIManager.Hide();
                EngineLoop.PressKey(KeyCode.F1);
                EngineLoop.Frame();
                Assert.Contains("label: Room status: Unlocked", EngineLoop.Drawn);
                EngineLoop.Click("Lock room (stop joins)");
                EngineLoop.Frames(2);
                var room = PhotonPoller.Instance.LoadBalancerClient.CurrentRoom;
                Assert.Equal(1, room.CustomProperties["MP16_Locked"]);
                Assert.True(room.IsOpen);
                Assert.Contains("label: Room status: Locked", EngineLoop.Drawn);
                BoltStandIn.AddConnection(5);
                Assert.Equal(5u, Assert.Single(Plugin.Sent(0xCAFE0009)).TargetConnection.ConnectionId);
                EngineLoop.Frames(15);
                Assert.Empty(BoltNetwork.Connections);
                EngineLoop.Frames(30);
                // Unlocking sets MP16_Locked back to 0 on the same room object.
                EngineLoop.Click("Unlock room (allow joins)");
                EngineLoop.Frames(2);
                Assert.Equal(0, room.CustomProperties["MP16_Locked"]);

                // On a client, the status line follows the joined session's MP16_Locked property.
                // A 4-byte packet with the 0xCAFE0009 marker from the host raises the same popup
                // as a closed room.
                Plugin.Client();
                modal.LastPopUpText = null;
                BoltMatchmaking.JoinSession(ListRoom("Shut", 3, ("MP16_Mod", 1), ("MP16_Locked", 1)));
                EngineLoop.Frame();
                Assert.Contains("label: Room status: Locked", EngineLoop.Drawn);
                var notice = new byte[4];
                System.BitConverter.GetBytes(0xCAFE0009u).CopyTo(notice, 0);
                Plugin.Receive(notice, 1, "ROOM_LOCKED");
                Assert.Equal("This room is locked", modal.LastPopUpText);
            }
            finally { CloseF1(); Plugin.Offline(); Cloud.Clear(); }
        }

        /// <summary>
        /// Two clients send the handshake. The F1 panel then counts three of 16, names the host
        /// "root" on Red and tags each client by its connection type, P2P or Relay. Only clients
        /// get a Kick button, so there are two.
        /// </summary>
        [Fact]
        public void F1ShowsTheRoomAndItsPlayersAndTheHostActsOnThem()
        {
            Plugin.Offline();
            try
            {
                HostRoom("Select Sandbox");
                ModLobbyUIManager.Hide();
                BoltStandIn.AddConnection(1);
                BoltStandIn.AddConnection(2).ConnectionType = UdpKit.UdpConnectionType.Relay;
                Plugin.Receive(Hello(), 1, "Ann");
                Plugin.Receive(Hello(), 2, "Bob");
                EngineLoop.PressKey(KeyCode.F1);
                EngineLoop.Frame();
                var drawn = EngineLoop.Drawn;
                Assert.Contains("label: Players: 3 / 16", drawn);
                Assert.Contains("label: Room code: " + RoomPasswordSystem.GetCurrentRoomPassword(), drawn);
                Assert.Contains("label: Room status: Unlocked", drawn);
                Assert.Contains("label: [Host] root - Team: Red", drawn);
                Assert.Contains("label: [P2P] Ann (ID: 1) - Team: Blue", drawn);
                Assert.Contains("label: [Relay] Bob (ID: 2) - Team: Blue", drawn);
                Assert.Equal(2, drawn.Count(d => d == "button: Kick"));
                // One click on "Switch team" moves the host to Blue and the first client to Red;
                // both changes show two frames later.
                EngineLoop.Click("Switch team");
                EngineLoop.Frames(2);
                Assert.Contains("label: [Host] root - Team: Blue", EngineLoop.Drawn);
                Assert.Contains("label: [P2P] Ann (ID: 1) - Team: Red", EngineLoop.Drawn);
                // Connection 2 is removed first, which leaves connection 1 as the only one to
                // kick. Kicking it empties the connections and marks 1 as excluded in
                // PossessionSync.
                BoltStandIn.RemoveConnection(2);
                EngineLoop.Click("Kick");
                EngineLoop.Frames(2);
                Assert.Empty(BoltNetwork.Connections);
                Assert.True(PossessionSync.IsExcludedConnection(1));
                // F1 toggles the panel, so a second press closes it.
                EngineLoop.PressKey(KeyCode.F1);
                EngineLoop.Frame();
                Assert.DoesNotContain("window: Room info (F1 to close)", EngineLoop.Drawn);
            }
            finally { CloseF1(); Plugin.Offline(); }
        }

        /// <summary>
        /// On a client, KickPlayer leaves the single host connection in place. On the host it drops
        /// connection 2, excludes it, and sends the updated roster to the remaining connections 1
        /// and 3; no roster contains the kicked player's name.
        /// </summary>
        [Fact]
        public void KickExcludesAndDisconnectsAndSendsTheRosterWithoutThePlayerOnlyOnTheHost()
        {
            Plugin.Client();
            KickPlayerSystem.KickPlayer(1);
            Assert.Single(BoltNetwork.Connections);
            Plugin.Offline();
            HostRoom("Select Sandbox");
            ModLobbyUIManager.Hide();
            foreach (var (id, name) in new[] { (1u, "Ann"), (2u, "Bob"), (3u, "Cy") })
            {
                BoltStandIn.AddConnection(id);
                Plugin.Receive(Hello(), id, name);
            }
            // The 60 frames let the handshakes and the rosters they trigger go out before the
            // outbox is cleared, so only rosters sent after the kick are checked.
            EngineLoop.Frames(60);
            BoltStandIn.Outbox.Clear();
            KickPlayerSystem.KickPlayer(2);
            EngineLoop.Frames(60);
            Assert.Equal(new uint[] { 1, 3 }, BoltNetwork.Connections.Select(c => c.ConnectionId));
            Assert.True(PossessionSync.IsExcludedConnection(2));
            var rosters = Plugin.Sent(0xCAFE0008);
            Assert.Equal(new uint[] { 1, 3 }, rosters.Select(r => r.TargetConnection.ConnectionId).Distinct().OrderBy(i => i));
            Assert.All(rosters, r => Assert.DoesNotContain("Bob", System.Text.Encoding.UTF8.GetString(r.BinaryData)));
            Assert.Contains("Ann", System.Text.Encoding.UTF8.GetString(rosters[0].BinaryData));
            Plugin.Offline();
        }

        /// <summary>
        /// F1 toggles the info window, so it is pressed only while the window is drawn. Pressing it
        /// regardless would open the window for the next test.
        /// </summary>
        private static void CloseF1()
        {
            if (EngineLoop.Drawn.Contains("window: Room info (F1 to close)")) EngineLoop.PressKey(KeyCode.F1);
        }

        /// <summary>
        /// The region comes from RegionFixPatches.DefaultRegion, which must match the PhotonRegion
        /// line in the BepInEx config file. A join with an empty region uses that value and turns
        /// Bolt's punch-through setting back on, and "HK" is mapped to "asia".
        /// </summary>
        [Fact]
        public void RegionComesFromTheConfigAndHkBecomesAsiaWithPunchThroughOn()
        {
            Plugin.Offline();
            string configured = RegionFixPatches.DefaultRegion;
            var net = ServiceLocator.GetService<INetworkService>();
            try
            {
                Assert.Contains("PhotonRegion = " + configured, System.IO.File.ReadAllText(System.IO.Path.Combine("BepInEx", "config", "Caldalin.Initializer.cfg")));
                RegionFixPatches.DefaultRegion = "jp";
                BoltRuntimeSettings.instance.photonUsePunch = false;
                // An empty region string in JoinSessionProperties falls back to DefaultRegion,
                // here "jp".
                net.JoinSessionAsync(false, new JoinSessionProperties("Nowhere", ""), null);
                Assert.Equal("jp", net.RegionCode);
                Assert.True(BoltRuntimeSettings.instance.photonUsePunch);
                Plugin.Offline();
                net.JoinSessionAsync(false, new JoinSessionProperties("Nowhere", "HK"), null);
                Assert.Equal("asia", net.RegionCode);
                // A new PhotonPlatformConfig also has punch-through on after InitDefaults, so new
                // platform configs start with it on too.
                var config = new UdpKit.Platform.PhotonPlatformConfig();
                config.InitDefaults();
                Assert.True(config.UsePunchThrough);
            }
            finally { RegionFixPatches.DefaultRegion = configured; Plugin.Offline(); }
        }

        /// <summary>
        /// An empty code followed by Join joins a listed mod room; this is how the failure cases
        /// above reach their single listed room.
        /// </summary>
        private static void JoinListed()
        {
            ModLobbyUIManager.ShowRoomList();
            EngineLoop.TypeText("");
            EngineLoop.Click("Join");
            EngineLoop.Frame();
        }

        /// <summary>
        /// Each access creates a new LoadBalancingClient, yet rooms written here are read back
        /// later, so the tests rely on RoomList being shared by all clients. Clear in the finally
        /// blocks empties it for everyone.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, Photon.Realtime.Room> Cloud => new Photon.Realtime.LoadBalancingClient().RoomList;

        /// <summary>
        /// Eight bytes: the 0xCAFE0004 marker and the int 1, each in BitConverter's byte order. A
        /// connection that sends this is the one the host keeps in the handshake test.
        /// </summary>
        private static byte[] Hello()
        {
            var data = new byte[8];
            System.BitConverter.GetBytes(0xCAFE0004u).CopyTo(data, 0);
            System.BitConverter.GetBytes(1).CopyTo(data, 4);
            return data;
        }

        /// <summary>Creates a mod room as the host through the lobby, picking the mode button given.</summary>
        private static void HostRoom(string modeButton)
        {
            ModLobbyUIManager.ShowRoomList();
            EngineLoop.Frame();
            EngineLoop.Click("Create Room");
            EngineLoop.Frame();
            EngineLoop.Click(modeButton);
            EngineLoop.Frames(5);
            // Clearing the outbox drops the packets sent while the room was created, so callers'
            // Plugin.Sent checks see only what follows.
            BoltStandIn.Outbox.Clear();
        }

        /// <summary>A room listed in the cloud and in Bolt's session list, as a client sees it.</summary>
        private static PhotonSession ListRoom(string name, int players, params (string key, object value)[] props)
        {
            // The room gets 16 seats and players numbered from 1, named P1, P2 and so on. Every
            // property goes into the cloud room, the session's Properties and its token alike, so
            // lobby code reading any of them sees the same value until a test changes one.
            var options = new Photon.Realtime.RoomOptions { MaxPlayers = 16 };
            foreach (var (k, v) in props) options.CustomRoomProperties[k] = v;
            var room = new Photon.Realtime.Room(name, options);
            for (int i = 1; i <= players; i++) room.Players[i] = new Photon.Realtime.Player(i, "P" + i);
            Cloud[name] = room;
            var token = new PhotonRoomProperties();
            var s = new PhotonSession(name, token, 16) { ConnectionsCurrent = players };
            foreach (var (k, v) in props) { s.Properties[k] = v; token[k] = v; }
            // The session is keyed by its Id in SessionList. The returned session is what
            // JoinSession or a later token change works on.
            BoltNetwork.SessionList[s.Id] = s;
            return s;
        }
    }
}
