/*
 * Plays Collect & Plunder rounds through the lobby and the game's placing brush. It then checks
 * the host's gold, carried supplies, scores and results, and what a client shows from the host's
 * state packets. Round builds the shared setup, in which the host on Red and connection 3 on Blue
 * each possess one knight. Request and State build the packets marked 0xCAFE000E by hand, and
 * Entry reads one player's fields back out of a state packet. Done returns to the main menu, goes
 * offline and selects Sandbox, so the mode does not carry into other tests.
 */
using System;
using System.Linq;
using DM;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.UnitPlacement;
using Photon.Bolt;
using Photon.Bolt.Matchmaking;
using TFBGames;
using UdpKit.Platform.Photon;
using UnityEngine;
using Xunit;

namespace Caldalin.Tests
{
    public class PlunderTests
    {
        const uint Marker = 0xCAFE000E;
        static CameraAbilityPossess cam;

        /// <summary>
        /// The two frames after a click let the lobby redraw and act on it before the next step.
        /// </summary>
        static void Click(string label)
        {
            EngineLoop.Click(label);
            EngineLoop.Frames(2);
        }

        /// <summary>
        /// The host makes a Collect &amp; Plunder room in the lobby; players 3 and 4 join; the host starts a map,
        /// places one unit per team and starts the battle; the host (Red) and player 3 (Blue) possess them.
        /// </summary>
        static (Unit red, Unit blue) Round()
        {
            Plugin.Offline();
            ModLobbyUIManager.ShowRoomList();
            EngineLoop.Frame();
            Click("Create Room");
            Click("Select Collect & Plunder");
            BoltStandIn.AddConnection(3);
            BoltStandIn.AddConnection(4);
            Click("Start (select scene)");
            Click("Select");
            cam = UnityEngine.Object.FindObjectOfType<CameraAbilityPossess>();
            // Red is placed at x -5 and Blue at x 5; the round test moves Blue between these two
            // points.
            var (red, blue) = (Place(Team.Red, -5), Place(Team.Blue, 5));
            Plugin.Press("Start battle");
            cam.EnterUnit(red);
            Enter(blue, 3);
            EngineLoop.Frames(2);
            // Clearing here leaves only the packets caused by each test's own steps for
            // Plugin.Sent.
            BoltStandIn.Outbox.Clear();
            return (red, blue);
        }

        /// <summary>The host places a unit through the game's online brush.</summary>
        static Unit Place(Team team, float x) =>
            ((BrushBehaviourOnlineMultiplayer)ServiceLocator.GetService<GameModeService>().CurrentGameMode.Brush.BrushBehaviour)
                .Place(ContentDatabase.Instance().GetLandfallUnitBlueprint("UNIT_KNIGHT"), team, new Vector3(x, 0, 0), Quaternion.identity, false);

        static void Enter(Unit unit, uint player)
        {
            var ev = UnitEnterPossessionEvent.Create(GlobalTargets.OnlyServer);
            ev.UnitInstanceId = unit.InstanceId;
            ev.BinaryData = BitConverter.GetBytes(player);
            BoltStandIn.Deliver(ev, player);
        }

        /// <summary>
        /// 14 bytes: marker, sequence number, kind byte, index byte and the player's connection id,
        /// each integer in BitConverter's byte order.
        /// </summary>
        static byte[] Request(uint seq, byte kind, byte index, uint cid) =>
            BitConverter.GetBytes(Marker).Concat(BitConverter.GetBytes(seq)).Concat(new[] { kind, index }).Concat(BitConverter.GetBytes(cid)).ToArray();

        /// <summary>(gold, carried, unit to enter) of one player in a state packet.</summary>
        static (int, int, int) Entry(byte[] d, uint cid)
        {
            // A state packet has a 20-byte header: marker 4, sequence 4, two single bytes, Red and
            // Blue scores 4 each, and a 2-byte entry count. It is followed by 16-byte entries of
            // connection id, gold, carried and unit id, so entries start at 20, 36, 52 and so on.
            // A player with no entry throws.
            for (int o = 20; o < d.Length; o += 16)
                if (BitConverter.ToUInt32(d, o) == cid) return (BitConverter.ToInt32(d, o + 4), BitConverter.ToInt32(d, o + 8), BitConverter.ToInt32(d, o + 12));
            throw new Exception("no entry for " + cid);
        }

