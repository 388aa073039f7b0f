using System.Linq;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.UnitPlacement;
using LayoutUnit = Landfall.TABS.TABSCampaignLevelAsset.TABSLayoutUnit;
using Photon.Bolt;
using Photon.Bolt.Matchmaking;
using TFBGames;
using UdpKit.Platform.Photon;
using UnityEngine;
using Xunit;

namespace Caldalin.Tests
{
    public class BattleTests
    {
        /// <summary>
        /// Gsm and Nbc look the service up on every access, so they follow whatever instance the
        /// current setup registered.
        /// </summary>
        private static GameStateManager Gsm => ServiceLocator.GetService<GameStateManager>();
        private static NetworkBattleController Nbc => ServiceLocator.GetService<NetworkBattleController>();

        /// <summary>A new round in the online mode: a map loads and placement begins (on a client when the host's StartPlacementEvent arrives).</summary>
        private static OnlineMultiplayerGameMode NewRound()
        {
            // Entering the none state first means the map load and frame below produce a fresh
            // transition into placement, even when the previous test left the game in placement or
            // battle.
            Gsm.EnterNoneState();
            TABSSceneManager.LoadMap(DM.ContentDatabase.Instance().GetMapAssetByTypeAndMapIndex(MapAsset.MapType.Main, 0));
            var mode = Mode();
            EngineLoop.Frame();
            // A client only reaches placement once the host's StartPlacementEvent arrives, and
            // connection 1 is the server connection that Plugin.Client sets up.
            if (BoltNetwork.IsClient) BoltStandIn.Deliver(StartPlacementEvent.Create(GlobalTargets.Everyone), 1);
            Assert.Equal(GameState.PlacementState, Gsm.GameState);
            // Clearing here drops the events sent while the round started, so each test's Outbox
            // checks count only what it caused afterwards.
            BoltStandIn.Outbox.Clear();
            return mode;
        }

        private static OnlineMultiplayerGameMode Mode()
        {
            var service = ServiceLocator.GetService<GameModeService>();
            service.SetGameMode<OnlineMultiplayerGameMode>();
            return (OnlineMultiplayerGameMode)service.CurrentGameMode;
        }

        private static OnlineMultiplayerGameMode CurrentMode()
        {
            return (OnlineMultiplayerGameMode)ServiceLocator.GetService<GameModeService>().CurrentGameMode;
        }

        /// <summary>The one placement UI of the scene, with both teams' money panels.</summary>
        private static PlacementUI PlacementUI()
        {
            // Unity destroys objects at the end of the frame, so the extra frame makes sure the
            // old PlacementUI instances are gone before FindObjectsOfType or the new UI's setup
            // can see them.
            foreach (var old in Object.FindObjectsOfType<PlacementUI>()) Object.Destroy(old.gameObject);
            EngineLoop.Frame();
            var ui = new GameObject("PlacementUI").AddComponent<PlacementUI>();
            (ui.redMoney, ui.blueMoney) = (ui.gameObject.AddComponent<MoneyUI>(), ui.gameObject.AddComponent<MoneyUI>());
            return ui;
        }

        /// <summary>
        /// Places a unit of the given cost straight through PlaceUnitInternal, skipping the brush
        /// behaviour's checks that PlaceByBrush exercises.
        /// </summary>
        private static Unit Place(Team team, int cost) =>
            CurrentMode().Brush.PlaceUnitInternal(new UnitBlueprint { Cost = cost }, team, Vector3.zero, Quaternion.identity, true, null, true, false, true, 0);

