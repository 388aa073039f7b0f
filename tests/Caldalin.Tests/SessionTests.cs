/*
 * Tests of the mod's multiplayer session flow, run against the game's services, with EngineLoop
 * driving frames, clicks and keys and BoltStandIn holding the connections and an Outbox of sent
 * events. Every packet starts with a four-byte type written by BitConverter. Tests build the
 * expected bytes with Packet and MapStart, then read what was sent through Plugin.Sent or feed
 * bytes in through Plugin.Receive. Room and JoinedClient put the process into the host or client
 * role. Services and static state are shared across tests, so each test first resets through
 * Plugin.Offline, Plugin.Client or Room and restores what it changes in finally blocks.
 */
using System;
using System.Linq;
using System.Text;
using DM;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Photon.Bolt;
using Photon.Bolt.Matchmaking;
using TFBGames;
using UdpKit.Platform.Photon;
using UnityEngine;
using Xunit;

namespace Caldalin.Tests
{
    public class SessionTests
    {
        /// <summary>
        /// Both properties resolve the service on every access, so they always follow whatever
        /// instance is registered after a role reset.
        /// </summary>
        internal static GameModeService Modes => ServiceLocator.GetService<GameModeService>();
        internal static NetworkService Service => (NetworkService)ServiceLocator.GetService<INetworkService>();
        /// <summary>
        /// Reads the properties token of the current matchmaking session; the cast throws unless
        /// that token is a PhotonRoomProperties, so it is only read after a room has been created.
        /// </summary>
        static PhotonRoomProperties RoomToken => (PhotonRoomProperties)BoltMatchmaking.CurrentSession.GetProtocolToken();

        // 14 procedural maps beside the game's own, so two pages of 12.
        static void Maps()
        {
            var db = ContentDatabase.Instance();
            // Skips an index that already exists, so calling Maps from several tests never adds
            // duplicate entries.
            void Add(MapAsset.MapType type, int i, string name)
            {
                if (db.GetMapAssetByTypeAndMapIndex(type, i) == null)
                    db.Maps.Add(new MapAsset { MapName = name, m_MapType = type, m_mapIndex = i, Entity = new DatabaseEntity { Name = name } });
            }
            // Adds indexes 0 to 13, named Proc0 to Proc13; at 12 per page, the second page holds
            // Proc12 and Proc13.
            for (int i = 0; i < 14; i++) Add(MapAsset.MapType.Procedural, i, "Proc" + i);
        }

        // The host creates a room through the game's network service, in the given mode; clients 1..n join it.
        internal static void Room(GameRoomMode mode, params uint[] clients)
        {
            // Going offline first makes the mode selection and session creation start from the
            // same role whatever the previous test left.
            Plugin.Offline();
            // The mode is selected before the session is created so the new room publishes it; the
            // Classic test reads 1 under ROOM_MODE_KEY.
            GameRoomModeState.Select(mode);
            Service.CreateSessionAsync(new CreateSessionProperties(MapAsset.MapType.Main, 0, true, false), null);
            foreach (var id in clients) BoltStandIn.AddConnection(id);
            // One frame lets the host process the new session and the joins of the added
            // connections.
            EngineLoop.Frame();
            // Clears everything setup sent, so tests assert only on traffic that their own steps
            // cause.
            BoltStandIn.Outbox.Clear();
        }

        // A client that has joined a room whose properties carry the room mode.
        static void JoinedClient(int roomMode)
        {
            Plugin.Client();
            var token = new PhotonRoomProperties();
            // JoinedClient(1) ends in GameRoomMode.Classic, the same number a Classic host
            // publishes under this key.
            token.AddRoomProperty(GameRoomModeState.ROOM_MODE_KEY, roomMode, true);
            BoltMatchmaking.JoinSession(new PhotonSession("room", token, 16));
        }

