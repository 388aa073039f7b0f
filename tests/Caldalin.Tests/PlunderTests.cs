using System;
using System.Linq;
using DM;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Photon.Bolt;
using TFBGames;
using UnityEngine;
using Xunit;

namespace Caldalin.Tests
{
    public class PlunderTests
    {
        const uint Marker = 0xCAFE000E;

        /// <summary>Host in Plunder, in battle, clients 3 and 4; player 3 on Blue possesses a Blue unit in its own area; the round has started.</summary>
        static void HostRound()
        {
            const uint cid = 3;
            Plugin.Host(cid, 4);
            GameRoomModeState.Select(GameRoomMode.Plunder);
            PlayerTeamMapping.UpsertPlayerTeam(cid, Team.Blue);
            var db = ContentDatabase.Instance();
            for (int i = 0; i < PlunderModeSystem.Shop.Length; i++)
                if (db.GetLandfallUnitBlueprint(PlunderModeSystem.Shop[i].Blueprint) == null)
                    db.UnitBlueprints.Add(new UnitBlueprint { Entity = { Name = PlunderModeSystem.Shop[i].Blueprint, GUID = new DatabaseID(0, 9700 + i) } });
            var modes = ServiceLocator.GetService<GameModeService>();
            if (modes.CurrentGameMode?.Brush == null) modes.SetGameMode<OnlineMultiplayerGameMode>();
            modes.CurrentGameMode.MatchOver = false;
            ServiceLocator.GetService<GameStateManager>().EnterBattleState();
            var unit = new UnitBlueprint().Spawn(new Vector3(5, 0, 0), Quaternion.identity, Team.Blue);
            ServiceLocator.GetService<NetworkUnitsManager>().OnSpawnedUnit(unit);
            PossessionSync.TransferPossessionAfterTransform(null, unit, cid);
            EngineLoop.Frame();
            BoltStandIn.Outbox.Clear();
        }

        static byte[] Request(uint seq, byte kind, byte index, uint cid) =>
            BitConverter.GetBytes(Marker).Concat(BitConverter.GetBytes(seq)).Concat(new[] { kind, index }).Concat(BitConverter.GetBytes(cid)).ToArray();

        /// <summary>(gold, carried, unit to enter) of one player in a state packet.</summary>
        static (int, int, int) Entry(byte[] d, uint cid)
        {
            for (int o = 20; o < d.Length; o += 16)
                if (BitConverter.ToUInt32(d, o) == cid) return (BitConverter.ToInt32(d, o + 4), BitConverter.ToInt32(d, o + 8), BitConverter.ToInt32(d, o + 12));
            throw new Exception("no entry for " + cid);
        }

        [Fact]
        public void HostChargesAClientsSummonAndBroadcastsTheState()
        {
            try
            {
                HostRound();
                Plugin.Receive(Request(701, 1, 0, 3), 3);
                var sent = Plugin.Sent(Marker);
                Assert.Equal(new uint[] { 3, 4 }, sent.Select(e => e.TargetConnection.ConnectionId).OrderBy(c => c));
                Assert.Equal(sent[0].BinaryData, sent[1].BinaryData);
                var (gold, carried, enter) = Entry(sent[0].BinaryData, 3);
                Assert.Equal((10, 0), (gold, carried));
                var summoned = UnityEngine.Object.FindObjectsOfType<Unit>().Single(u => u.InstanceId == enter);
                Assert.Equal(("UNIT_FARMER", Team.Blue), (summoned.unitBlueprint.Entity.Name, summoned.Team));
            }
            finally { GameRoomModeState.Select(GameRoomMode.Sandbox); }
        }

        [Fact]
        public void HostRefusesASummonThePlayerCannotPay()
        {
            try
            {
                HostRound();
                Plugin.Receive(Request(702, 1, 5, 3), 3);
                Assert.Empty(Plugin.Sent(Marker));
                Assert.Equal(PlunderModeSystem.StartGold, PlunderModeSystem.Players[3].Gold);
            }
            finally { GameRoomModeState.Select(GameRoomMode.Sandbox); }
        }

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
                GameRoomModeState.Select(GameRoomMode.Plunder);
                uint me = PossessionSync.GetMyServerConnectionId();
                Plugin.Receive(State(7001, 1, 4, 1, me, 35, 2), 1);
                Plugin.Receive(State(7000, 1, 9, 9, me, 0, 0), 1);
                EngineLoop.Frame();
                Assert.Contains("label: Gold 35    Carrying 2", EngineLoop.Drawn);
                Assert.Contains("label: <color=#ff4d4d>Red 4</color>        <color=#4d8cff>Blue 1</color>", EngineLoop.Drawn);
                Plugin.Receive(State(7002, 2, 4, 1, me, 35, 0), 1);
                EngineLoop.Frame();
                Assert.Contains("label: <color=#ff4d4d>Red 4</color>    <color=#ff4d4d>Most supplies</color>    <color=#4d8cff>Blue 1</color>", EngineLoop.Drawn);
            }
            finally { GameRoomModeState.Select(GameRoomMode.Sandbox); }
        }
    }
}