        [Fact]
        public void HostStartsOnlyOnItsOwnClickAndClientOnlyOnStartBattleEvent()
        {
            Plugin.Host(1, 2);
            NewRound();
            // The client's ready event arrives over connection 1, and the host is then expected to
            // map connection 1 to a team and record that team as ready.
            var ready = PlayerReadyEvent.Create(GlobalTargets.OnlyServer);
            ready.IsReady = true;
            BoltStandIn.Deliver(ready, 1);
            // Entering placement again must not reset the ready flag recorded just before.
            Gsm.EnterPlacementState();
            Assert.True(ServiceLocator.GetService<NetworkBattleController>().IsPlayerReady(PlayerTeamMapping.GetPlayerTeam(1u)));
            // With client 2 gone, every remaining client is ready. The ten frames show that the
            // host still does not start the battle by itself.
            BoltStandIn.RemoveConnection(2);
            EngineLoop.Frames(10);
            Assert.Empty(BoltStandIn.Outbox.OfType<StartBattleEvent>());
            PlacementUI().StartBattle();
            Assert.Single(BoltStandIn.Outbox.OfType<StartBattleEvent>());
            Assert.Equal(GameState.BattleState, Gsm.GameState);

            Plugin.Client();
            NewRound();
            var ui = PlacementUI();
            // On a client the start button toggles readiness. The first click sends IsReady true,
            // the second sends false, and neither leaves placement.
            ui.StartBattle();
            Assert.True(BoltStandIn.Outbox.OfType<PlayerReadyEvent>().Single().IsReady);
            ui.StartBattle();
            Assert.False(BoltStandIn.Outbox.OfType<PlayerReadyEvent>().Last().IsReady);
            Assert.Equal(GameState.PlacementState, Gsm.GameState);
            // Only the host's StartBattleEvent moves the client into battle.
            BoltStandIn.Deliver(StartBattleEvent.Create(GlobalTargets.Everyone), 1);
            Assert.Equal(GameState.BattleState, Gsm.GameState);
        }
    
        /// <summary>
        /// Simulates a client reporting its game phase to the server over the given connection.
        /// </summary>
        private static void Phase(uint from, NetworkGamePhase phase)
        {
            var ev = GamePhaseEvent.Create(GlobalTargets.OnlyServer);
            ev.Phase = (int)phase;
            BoltStandIn.Deliver(ev, from);
        }

        [Fact]
        public void HostWaitsForTheSlowestClientPhaseAndTellsANewClientPhaseAndUnitCap()
        {
            var profile = ServiceLocator.GetService<SettingsProfileManager>().CurrentSettingsProfile;
            var cap = profile.MultiplayerMaxUnits;
            try
            {
                Plugin.Host(11, 12);
                var courier = ServiceLocator.GetService<NetworkPhaseCourier>();
                EngineLoop.Frame();
                // The cap is set before client 11 first reports, so the MaxUnitsEvent it receives
                // carries 40.
                profile.MultiplayerMaxUnits = 40;
                courier.SendGamePhaseEvent(NetworkGamePhase.Waiting);
                // A client's first ReadyForPlacement is expected to trigger two replies addressed
                // to that connection: the host's own phase (Waiting) and the unit cap.
                Phase(11, NetworkGamePhase.ReadyForPlacement);
                var toNew = BoltStandIn.Outbox.OfType<GamePhaseEvent>().Single(e => e.TargetConnection?.ConnectionId == 11);
                Assert.Equal((int)NetworkGamePhase.Waiting, toNew.Phase);
                var max = BoltStandIn.Outbox.OfType<MaxUnitsEvent>().Single(e => e.TargetConnection.ConnectionId == 11);
                Assert.True(max.HasMaxUnits);
                Assert.Equal(40, max.MaxUnits);
                Phase(12, NetworkGamePhase.ReadyForPlacement);
                // RemotePhase follows the slowest client. With 11 and 12 both at ReadyForPlacement
                // it is ReadyForPlacement.
                Assert.Equal(NetworkGamePhase.ReadyForPlacement, courier.RemotePhase);
                Phase(11, NetworkGamePhase.Fight);
                // Still two MaxUnitsEvents, one per client, so later phase reports do not resend
                // the cap.
                Assert.Equal(2, BoltStandIn.Outbox.OfType<MaxUnitsEvent>().Count());
                // Client 11 moved ahead to Fight but 12 is still at ReadyForPlacement, so
                // RemotePhase stays there.
                Assert.Equal(NetworkGamePhase.ReadyForPlacement, courier.RemotePhase);
                Phase(12, NetworkGamePhase.BattleStarting);
                // Client 12 at BattleStarting now sets RemotePhase to BattleStarting even though
                // 11 reported Fight, so BattleStarting counts as the earlier of the two.
                Assert.Equal(NetworkGamePhase.BattleStarting, courier.RemotePhase);
                BoltStandIn.RemoveConnection(12);
                // Once 12 disconnects, only 11's Fight remains, and RemotePhase moves up to it.
                Assert.Equal(NetworkGamePhase.Fight, courier.RemotePhase);
                Phase(11, NetworkGamePhase.Results);
                Assert.Equal(NetworkGamePhase.Results, courier.RemotePhase);
            }
            finally
            {
                // Restoring the cap and removing both connections keeps later tests from seeing
                // this host's clients. RemoveConnection ignores ids that are already gone.
                profile.MultiplayerMaxUnits = cap;
                BoltStandIn.RemoveConnection(11);
                BoltStandIn.RemoveConnection(12);
            }
        }
    