        /// <summary>
        /// Packet(0xCAFE000Au, 1, 2) is six bytes: the four header bytes, then 1 and 2.
        /// </summary>
        internal static byte[] Packet(uint type, params byte[] rest) => BitConverter.GetBytes(type).Concat(rest).ToArray();

        /// <summary>
        /// Payload layout is the map type as int32, the index as int32, the UTF-8 name length as
        /// ushort, then the name; MapStart(2, 12, "Proc12") is 4+4+4+2+6 = 20 bytes.
        /// </summary>
        static byte[] MapStart(int type, int index, string name)
        {
            byte[] n = Encoding.UTF8.GetBytes(name);
            return Packet(0xCAFE0005u, BitConverter.GetBytes(type).Concat(BitConverter.GetBytes(index))
                .Concat(BitConverter.GetBytes((ushort)n.Length)).Concat(n).ToArray());
        }

        /// <summary>
        /// Sorting the target ids makes comparisons independent of the order in which the events
        /// were sent.
        /// </summary>
        static uint[] Targets(Photon.Bolt.Event[] events) => events.Select(e => e.TargetConnection.ConnectionId).OrderBy(c => c).ToArray();

        /// <summary>
        /// Host with clients 1 and 2: Escape closes the picker without sending a map start,
        /// choosing from page 2 of the Main list loads the map and sends it to both clients, and a
        /// later joiner gets its own copy.
        /// </summary>
        [Fact]
        public void HostPicksAMapEveryConnectionAndALateJoinerGetTheMapStartAndTheHostStartsTheBattle()
        {
            Maps();
            Room(GameRoomMode.Sandbox, 1, 2);
            ModLobbyUIManager.ShowLobby();
            EngineLoop.Click("Start (select scene)");
            EngineLoop.Frame();
            EngineLoop.PressKey(KeyCode.Escape);
            EngineLoop.Frame();
            Assert.DoesNotContain("window: Select map", EngineLoop.Drawn);
            Assert.Empty(Plugin.Sent(0xCAFE0005));

            EngineLoop.Click("Start (select scene)");
            EngineLoop.Frame();
            EngineLoop.Click("Simulation");
            EngineLoop.Frame();
            // The Simulation list shows SimMap at index 0; switching to Main gives the 14
            // procedural maps their two pages.
            Assert.Contains("label: Type: SimMap, index: 0", EngineLoop.Drawn);
            EngineLoop.Click("Main");
            EngineLoop.Frame();
            Assert.Contains("label: Page 1 / 2", EngineLoop.Drawn);
            EngineLoop.Click("Next");
            EngineLoop.Frames(2);
            Assert.Contains("label: Page 2 / 2", EngineLoop.Drawn);
            Assert.Contains("label: Map: Proc13", EngineLoop.Drawn);
            EngineLoop.Click("Select");
            EngineLoop.Frame();

            Assert.Equal(1, RoomToken["MP16_Started"]);
            Assert.Equal(1, RoomToken["MP16_Mod"]);
            Assert.Equal("Proc12", TABSSceneManager.CurrentLoadedMap.MapName);
            var sent = Plugin.Sent(0xCAFE0005);
            Assert.Equal(new uint[] { 1, 2 }, Targets(sent));
            // Only the first 20 bytes are compared, the exact length of MapStart(2, 12, "Proc12"),
            // so anything appended after them is not checked.
            Assert.All(sent, e => Assert.Equal(MapStart(2, 12, "Proc12"), e.BinaryData.Take(20)));
            var states = ServiceLocator.GetService<GameStateManager>();
            // One frame after the load puts the host in placement, from where the battle can be
            // started.
            EngineLoop.Frame();
            Assert.Equal(GameState.PlacementState, states.GameState);
            Plugin.Press("Start battle");
            // Pressing the button sends exactly one StartBattleEvent and moves the host straight
            // into the battle state.
            Assert.Single(BoltStandIn.Outbox.OfType<StartBattleEvent>());
            Assert.Equal(GameState.BattleState, states.GameState);

            // Clearing first means the assertion sees only what adding connection 3 triggers: a
            // map start addressed to it alone.
            BoltStandIn.Outbox.Clear();
            BoltStandIn.AddConnection(3);
            Assert.Equal(new uint[] { 3 }, Targets(Plugin.Sent(0xCAFE0005)));
        }