        static void Done()
        {
            ModLobbyUIManager.Hide();
            TABSSceneManager.LoadMainMenu();
            Plugin.Offline();
            GameRoomModeState.Select(GameRoomMode.Sandbox);
        }

        [Fact]
        public void HostsOwnSummonPutsTheHostIntoTheNewUnit()
        {
            try
            {
                var (red, _) = Round();
                // The host's own summon moves its camera into a new Red farmer and takes 10 gold
                // from StartGold.
                Click("Confirm summon");
                Assert.NotSame(red, cam.currentUnit);
                Assert.Equal(("UNIT_FARMER", Team.Red), (cam.currentUnit.unitBlueprint.Entity.Name, cam.currentUnit.Team));
                Assert.Equal(PlunderModeSystem.StartGold - 10, PlunderModeSystem.Players[0].Gold);
            }
            finally { Done(); }
        }

        [Fact]
        public void HostChargesAClientsSummonAndBroadcastsTheStateButRefusesOneThePlayerCannotPay()
        {
            try
            {
                Round();
                // The request with index 5 yields no state packet at all, and it does not block
                // the later request even though its sequence number, 702, is higher than 701. The
                // index 0 request is charged, leaving the client 10 gold, and sends one identical
                // state packet to each client, 3 and 4.
                Plugin.Receive(Request(702, 1, 5, 3), 3);
                Assert.Empty(Plugin.Sent(Marker));
                Plugin.Receive(Request(701, 1, 0, 3), 3);
                var sent = Plugin.Sent(Marker);
                Assert.Equal(new uint[] { 3, 4 }, sent.Select(e => e.TargetConnection.ConnectionId).OrderBy(c => c));
                Assert.Equal(sent[0].BinaryData, sent[1].BinaryData);
                var (gold, carried, enter) = Entry(sent[0].BinaryData, 3);
                Assert.Equal((10, 0), (gold, carried));
                // The fourth field of the player's entry is the instance id of the summoned unit,
                // here a Blue farmer.
                var summoned = ServiceLocator.GetService<NetworkUnitsManager>().GetUnitByInstanceId(enter);
                Assert.Equal(("UNIT_FARMER", Team.Blue), (summoned.unitBlueprint.Entity.Name, summoned.Team));
            }
            finally { Done(); }
        }

        [Fact]
        public void RoundPicksUpDeliversInTheOwnAreaOnlyLosesOnDeathRespawnsAndEndsWithTheResult()
        {
            try
            {
                var (red, blue) = Round();
                var player = PlunderModeSystem.Players[3];
                // Standing at Red's spot for 120 frames picks up 2 supplies. A kind 3 request made
                // there leaves the Blue score at 0 and the gold at StartGold.
                blue.transform.position = new Vector3(-5, 0, 0);
                EngineLoop.Frames(2 * 60);
                Assert.Equal(2, player.Carried);
                Plugin.Receive(Request(703, 3, 0, 3), 3);
                Assert.Equal((0, PlunderModeSystem.StartGold), (PlunderModeSystem.BlueScore, player.Gold));

                // Back at x 5 for 60 frames, the 2 carried supplies are delivered: Blue scores 2,
                // carries 0 and gains 20 gold, 10 per supply.
                blue.transform.position = new Vector3(5, 0, 0);
                EngineLoop.Frames(60);
                Assert.Equal((2, 0, PlunderModeSystem.StartGold + 20), (PlunderModeSystem.BlueScore, player.Carried, player.Gold));

                blue.transform.position = new Vector3(-5, 0, 0);
                EngineLoop.Frames(60);
                Assert.Equal(1, player.Carried);
                // A carrier that dies loses what it holds: its 1 supply drops to 0 within 60
                // frames.
                blue.data.Dead = true;
                EngineLoop.Frames(60);
                Assert.Equal(0, player.Carried);

                var spare = Place(Team.Blue, 6);
                // A kind 2 request sets the unit the player enters next, here the spare Blue unit.
                Plugin.Receive(Request(704, 2, 0, 3), 3);
                Assert.Equal(spare.InstanceId, player.EnterUnitId);
                // When the host's unit dies the respawn prompt appears, and F moves the camera
                // into the free Red unit placed afterwards.
                red.data.Dead = true;
                EngineLoop.Frame();
                Assert.Contains("label: Press F to respawn", EngineLoop.Drawn);
                var free = Place(Team.Red, -6);
                EngineLoop.PressKey(KeyCode.F);
                EngineLoop.Frames(2);
                Assert.Same(free, cam.currentUnit);

                // Ending the match draws the result with Blue ahead 2 to 0, so "Most supplies"
                // takes Blue's colour.
                ServiceLocator.GetService<GameModeService>().CurrentGameMode.MatchOver = true;
                EngineLoop.Frames(2);
                Assert.Contains("label: <color=#ff4d4d>Red 0</color>    <color=#4d8cff>Most supplies</color>    <color=#4d8cff>Blue 2</color>", EngineLoop.Drawn);
            }
            finally { Done(); }
        }