        [Fact]
        public void HostTabAsksRestartAndYesSendsEveryoneToPlacementClientTabIsBlocked()
        {
            Plugin.Host(1);
            var mode = NewRound();
            Gsm.EnterBattleState();
            BoltStandIn.Outbox.Clear();
            var modal = ServiceLocator.GetService<ModalPanel>();
            // On the host the first request only opens the restart question in the modal panel,
            // and the battle goes on until an answer is given.
            mode.RequestEndBattle();
            Assert.Equal("是否要重启战斗", modal.LastPopUpText);
            Assert.Equal(GameState.BattleState, Gsm.GameState);
            mode.RequestEndBattle();
            modal.ChoiceYes();
            Assert.Equal(GameState.PlacementState, Gsm.GameState);
            // The host switches to placement itself and tells only the other peers, so its
            // StartPlacementEvent targets Others.
            Assert.Equal(GlobalTargets.Others, BoltStandIn.Outbox.OfType<StartPlacementEvent>().Single().Targets);
            var brush = (BrushBehaviourOnlineMultiplayer)mode.Brush.BrushBehaviour;
            var layoutUnit = new LayoutUnit { m_unitBlueprint = new UnitBlueprint(), Reference = new RuntimeReference() };
            brush.PlaceLayoutUnit(layoutUnit, Team.Blue, Quaternion.identity);
            // A layout unit placed by the host keeps the RuntimeReference it came with.
            Assert.Same(layoutUnit.Reference, mode.Brush.PlacedUnits.Last().RuntimeReference);

            Plugin.Client();
            mode = NewRound();
            Gsm.EnterBattleState();
            // A client's end-battle request does nothing: no state change and no match end.
            mode.RequestEndBattle();
            Assert.Equal(GameState.BattleState, Gsm.GameState);
            Assert.False(mode.MatchOver);
            brush = (BrushBehaviourOnlineMultiplayer)mode.Brush.BrushBehaviour;
            int placed = mode.Brush.PlacedUnits.Count;
            brush.PlaceLayoutUnit(layoutUnit, Team.Blue, Quaternion.identity);
            // A client cannot place layout units, so the placed count is unchanged.
            Assert.Equal(placed, mode.Brush.PlacedUnits.Count);
        }
    