        /// <summary>
        /// A client in the main menu that receives a map start from connection 1 switches to the
        /// online mode within five frames and loads the map named in the packet.
        /// </summary>
        [Fact]
        public void AClientSwitchesToTheOnlineModeAndLoadsTheStartedMapByNameFirst()
        {
            Maps();
            Plugin.Client();
            Modes.SetGameMode<MainMenuGameMode>();
            Plugin.Receive(MapStart(2, 5, "Proc5"), 1, "MAP_START");
            EngineLoop.Frames(5);
            Assert.IsType<OnlineMultiplayerGameMode>(Modes.CurrentGameMode);
            Assert.Equal(GameModeState.OnlineMultiplayer, CampaignPlayerDataHolder.CurrentGameModeState);
            Assert.Equal("Proc5", TABSSceneManager.CurrentLoadedMap.MapName);

            // Type 2 with index 9 would point at Proc9, but SimMap_0 is loaded, so the name is
            // looked up before type and index.
            Plugin.Receive(MapStart(2, 9, "SimMap_0"), 1, "MAP_START");
            EngineLoop.Frames(5);
            Assert.Equal("SimMap_0", TABSSceneManager.CurrentLoadedMap.MapName);
        }

        [Fact]
        public void TheHostSwitchesToTheOnlineModeWhenTheRoomIsPublishedAndShutdownResetsTheRoom()
        {
            Plugin.Offline();
            // Starting in the main menu shows that creating the room itself moves the host into
            // the online mode.
            Modes.SetGameMode<MainMenuGameMode>();
            Room(GameRoomMode.Classic, 1);
            Assert.IsType<OnlineMultiplayerGameMode>(Modes.CurrentGameMode);
            Assert.Equal(GameRoomMode.Classic, GameRoomModeState.Current);
            // Set by hand so the test can check that shutdown clears it, along with the room mode
            // falling back to Sandbox.
            RoomOpenPatches.IsManuallyClosed = true;

            BoltNetwork.Shutdown();
            Assert.Equal(GameRoomMode.Sandbox, GameRoomModeState.Current);
            Assert.False(RoomOpenPatches.IsManuallyClosed);
        }

        [Fact]
        public void AJoiningClientSwitchesModeAfterAMomentLocksItsBugSettingsAndGetsThemBackOnLeave()
        {
            Plugin.Offline();
            // The first bug setting and the current profile are shared with later tests, so the
            // finally block removes the profile value and resets the setting.
            var bug = ServiceLocator.GetService<GlobalSettingsHandler>().BugsSettings[0];
            var profile = ServiceLocator.GetService<SettingsProfileManager>().CurrentSettingsProfile;
            try
            {
                profile.Values[bug.m_settingsKey] = 1;
                bug.currentValue = 1;
                Modes.SetGameMode<MainMenuGameMode>();
                JoinedClient(1);
                // After 20 frames the client is still in the main menu; the switch has happened by
                // 40 frames.
                EngineLoop.Frames(20);
                Assert.IsType<MainMenuGameMode>(Modes.CurrentGameMode);
                EngineLoop.Frames(20);
                Assert.IsType<OnlineMultiplayerGameMode>(Modes.CurrentGameMode);
                Assert.Equal(GameRoomMode.Classic, GameRoomModeState.Current);
                // Online, the setting is locked and reads 0, yet saving it leaves the stored
                // profile value 1 untouched.
                Assert.True(bug.DisableChanges);
                Assert.Equal(0, bug.currentValue);
                bug.SaveSettings();
                Assert.Equal(1, profile.Values[bug.m_settingsKey]);
                EngineLoop.Frames(60);

                // Shutdown unlocks the setting and restores the value 1 the player had before
                // joining.
                BoltNetwork.Shutdown();
                Assert.False(bug.DisableChanges);
                Assert.Equal(1, bug.currentValue);
            }
            finally
            {
                profile.Values.Remove(bug.m_settingsKey);
                bug.currentValue = 0;
                bug.DisableChanges = false;
            }
        }