        /// <summary>
        /// Builds a one-entry state: bytes 8 and 9 are 0 and the round number, followed by the two
        /// scores, an entry count of 1 and the player's id, gold and carried, with four zero bytes
        /// for the unit id.
        /// </summary>
        static byte[] State(uint seq, byte round, int red, int blue, uint cid, int gold, int carried) =>
            BitConverter.GetBytes(Marker).Concat(BitConverter.GetBytes(seq)).Concat(new byte[] { 0, round })
                .Concat(BitConverter.GetBytes(red)).Concat(BitConverter.GetBytes(blue)).Concat(BitConverter.GetBytes((ushort)1))
                .Concat(BitConverter.GetBytes(cid)).Concat(BitConverter.GetBytes(gold)).Concat(BitConverter.GetBytes(carried)).Concat(new byte[4]).ToArray();

        [Fact]
        public void ClientShowsTheHostsStateAndTheRoundResult()
        {
            try
            {
                Plugin.Client();
                var token = new PhotonRoomProperties();
                token.AddRoomProperty(GameRoomModeState.ROOM_MODE_KEY, (int)GameRoomMode.Plunder, true);
                BoltMatchmaking.JoinSession(new PhotonSession("room", token, 16));
                EngineLoop.Frame();
                uint me = PossessionSync.GetMyServerConnectionId();
                // The packet with sequence 7000 arrives after 7001 and is ignored, so the display
                // keeps 35 gold, 2 carried and scores of 4 to 1.
                Plugin.Receive(State(7001, 1, 4, 1, me, 35, 2), 1);
                Plugin.Receive(State(7000, 1, 9, 9, me, 0, 0), 1);
                EngineLoop.Frame();
                Assert.Contains("label: Gold 35    Carrying 2", EngineLoop.Drawn);
                Assert.Contains("label: <color=#ff4d4d>Red 4</color>        <color=#4d8cff>Blue 1</color>", EngineLoop.Drawn);
                // Round byte 2 adds a verdict between the scores: Red's 4 beats Blue's 1, so "Most
                // supplies" appears in Red's colour, while 3 to 3 reads "Draw". Round 1 shows no
                // verdict.
                Plugin.Receive(State(7002, 2, 4, 1, me, 35, 0), 1);
                EngineLoop.Frame();
                Assert.Contains("label: <color=#ff4d4d>Red 4</color>    <color=#ff4d4d>Most supplies</color>    <color=#4d8cff>Blue 1</color>", EngineLoop.Drawn);
                Plugin.Receive(State(7003, 2, 3, 3, me, 35, 0), 1);
                EngineLoop.Frame();
                Assert.Contains("label: <color=#ff4d4d>Red 3</color>    Draw    <color=#4d8cff>Blue 3</color>", EngineLoop.Drawn);
            }
            finally { Done(); }
        }
    }
}