        [Fact]
        public void HostChangesMapAndRulesAtOnceClientCannotPropose()
        {
            var maps = DM.ContentDatabase.Instance().Maps;
            // A map with index 41 is added to the content database so that both the client's and
            // the host's map changes can resolve Main/41. The finally block removes it.
            var map = new MapAsset { MapName = "VoteMap", m_MapType = MapAsset.MapType.Main, m_mapIndex = 41 };
            var settings = ServiceLocator.GetService<ProjectMarsGameSettingsAsset>();
            var (cap, budget, style, nbcBudget) = (settings.UnitCap, settings.GameBudget, settings.ProjectMarsTurnStyle, Nbc.maxBudget);
            maps.Add(map);
            try
            {
                Plugin.Client();
                var menu = new GameObject("Settings").AddComponent<MultiplayerSettingsMenu>();
                Nbc.RequestChangeMap(MapAsset.MapType.Main, 41);
                Nbc.RequestChangeRule(10, 500, true);
                menu.SendSettingsProposal();
                // A client's map, rule and settings requests send nothing and count no proposal.
                Assert.Empty(BoltStandIn.Outbox);
                Assert.Equal(0, menu.ProposalsSent);
                var respond = RespondMapChange.Create(GlobalTargets.AllClients);
                (respond.Status, respond.MapType, respond.MapIndex) = (true, (int)MapAsset.MapType.Main, 41);
                // The client follows the host's accepted map change. Sixty frames leave room for
                // the scene load before the assertion.
                BoltStandIn.Deliver(respond, 1);
                EngineLoop.Frames(60);
                Assert.Same(map, TABSSceneManager.CurrentLoadedMap);

                Plugin.Host(1);
                TABSSceneManager.LoadMainMenu();
                EngineLoop.Frame();
                Nbc.RequestChangeMap(MapAsset.MapType.Main, 41);
                // On the host the map change takes effect at once and is announced to all clients
                // with Status true.
                Assert.Same(map, TABSSceneManager.CurrentLoadedMap);
                var sent = BoltStandIn.Outbox.OfType<RespondMapChange>().Single();
                Assert.Equal((GlobalTargets.AllClients, true, 41), (sent.Targets.Value, sent.Status, sent.MapIndex));
                Nbc.RequestChangeRule(100000, 700, true);
                // The requested unit cap of 100000 is expected to come out as 100, while budget
                // 700 and blind turn style are taken as given.
                Assert.Equal(100, settings.UnitCap.current);
                Assert.Equal(700, settings.GameBudget.current);
                Assert.Equal(ProjectMarsGameSettingsAsset.TurnStyle.Blind, settings.ProjectMarsTurnStyle);
                Assert.True(BoltStandIn.Outbox.OfType<RespondRuleChange>().Single().Status);
            }
            finally
            {
                maps.Remove(map);
                (settings.UnitCap, settings.GameBudget, settings.ProjectMarsTurnStyle) = (cap, budget, style);
                (Nbc.maxBudget, Nbc.blindMode) = (nbcBudget, false);
            }
        }
    
        /// <summary>
        /// Builds the expected 16-byte campaign payload from four uints in BitConverter's byte
        /// order. For campaign 1, level 0 that gives the first constant, then 0, 1 and 0, each as
        /// four bytes.
        /// </summary>
        private static byte[] CampaignState(int campaignId, int level) =>
            new[] { 0xCAFE000Bu, 0u, (uint)campaignId, (uint)level }.SelectMany(System.BitConverter.GetBytes).ToArray();