        [Fact]
        public void TheHostPublishesTheRoomModeAndTeamCountAndAClientAppliesThem()
        {
            Room(GameRoomMode.Classic, 1, 2);
            Assert.Equal(1, RoomToken[GameRoomModeState.ROOM_MODE_KEY]);
            BoltStandIn.AddConnection(3);
            // A new connection gets the room packet: payload byte 1 is the mode (1, Classic) and
            // byte 2 the team count (2).
            var sent = Plugin.Sent(0xCAFE000A).Where(e => e.TargetConnection.ConnectionId == 3).ToArray();
            Assert.NotEmpty(sent);
            Assert.All(sent, e => Assert.Equal(Packet(0xCAFE000Au, 1, 2), e.BinaryData));

            JoinedClient(3);
            // A room packet with no payload leaves the count at 2; mode 3 with count 4 switches to
            // Campaign and four teams.
            Plugin.Receive(Packet(0xCAFE000Au), 1, "ROOM_MODE");
            Assert.Equal(2, TeamConfig.Count);
            Plugin.Receive(Packet(0xCAFE000Au, 3, 4), 1, "ROOM_MODE");
            Assert.Equal(GameRoomMode.Campaign, GameRoomModeState.Current);
            Assert.Equal(4, TeamConfig.Count);
            Assert.False(TeamConfig.IsFour);
            Assert.All(PlayerTeamMapping.GetAllPlayerTeams().Values, t => Assert.Equal(Team.Red, t));
            Assert.Equal(Team.Red, PlayerTeamMapping.LocalTeam);
        }

        [Fact]
        public void TheHostIsRedNewPlayersBlueAndTheHostsTeamChangeReachesEveryClient()
        {
            Room(GameRoomMode.Sandbox, 1, 2);
            try
            {
                // Player 0, the host, starts on Red and clients 1 and 2 on Blue.
                Assert.Equal(new[] { Team.Red, Team.Blue, Team.Blue }, new uint[] { 0, 1, 2 }.Select(PlayerTeamMapping.GetPlayerTeam));
                Assert.Equal(Team.Red, Service.PlayerTeam);
                ModLobbyUIManager.ShowLobby();
                EngineLoop.Click("B");
                EngineLoop.Frame();
                Assert.Equal(Team.Blue, PlayerTeamMapping.GetPlayerTeam(0));
                Assert.Equal(Team.Blue, Service.PlayerTeam);
                // Clicking B sends each client a UnitDiedEvent with small id 65531 instead of a
                // unit id.
                var changes = BoltStandIn.Outbox.OfType<UnitDiedEvent>().ToArray();
                Assert.Equal(new uint[] { 1, 2 }, Targets(changes));
                Assert.All(changes, e => Assert.Equal(65531, e.UnitSmallNetworkId));
                // The payload opens with the player id 0 as four bytes, then team byte 1 for Blue;
                // the client test shows a version follows.
                Assert.All(changes, e => Assert.Equal(new byte[] { 0, 0, 0, 0, 1 }, e.BinaryData.Take(5)));
                EngineLoop.Frames(60);
                // Rosters are sent over the next frames, so only the last one per connection is
                // checked for the new team at byte 12.
                var rosters = Plugin.Sent(0xCAFE0008);
                Assert.Equal(new uint[] { 1, 2 }, Targets(rosters).Distinct());
                Assert.All(rosters.GroupBy(e => e.TargetConnection).Select(g => g.Last()), e => Assert.Equal(1, e.BinaryData[12]));
            }
            finally { ModLobbyUIManager.Hide(); }
        }