        [Fact]
        public void HostPicksCampaignPlaysLevelsInOrderWithTheirFactionsAndClientsFollow()
        {
            var levels = DM.ContentDatabase.Instance().GetAllCampaigns().Single().LevelsInCampaign;
            var faction = levels[0].AllowedFactions.Single();
            var (allowed, other) = (faction.Units[0], new UnitBlueprint());
            // A faction outside the level's allowed list, used to check that the placement bar and
            // unit list drop it.
            var otherFaction = new Faction { Entity = { GUID = new DatabaseID(0, 9102) }, Units = new[] { other } };
            try
            {
                Room(GameRoomMode.Campaign, 1);
                CampaignModeSystem.ShowCampaignPicker(CampaignModeSystem.HostStartCampaign);
                EngineLoop.Frame();
                // Clicking the localized select button starts the campaign's first level, and a
                // CAMP_STATE message for campaign 1, level 0 is expected among the sends filtered
                // by the same constant.
                EngineLoop.Click(ModL10n.T("select"));
                EngineLoop.Frames(5);
                Assert.Same(levels[0].MapAsset, TABSSceneManager.CurrentLoadedMap);
                Assert.Equal(CampaignState(1, 0), Plugin.Sent(0xCAFE000B).Last(e => e.PlayerName == "CAMP_STATE").BinaryData);

                var bar = new GameObject("Bar").AddComponent<PlacementFactionBar>();
                bar.Factions.AddRange(new[] { faction, otherFaction });
                bar.Spawn();
                // Only the level's allowed faction gets a button, even though the bar was given
                // both.
                Assert.Same(faction, bar.factionButtons.Single().Faction);
                var ui = PlacementUI();
                ui.unitLayoutGroup = new GameObject("Units").AddComponent<UILayoutGroup>();
                ui.DrawFactionUnit(allowed, true);
                ui.DrawFactionUnit(other, true);
                // The allowed faction's unit is drawn unlocked and the other one locked.
                Assert.Equal(new[] { true, false }, ui.unitLayoutGroup.Elements.Select(e => e.Unlocked));

                BoltStandIn.Outbox.Clear();
                var mode = Mode();
                // A red win followed by the end-battle request is expected to advance to level 1,
                // load its map and send CAMP_STATE for level 1.
                mode.BeginEndingMatch(Team.Red);
                mode.RequestEndBattle();
                EngineLoop.Frames(5);
                Assert.Same(levels[1].MapAsset, TABSSceneManager.CurrentLoadedMap);
                Assert.Equal(CampaignState(1, 1), Plugin.Sent(0xCAFE000B).Last(e => e.PlayerName == "CAMP_STATE").BinaryData);

                Plugin.Client();
                // A client receiving the host's CAMP_STATE for level 0 is expected to take that
                // level as its current campaign level.
                Plugin.Receive(CampaignState(1, 0), 1, "CAMP_STATE");
                Assert.Same(levels[0], CampaignPlayerDataHolder.GetCurrentLevel());
            }
            finally
            {
                // Room mode is process-wide, so it goes back to Sandbox, which the other tests
                // take as the default.
                GameRoomModeState.Select(GameRoomMode.Sandbox);
            }
        }
    
        /// <summary>The host creates a room of this mode as the lobby does; clients 1..n join.</summary>
        private static void Room(GameRoomMode roomMode, params uint[] clients)
        {
            // Goes offline first, so the lobby room is created from a fresh state. Thirty frames
            // pass before any client connects.
            Plugin.Offline();
            GameRoomModeState.Select(roomMode);
            RoomPasswordSystem.CreateLobbyRoom();
            EngineLoop.Frames(30);
            // Each client id becomes a connection on the host, and the frame after lets the host
            // handle the Connected callbacks.
            foreach (var id in clients) BoltStandIn.AddConnection(id);
            EngineLoop.Frame();
            BoltStandIn.Outbox.Clear();
        }
    
        /// <summary>A client that has joined a room whose properties carry the room mode.</summary>
        private static void JoinedClient(GameRoomMode roomMode)
        {
            Plugin.Client();
            var token = new PhotonRoomProperties();
            // The room mode travels as an int under ROOM_MODE_KEY in the room properties the
            // client joins with.
            token.AddRoomProperty(GameRoomModeState.ROOM_MODE_KEY, (int)roomMode, true);
            BoltMatchmaking.JoinSession(new PhotonSession("room", token, 16));
            EngineLoop.Frame();
            BoltStandIn.Outbox.Clear();
        }

        [Fact]
        public void SandboxHostSeesBothTeamsMoneyClassicHostItsOwnAndClientsGetTheBudget()
        {
            var maxUnits = ServiceLocator.GetService<MaxUnitsController>();
            int budget = Nbc.maxBudget;
            try
            {
                Room(GameRoomMode.Sandbox, 1);
                Mode();
                var ui = PlacementUI();
                Place(Team.Blue, 300);
                ui.HideOpposingTeamUI();
                // In sandbox the host sees both money panels.
                Assert.True(ui.redMoney.Shown && ui.blueMoney.Shown);
                // Sandbox counts spending upward: after a 300-cost blue unit, blue shows 300 and
                // red 0.
                Assert.Equal(("0", "300"), (ui.BudgetTexts[Team.Red], ui.BudgetTexts[Team.Blue]));

                Room(GameRoomMode.Classic, 1);
                (Nbc.maxBudget, maxUnits.MaxUnits) = (5000, 30);
                var mode = Mode();
                ui = PlacementUI();
                ui.ShowUI();
                // In classic the host shows only red's money.
                Assert.True(ui.redMoney.Shown && !ui.blueMoney.Shown);
                Place(Team.Red, 300);
                var sent = Plugin.Sent(0xCAFE000B).Last();
                Assert.Equal("BUDGET_SYNC", sent.PlayerName);
                // Skips the first four bytes and reads six ints. With budget 5000, cap 30 and one
                // red unit of cost 300 they are expected to be 5000, 4700, 5000, 1, 0 and 30.
                Assert.Equal(new[] { 5000, 4700, 5000, 1, 0, 30 }, Enumerable.Range(1, 6).Select(i => System.BitConverter.ToInt32(sent.BinaryData, i * 4)));

                JoinedClient(GameRoomMode.Classic);
                mode = Mode();
                ui = PlacementUI();
                ui.ShowUI();
                // A classic client shows only blue's money, the mirror of the host.
                Assert.True(!ui.redMoney.Shown && ui.blueMoney.Shown);
                Plugin.Receive(sent.BinaryData, 1, "BUDGET_SYNC");
                // The client applies the host's sync: red has 4700 left of 5000, blue still has
                // 5000, and the count texts read 1/30 for red and 0/30 for blue.
                Assert.Equal((4700, 5000, 5000), (mode.BattleBudget.GetBudget(Team.Red), mode.BattleBudget.GetBudget(Team.Blue), mode.BattleBudget.GetMaxBudget(Team.Blue)));
                Assert.Equal(("4700", "1/30", "0/30"), (ui.BudgetTexts[Team.Red], ui.CountTexts[Team.Red], ui.CountTexts[Team.Blue]));
            }
            finally
            {
                (Nbc.maxBudget, maxUnits.MaxUnits) = (budget, null);
                GameRoomModeState.Select(GameRoomMode.Sandbox);
            }
        }
    
        /// <summary>The local player places a unit with the brush; true when a unit was placed.</summary>
        private static bool PlaceByBrush(UnitBlueprint blueprint, Team team)
        {
            var brush = CurrentMode().Brush;
            int placed = brush.PlacedUnits.Count;
            ((BrushBehaviourOnlineMultiplayer)brush.BrushBehaviour).PlaceUnit(blueprint, team, Vector3.zero, Quaternion.identity, false, false, 0);
            return brush.PlacedUnits.Count > placed;
        }