        [Fact]
        public void UseFourTeamsReachesClientsAndTheFourTeamsSwitchFollowsTheRoomInPlacement()
        {
            Room(GameRoomMode.Sandbox, 1);
            var four = Lilzalupa.FourTeams.Plugin.Instance;
            try
            {
                ModLobbyUIManager.ShowLobby();
                EngineLoop.Click("Use 4 teams");
                EngineLoop.Frame();
                Assert.Equal(4, TeamConfig.Count);
                Assert.Equal(4, RoomToken[TeamConfig.RoomKey]);
                // The room packet to client 1 carries Sandbox as mode 0 and the new count 4.
                Assert.Contains(Plugin.Sent(0xCAFE000A), e => e.TargetConnection.ConnectionId == 1 && e.BinaryData.SequenceEqual(Packet(0xCAFE000Au, 0, 4)));
                // Turning the four-teams plugin off by hand shows that entering placement in a
                // four-team room turns it back on within 40 frames and bumps the alive-teams cache
                // version.
                four.ToggleMode();
                Assert.False(four.FourEnabled);
                int aliveTeams = Mod_Name.MultiTeamBattlePatches.AliveTeamsCacheVersion;
                TABSSceneManager.LoadMap(new MapAsset { MapName = "Map" });
                ServiceLocator.GetService<GameStateManager>().EnterPlacementState();
                EngineLoop.Frames(40);
                Assert.True(four.FourEnabled);
                Assert.True(Mod_Name.MultiTeamBattlePatches.AliveTeamsCacheVersion > aliveTeams);
            }
            finally
            {
                ModLobbyUIManager.Hide();
                TeamConfig.Reset();
                // If the plugin is still on, it is switched off from the offline role so later
                // tests start without it.
                if (four.FourEnabled) { Plugin.Offline(); four.ToggleMode(); }
            }
        }

        [Fact]
        public void AClientTakesItsTeamFromTheHostAndDropsAnOlderChange()
        {
            Plugin.Client();
            // The ID_SYNC packet gives this client id 5, which starts it on Blue.
            Plugin.Receive(Packet(0xCAFE0003u, BitConverter.GetBytes(5u)), 1, "ID_SYNC");
            Assert.Equal(Team.Blue, Service.PlayerTeam);
            void Change(Team team, uint version)
            {
                var ev = UnitDiedEvent.Create(GlobalTargets.OnlyServer);
                ev.UnitSmallNetworkId = 65531;
                // Payload: player id 5 as four bytes, the team byte, then the version as four
                // bytes, delivered as if from host connection 1.
                ev.BinaryData = BitConverter.GetBytes(5u).Concat(new[] { (byte)team }).Concat(BitConverter.GetBytes(version)).ToArray();
                BoltStandIn.Deliver(ev, 1);
            }
            Change(Team.Red, 7);
            Assert.Equal(Team.Red, Service.PlayerTeam);
            Assert.Equal(Team.Red, Service.RemotePlayerTeam);
            // Version 6 is older than the applied 7, so this change to Blue is dropped.
            Change(Team.Blue, 6);
            Assert.Equal(Team.Red, Service.PlayerTeam);
        }

        [Fact]
        public void CampaignPutsEveryoneOnRedAndBlocksTeamChanges()
        {
            Room(GameRoomMode.Campaign, 1, 2);
            try
            {
                Assert.All(PlayerTeamMapping.GetAllPlayerTeams().Values, t => Assert.Equal(Team.Red, t));
                // HostAssign refuses to move client 1, the lobby draws no B button, and no
                // team-change event is sent.
                Assert.False(TeamConfig.HostAssign(1, Team.Blue));
                ModLobbyUIManager.ShowLobby();
                EngineLoop.Frame();
                Assert.DoesNotContain("button: B", EngineLoop.Drawn);
                Assert.Empty(BoltStandIn.Outbox.OfType<UnitDiedEvent>());
            }
            finally
            {
                ModLobbyUIManager.Hide();
                Plugin.Offline();
            }
        }
    }
}