        [Fact]
        public void SandboxWalletIsUnlimitedClassicCostsBudgetOwnTeamOnlyCampaignRejectsUnitsOffTheLevel()
        {
            var cost300 = new UnitBlueprint { Cost = 300 };
            Room(GameRoomMode.Sandbox, 1);
            // A budget of 100 does not stop two 300-cost units in sandbox. The blue figure then
            // reads 600, the total spent.
            Mode().BattleBudget.SetBudget(100);
            Assert.True(PlaceByBrush(cost300, Team.Blue));
            Assert.True(PlaceByBrush(cost300, Team.Blue));
            Assert.Equal(600, CurrentMode().BattleBudget.GetBudget(Team.Blue));

            Room(GameRoomMode.Classic, 1);
            Mode().BattleBudget.SetBudget(500);
            Assert.True(PlaceByBrush(cost300, Team.Red));
            // In classic 500 - 300 leaves 200, so a second 300-cost unit is refused.
            Assert.False(PlaceByBrush(cost300, Team.Red));
            // Even a cost-1 unit is refused for Blue, the team the host does not play.
            Assert.False(PlaceByBrush(new UnitBlueprint { Cost = 1 }, Team.Blue));
            Assert.Equal(200, CurrentMode().BattleBudget.GetBudget(Team.Red));

            var allowed = new UnitBlueprint();
            var level = new TABSCampaignLevelAsset { AllowedUnits = new[] { allowed } };
            try
            {
                Room(GameRoomMode.Campaign, 1);
                CampaignModeSystem.Bind(new TABSCampaignAsset { LevelsInCampaign = new[] { level } }, 0);
                Mode();
                Assert.True(PlaceByBrush(allowed, Team.Red));
                // A unit not in the level's AllowedUnits is refused. The instance id passed last
                // (7) comes back in the ReplyPlaceUnitEvent, so the sender can match the refusal.
                Assert.Null(CurrentMode().Brush.PlaceUnitInternal(cost300, Team.Red, Vector3.zero, Quaternion.identity, true, null, true, false, true, 7));
                Assert.Equal(7, BoltStandIn.Outbox.OfType<ReplyPlaceUnitEvent>().Single().UnitInstanceId);
            }
            finally
            {
                GameRoomModeState.Select(GameRoomMode.Sandbox);
            }
        }
    
        [Fact]
        public void ClientUnitTakesItsTeamOnTheHostDuplicateBattleSpawnIsRefusedUnconfirmedClientUnitIsCleared()
        {
            var db = DM.ContentDatabase.Instance();
            var blueprint = new UnitBlueprint { Entity = { GUID = new DatabaseID(0, 9201) } };
            // The blueprint is registered under id 9201, so the UnitId in the incoming events
            // resolves to it. The finally block removes it again.
            db.UnitBlueprints.Add(blueprint);
            var units = ServiceLocator.GetService<NetworkUnitsManager>();
            try
            {
                Plugin.Host(1, 2);
                // Connection 2 is mapped to Green before it places, so its unit is expected to
                // take Green on the host.
                PlayerTeamMapping.SetPlayerTeam(2u, Team.Green);
                NewRound();
                var place = PlaceUnitEvent.Create(GlobalTargets.OnlyServer);
                (place.UnitId, place.UnitInstanceId) = (9201, 5);
                BoltStandIn.Deliver(place, 2);
                Assert.Equal(Team.Green, CurrentMode().Brush.PlacedUnits.Single().Team);

                Gsm.EnterBattleState();
                // A red unit already stands at x = 20 before the three client spawn requests at x
                // = 24, 27 and 28 arrive.
                units.OnSpawnedUnit(blueprint.Spawn(new Vector3(20, 0, 0), Quaternion.identity, Team.Red));
                foreach (var (id, x) in new[] { (6, 24f), (7, 27f), (8, 28f) })
                {
                    var spawn = SpawnUnitEvent.Create(GlobalTargets.OnlyServer);
                    (spawn.UnitId, spawn.UnitInstanceId, spawn.Position) = (9201, id, new Vector3(x, 0, 0));
                    BoltStandIn.Deliver(spawn, 1);
                }
                // Exactly one refusal is expected, for instance 6. Instances 7 and 8 are accepted.
                Assert.Equal(6, BoltStandIn.Outbox.OfType<FailedToSpawnUnitEvent>().Single().UnitInstanceId);

                JoinedClient(GameRoomMode.Classic);
                NewRound();
                Assert.True(PlaceByBrush(blueprint, Team.Blue));
                var phantom = CurrentMode().Brush.PlacedUnits.Single();
                // Registered as a spawned unit on a client with no confirmation from the host.
                units.OnSpawnedUnit(phantom);
                EngineLoop.Frames(4 * 60);
                // After 240 frames the unit still exists. Unity's bool conversion is false only
                // once the object is destroyed.
                Assert.True(phantom);
                EngineLoop.Frames(60 + 2);
                // Within 62 more frames the unconfirmed unit is cleared locally, and no
                // RemoveUnitEvent is sent for it.
                Assert.False(phantom);
                Assert.Empty(BoltStandIn.Outbox.OfType<RemoveUnitEvent>());
            }
            finally
            {
                db.UnitBlueprints.Remove(blueprint);
            }
        }
    
        /// <summary>The expanded faction picker is opened; its grid of the game's factions.</summary>
        private static FactionGrid Expanded()
        {
            var ui = new GameObject("Expanded").AddComponent<ExpandedFactionUI>();
            (ui.LandfallFactionsGrid, ui.Factions) = (ui.gameObject.AddComponent<FactionGrid>(), DM.ContentDatabase.Instance().GetAllFactions().ToArray());
            ui.PopulateFactions();
            return ui.LandfallFactionsGrid;
        }

        [Fact]
        public void SavedCustomAndModFactionsAreOfferedOnlineButNotInCampaignBlindModeHidesOnlyOtherTeams()
        {
            var db = DM.ContentDatabase.Instance();
            var (game, saved) = (db.GetAllFactions().Single(), new Faction { Entity = { GUID = new DatabaseID(0, 9302) } });
            var custom = new Faction { Entity = { GUID = new DatabaseID(-1, 9303) }, IsCustom = true };
            var mod = new Faction { Entity = { GUID = new DatabaseID(77, 9304) }, IsModFaction = true };
            db.Factions.AddRange(new[] { custom, mod });
            var save = (SaveLoaderService)ServiceLocator.GetService<ISaveLoaderService>();
            // A saved faction bar in the save service is expected to replace the list the bar is
            // spawned with.
            save.FactionBar = new[] { saved };
            try
            {
                Room(GameRoomMode.Sandbox, 1);
                Mode();
                var bar = new GameObject("Bar").AddComponent<PlacementFactionBar>();
                bar.Spawn(new[] { game }, false);
                Assert.Same(saved, bar.factionButtons.Single().Faction);
                var radial = new GameObject("Radial").AddComponent<BattleRadialMenu>();
                radial.BuildCaches();
                // The radial menu offers the game faction plus the custom and mod factions added
                // to the database.
                Assert.Equal(new IDatabaseEntity[] { game, custom, mod }, radial.Buttons.Select(b => b.CurrentData));
                Assert.Equal(new[] { game, custom, mod }, Expanded().Factions);

                Room(GameRoomMode.Campaign, 1);
                Mode();
                // In campaign only the game's own faction is offered.
                Assert.Equal(new[] { game }, Expanded().Factions);
            }
            finally
            {
                db.Factions.RemoveAll(f => f == custom || f == mod);
                save.FactionBar = new Faction[0];
                GameRoomModeState.Select(GameRoomMode.Sandbox);
            }

            // The blind-mode part runs after the faction cleanup, as a host on a fresh map.
            Plugin.Host(1);
            TABSSceneManager.LoadMap(new MapAsset { MapName = "BlindMap" });
            EngineLoop.Frame();
            Nbc.blindMode = true;
            try
            {
                var (own, enemy) = (new UnitBlueprint().Spawn(Vector3.zero, Quaternion.identity, Team.Red), new UnitBlueprint().Spawn(Vector3.zero, Quaternion.identity, Team.Blue));
                var units = ServiceLocator.GetService<NetworkUnitsManager>();
                units.ApplyProjectMarsBlindModeSettings(own, Team.Red);
                units.ApplyProjectMarsBlindModeSettings(enemy, Team.Blue);
                // With blind mode on, the host's own red unit stays visible and the blue unit's
                // renderers are hidden.
                Assert.Equal((true, false), (own.RenderersShown, enemy.RenderersShown));
                Mode().ShowBlindPlacementUnits();
                // ShowBlindPlacementUnits reveals the other team's units again.
                Assert.True(enemy.RenderersShown);
            }
            finally
            {
                Nbc.blindMode = false;
            }
        }
    }
}
