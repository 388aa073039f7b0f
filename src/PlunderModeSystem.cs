/*
 * Keeps a shared Plunder scoreboard in static fields that the host writes and every client mirrors
 * from the host's packets. PlunderModeUI.Update calls Tick every frame. Tick clears everything
 * outside Plunder and moves the local player into whatever unit id its entry names; on the host it
 * also follows the battle state in UpdateHostRound and runs HostTick once a second. Client actions
 * go out through SendRequest, reach the host through TryApplyPacket and are applied by
 * HandleRequest. Any change is serialized by BuildState, sent by BroadcastState and decoded by
 * clients in ApplyState, while the host's own player is keyed by connection id 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using DM;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.UnitPlacement;
using Photon.Bolt;
using TFBGames;
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// 收集与掠夺（GameRoomMode.Plunder）。一回合就是一场战斗（BattleState，直到 MatchOver）。
    ///
    /// The host owns the state: gold and carried supplies per player, and the Red/Blue scores.
    ///  - Once a second, a player whose unit stands in the enemy team's area picks up one supply;
    ///    a player without a living unit loses what it carried; a player whose unit is back in its
    ///    own team's area delivers: the carried supplies go to the team score and GoldPerSupply
    ///    gold per supply to the player.
    ///  - Clients send requests (summon, respawn) as 0xCAFE000E; the host applies them and sends
    ///    the whole state as 0xCAFE000E to every connection, late joiners included.
    ///  - When the battle ends, the team with more supplies has "Most supplies", else "Draw".
    /// Every packet carries a sequence number, since ChatSystem drops repeated identical packets.
    /// </summary>
    internal static class PlunderModeSystem
    {
        /// <summary>
        /// TryApplyPacket compares the first four bytes of incoming data with this value and
        /// returns false on any other value, so only packets built by BuildState or SendRequest are
        /// handled here.
        /// </summary>
        internal const uint MARKER = 0xCAFE000Eu;
        /// <summary>
        /// Kind codes sit at byte 8 of every packet. The host acts only on the request kinds, and a
        /// client acts only on KindState.
        /// </summary>
        internal const byte KindState = 0;
        internal const byte KindSummon = 1;
        internal const byte KindRespawn = 2;
        /// <summary>
        /// Round phases, sent as the single byte at offset 9 of a state packet. RoundOver keeps the
        /// final scores on screen until the next battle starts.
        /// </summary>
        internal const byte RoundNone = 0;
        internal const byte RoundActive = 1;
        internal const byte RoundOver = 2;
        /// <summary>
        /// GetOrAddPlayer gives every new entry this much gold. Players is rebuilt when a round
        /// starts, so each round begins with everyone back at this amount.
        /// </summary>
        internal const int StartGold = 20;
        /// <summary>
        /// Gold paid per delivered supply. For example, delivering 4 supplies adds 4 to the team
        /// score and 4 × 10 = 40 gold to the player.
        /// </summary>
        internal const int GoldPerSupply = 10;
        /// <summary>
        /// Seconds of unscaled time between HostTick passes. A unit that stays in the enemy area
        /// therefore picks up one supply per second.
        /// </summary>
        private const float TickInterval = 1f;
        // marker(4) + seq(4) + kind(1) + round(1) + red(4) + blue(4) + count(2), then 16 bytes per player
        private const int StateHeaderBytes = 20;
        /// <summary>
        /// Each entry holds cid, gold, carried and EnterUnitId as four 4-byte values. Three players
        /// give 20 + 3 × 16 = 68 bytes.
        /// </summary>
        private const int PlayerEntryBytes = 16;
        // marker(4) + seq(4) + kind(1) + unit index(1) + requester cid(4)
        private const int RequestBytes = 14;

        /// <summary>
        /// One buyable unit. Key is used only for display text, Blueprint only by the host's
        /// PlaceUnit, and Cost on both sides.
        /// </summary>
        internal struct ShopUnit
        {
            public string Key;        // ModL10n key of the name
            public string Blueprint;  // ContentDatabase.GetLandfallUnitBlueprint name
            /// <summary>
            /// HandleRequest compares this with PlayerState.Gold and subtracts it only after the
            /// unit has actually been placed.
            /// </summary>
            public int Cost;

            public ShopUnit(string key, string blueprint, int cost)
            {
                Key = key;
                Blueprint = blueprint;
                Cost = cost;
            }
        }

        /// <summary>
        /// Clients send a summon as a byte index into this array, and the host reads the same
        /// index, so both sides must ship the same order. Moving an entry changes which unit and
        /// price an index buys. With six entries, the valid indices are 0 to 5.
        /// </summary>
        internal static readonly ShopUnit[] Shop =
        {
            new ShopUnit("u_farmer", "UNIT_FARMER", 10),
            new ShopUnit("u_squire", "UNIT_SQUIRE", 20),
            new ShopUnit("u_archer", "UNIT_ARCHER", 30),
            new ShopUnit("u_knight", "UNIT_KNIGHT", 50),
            new ShopUnit("u_jouster", "UNIT_JOUSTER", 80),
            new ShopUnit("u_king", "UNIT_KING", 150)
        };

        /// <summary>
        /// On the host these objects are live and mutated in place. On a client, ApplyState
        /// replaces them all with fresh objects on every accepted state packet.
        /// </summary>
        internal class PlayerState
        {
            public int Gold;
            /// <summary>
            /// Supplies picked up but not yet delivered. The host sets this to zero on death, on
            /// respawn and on delivery.
            /// </summary>
            public int Carried;
            /// <summary>
            /// Tick acts on a change of this value, not on its presence, so resending the same id
            /// in later states does not make the player enter the unit again.
            /// </summary>
            public int EnterUnitId; // unit the player is put into (0 = none)
        }

        /// <summary>
        /// Keyed by connection id. The host's own player uses 0, which is the key both TryGetLocal
        /// and the host's direct HandleRequest call use.
        /// </summary>
        internal static readonly Dictionary<uint, PlayerState> Players = new Dictionary<uint, PlayerState>();
        internal static int RedScore;
        internal static int BlueScore;
        internal static byte Round = RoundNone;

        /// <summary>
        /// Pre-incremented before use, so the first packet carries 1, which is newer than the
        /// client's starting _lastAppliedSeq of 0.
        /// </summary>
        private static uint _nextSeq;            // host: state seq; client: request seq
        private static uint _lastAppliedSeq;     // client: last state applied
        private static int _lastEnterUnitId;     // local player: last EnterUnitId seen
        private static int _pendingEnterUnitId;  // local player: unit still to enter
        /// <summary>
        /// Compared against Time.unscaledTime, so pausing or changing the time scale does not
        /// change the pace of pickups.
        /// </summary>
        private static float _nextTick;
        /// <summary>
        /// Connection ids that have already had a full state. HostTick sends one to any connection
        /// missing from this set, and BroadcastState adds every connection it sends to.
        /// </summary>
        private static readonly HashSet<uint> SyncedConnections = new HashSet<uint>();

        /// <summary>
        /// Creating the UI object is what starts the per-frame Tick, so nothing in this class runs
        /// until this has been called.
        /// </summary>
        public static void Initialize()
        {
            PlunderModeUI.Ensure();
            Debug.Log("[Caldalin] PlunderModeSystem 已初始化");
        }

        /// <summary>
        /// On the host the local player is entry 0. On a client it is the entry under its own
        /// server connection id.
        /// </summary>
        internal static bool TryGetLocal(out PlayerState state)
        {
            state = null;
            uint cid = BoltNetwork.IsServer ? 0u : PossessionSync.GetMyServerConnectionId();
            // A client without its server connection id yet has no entry of its own.
            return (BoltNetwork.IsServer || cid != 0u) && Players.TryGetValue(cid, out state);
        }

        /// <summary>
        /// A null unit is dead, while a unit with no data counts as alive. HostTick, HandleRequest
        /// and the UI all use this same rule.
        /// </summary>
        internal static bool IsAlive(Unit unit)
        {
            return unit != null && (unit.data == null || !unit.data.Dead);
        }

        /// <summary>
        /// Called every frame by PlunderModeUI.
        /// </summary>
        internal static void Tick()
        {
            // Outside Plunder the state is cleared once, and the check keeps ClearState from
            // running again on every frame once nothing is left.
            if (!GameRoomModeState.IsPlunder)
            {
                if (Round != RoundNone || Players.Count > 0)
                {
                    ClearState();
                }
                return;
            }

            // 本地玩家：进入主机指定的单位（召唤/重生）
            if (TryGetLocal(out PlayerState local) && local.EnterUnitId != _lastEnterUnitId)
            {
                // The new id is recorded when it is first seen, so an id that keeps arriving in
                // later packets is entered only once.
                _lastEnterUnitId = local.EnterUnitId;
                _pendingEnterUnitId = local.EnterUnitId;
            }
            if (_pendingEnterUnitId != 0)
            {
                // The unit may reach a client a few frames after the state that names it.
                Unit target = FindUnit(_pendingEnterUnitId);
                if (target != null)
                {
                    // The pending id is cleared before the enter call, so each named unit gets
                    // exactly one enter attempt.
                    _pendingEnterUnitId = 0;
                    PossessionSync.TryLocalEnterUnit(target);
                }
            }

            if (BoltNetwork.IsServer)
            {
                // Runs every frame rather than once a second, so the start and end of a round are
                // broadcast without waiting for the next tick.
                UpdateHostRound();
            }

            if (Time.unscaledTime < _nextTick)
            {
                return;
            }
            // The next tick is scheduled from now rather than from the previous deadline, so a
            // stalled frame delays the following ticks instead of running several at once.
            _nextTick = Time.unscaledTime + TickInterval;

            if (BoltNetwork.IsServer)
            {
                HostTick();
            }
        }

        internal static void RequestRespawn()
        {
            SendRequest(KindRespawn, 0);
        }

        /// <summary>
        /// The cast does not check its range: an index of 300 becomes 44, which HandleRequest then
        /// refuses because it is not below Shop.Length.
        /// </summary>
        internal static void RequestSummon(int index)
        {
            SendRequest(KindSummon, (byte)index);
        }

        /// <summary>
        /// Host: a request from connection `sender`. Client: the host's state. Returns true when
        /// the marker matches.
        /// </summary>
        internal static bool TryApplyPacket(byte[] data, uint sender)
        {
            // Nine bytes are the minimum needed to read the kind at offset 8. A packet with a
            // matching marker returns true even when this peer ignores its kind.
            if (data == null || data.Length < 9 || BitConverter.ToUInt32(data, 0) != MARKER)
            {
                return false;
            }

            byte kind = data[8];
            if (BoltNetwork.IsServer)
            {
                if (kind != KindState)
                {
                    // The requester is the connection id the caller passes in. The cid bytes
                    // inside the request are not read here. A request that is too short for byte 9
                    // is treated as index 0.
                    HandleRequest(sender, kind, data.Length > 9 ? data[9] : (byte)0);
                }
            }
            else if (kind == KindState)
            {
                ApplyState(data);
            }
            return true;
        }

        /// <summary>
        /// Keeps nothing from the last Plunder session except the running sequence counter.
        /// </summary>
        private static void ClearState()
        {
            Players.Clear();
            RedScore = 0;
            BlueScore = 0;
            Round = RoundNone;
            // _nextSeq keeps counting, so a client never takes a new state for an old one.
            _lastAppliedSeq = 0;
            _lastEnterUnitId = 0;
            _pendingEnterUnitId = 0;
            SyncedConnections.Clear();
        }

        private static PlayerState GetOrAddPlayer(uint cid)
        {
            if (!Players.TryGetValue(cid, out PlayerState state))
            {
                // New entries start with StartGold, no carried supplies and EnterUnitId 0, so they
                // name no unit to enter.
                state = new PlayerState { Gold = StartGold };
                Players[cid] = state;
            }
            return state;
        }

        /// <summary>
        /// Host: a round starts with the battle and ends when the battle is over.
        /// </summary>
        private static void UpdateHostRound()
        {
            // A missing service or any exception leaves battle false. While a round is active,
            // that ends the round.
            bool battle = false;
            try
            {
                var gsm = ServiceLocator.GetService<GameStateManager>();
                var gameMode = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode as OnlineMultiplayerGameMode;
                // When the current mode is not an OnlineMultiplayerGameMode, only being in
                // BattleState counts as battle.
                battle = gsm != null && gsm.GameState == GameState.BattleState && (gameMode == null || !gameMode.MatchOver);
            }
            catch
            {
            }

            if (battle && Round != RoundActive)
            {
                // 新回合：所有玩家金币重置为初始值，物资与比分清零
                Players.Clear();
                foreach (uint cid in PlayerTeamMapping.GetAllPlayerTeams().Keys)
                {
                    GetOrAddPlayer(cid);
                }
                RedScore = 0;
                BlueScore = 0;
                Round = RoundActive;
                Debug.Log("[Caldalin] PlunderModeSystem: 掠夺回合开始");
                BroadcastState();
            }
            else if (!battle && Round == RoundActive)
            {
                // Only Round changes, so scores and Players stay as they were and the UI can show
                // the result until UpdateHostRound starts the next round.
                Round = RoundOver;
                Debug.Log($"[Caldalin] PlunderModeSystem: 掠夺回合结束 红 {RedScore} 蓝 {BlueScore}");
                BroadcastState();
            }
        }

        /// <summary>
        /// Host, once a second: pickups, deliveries, lost supplies, and the state for new connections.
        /// </summary>
        private static void HostTick()
        {
            // No pickups or deliveries happen outside an active round, but a finished round is
            // still sent to new connections below.
            if (Round == RoundActive)
            {
                bool changed = false;
                foreach (var pair in PlayerTeamMapping.GetAllPlayerTeams())
                {
                    // Players on any team other than Red or Blue get no entry here and never pick
                    // up or deliver supplies.
                    if (pair.Value != Team.Red && pair.Value != Team.Blue)
                    {
                        continue;
                    }

                    PlayerState state = GetOrAddPlayer(pair.Key);
                    Unit unit = PossessionSync.GetUnitPossessedBy(pair.Key);
                    if (!IsAlive(unit))
                    {
                        // 单位阵亡：携带的物资丢失
                        changed |= state.Carried > 0;
                        state.Carried = 0;
                    }
                    else if (TryGetTeamArea(GetPosition(unit), out Team area))
                    {
                        if (area == Enemy(pair.Value))
                        {
                            // There is no cap: ten seconds in the enemy area means ten supplies.
                            state.Carried++;
                            changed = true;
                        }
                        else if (state.Carried > 0)
                        {
                            // 回到己方区域：交付物资
                            if (pair.Value == Team.Red)
                            {
                                RedScore += state.Carried;
                            }
                            else
                            {
                                BlueScore += state.Carried;
                            }
                            state.Gold += state.Carried * GoldPerSupply;
                            Debug.Log($"[Caldalin] PlunderModeSystem: 玩家 {pair.Key} 交付物资 {state.Carried}");
                            state.Carried = 0;
                            changed = true;
                        }
                    }
                }

                // All changes from this pass go out in one packet, and passes with no change send
                // nothing.
                if (changed)
                {
                    BroadcastState();
                }
            }

            // 晚加入的连接也能收到当前状态
            if (Round != RoundNone && BoltNetwork.Connections != null)
            {
                foreach (var connection in BoltNetwork.Connections)
                {
                    // HashSet.Add returns true only for an id not yet in the set, so each
                    // connection gets exactly one catch-up state here and relies on broadcasts
                    // after that.
                    if (connection != null && SyncedConnections.Add(connection.ConnectionId))
                    {
                        SendTo(connection, BuildState());
                    }
                }
            }
        }

        /// <summary>
        /// Runs only on the host. It is reached from TryApplyPacket for clients and from
        /// SendRequest for the host's own requests under cid 0.
        /// </summary>
        private static void HandleRequest(uint sender, byte kind, byte index)
        {
            // Requests are ignored before a round starts and after it ends, even if a client's UI
            // still sends them.
            if (!GameRoomModeState.IsPlunder || Round != RoundActive)
            {
                return;
            }

            // A sender on neither team has nothing to respawn into and no team to summon for.
            Team team = PlayerTeamMapping.GetPlayerTeam(sender);
            if (team != Team.Red && team != Team.Blue)
            {
                return;
            }

            PlayerState state = GetOrAddPlayer(sender);
            Unit current = PossessionSync.GetUnitPossessedBy(sender);
            if (kind == KindRespawn)
            {
                // 重生：仅在没有存活单位时，进入本队一个无人操控的存活单位
                if (IsAlive(current))
                {
                    return;
                }

                // Takes the first live unit of the sender's team that no one possesses, in
                // whatever order FindObjectsOfType returns them.
                Unit free = UnityEngine.Object.FindObjectsOfType<Unit>()
                    .FirstOrDefault(u => IsAlive(u) && u.Team == team && !PossessionSync.IsUnitPossessedByAnyone(u));
                if (free == null)
                {
                    Debug.Log($"[Caldalin] PlunderModeSystem: 玩家 {sender} 重生失败：本队没有可用单位");
                    return;
                }

                // Respawning costs nothing but clears any carried supplies. The client enters the
                // chosen unit once it sees the new EnterUnitId in the broadcast.
                state.Carried = 0;
                state.EnterUnitId = free.InstanceId;
                Debug.Log($"[Caldalin] PlunderModeSystem: 玩家 {sender} 重生到单位 {free.InstanceId}");
            }
            else if (kind == KindSummon)
            {
                // Rejects indices outside the shop, including wrapped values coming from
                // RequestSummon.
                if (index >= Shop.Length)
                {
                    return;
                }

                // 召唤：花费金币，在玩家当前单位的位置放置新单位并让玩家进入
                ShopUnit shopUnit = Shop[index];
                // The player needs a live unit because the new unit is placed at that unit's
                // position and rotation.
                if (state.Gold < shopUnit.Cost || !IsAlive(current))
                {
                    Debug.Log($"[Caldalin] PlunderModeSystem: 拒绝玩家 {sender} 召唤 {shopUnit.Key}（金币 {state.Gold}/{shopUnit.Cost}）");
                    return;
                }

                Unit summoned = PlaceUnit(shopUnit.Blueprint, team, GetPosition(current), current.transform.rotation);
                if (summoned == null)
                {
                    Debug.LogWarning($"[Caldalin] PlunderModeSystem: 召唤 {shopUnit.Blueprint} 失败");
                    return;
                }

                // Gold is taken only after the placement succeeded, so a failed summon costs
                // nothing.
                state.Gold -= shopUnit.Cost;
                state.EnterUnitId = summoned.InstanceId;
                Debug.Log($"[Caldalin] PlunderModeSystem: 玩家 {sender} 召唤 {shopUnit.Key}，剩余金币 {state.Gold}");
            }
            else
            {
                return;
            }

            // Only a request that changed state gets here; every refusal above returns before
            // broadcasting.
            BroadcastState();
        }

        /// <summary>
        /// Places the unit through UnitPlacementBrush.PlaceUnitInternal (free and uncapped in
        /// Plunder) and returns the unit that appeared.
        /// </summary>
        private static Unit PlaceUnit(string blueprintName, Team team, Vector3 position, Quaternion rotation)
        {
            try
            {
                // Both the blueprint lookup and the placement call go through reflection. If any
                // piece is missing, the method returns null, and HandleRequest treats that as a
                // failed summon.
                ContentDatabase db = ContentDatabase.Instance();
                object blueprint = db?.GetType().GetMethod("GetLandfallUnitBlueprint", new Type[] { typeof(string) })
                    ?.Invoke(db, new object[] { blueprintName });
                UnitPlacementBrush brush = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode?.Brush;
                MethodInfo place = AccessTools.Method(typeof(UnitPlacementBrush), "PlaceUnitInternal");
                if (blueprint == null || brush == null || place == null)
                {
                    return null;
                }

                // A snapshot of existing units lets the method find the new unit by difference
                // when the call returns no unit.
                var before = new HashSet<Unit>(UnityEngine.Object.FindObjectsOfType<Unit>());
                // addToLayout false: a summoned unit is not kept in the placement layout. Without
                // a returned unit, the unit that was not there before is taken.
                Unit placed = place.Invoke(brush, new object[] { blueprint, team, position, rotation, false, null, false, false, false, 0 }) as Unit;
                return placed != null
                    ? placed
                    : UnityEngine.Object.FindObjectsOfType<Unit>().FirstOrDefault(u => u != null && !before.Contains(u));
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Caldalin] PlunderModeSystem.PlaceUnit: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Any value other than Red maps to Red. HostTick only calls this for Red or Blue players.
        /// </summary>
        private static Team Enemy(Team team)
        {
            return team == Team.Red ? Team.Blue : Team.Red;
        }

        /// <summary>
        /// Uses the main rig's position when the unit has one, otherwise the transform. The same
        /// point is used for area checks and for placing summoned units.
        /// </summary>
        private static Vector3 GetPosition(Unit unit)
        {
            return unit.data != null && unit.data.mainRig != null ? unit.data.mainRig.position : unit.transform.position;
        }

        /// <summary>
        /// The team placement area at a position (BrushBehaviour.GetTeamAreaAtPosition).
        /// </summary>
        private static bool TryGetTeamArea(Vector3 position, out Team team)
        {
            team = Team.Red;
            try
            {
                UnitPlacementBrush brush = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode?.Brush;
                object behaviour = brush?.GetType().GetProperty("BrushBehaviour")?.GetValue(brush);
                MethodInfo method = behaviour?.GetType().GetMethod("GetTeamAreaAtPosition",
                    new Type[] { typeof(Vector3), typeof(Quaternion).MakeByRefType() });
                if (method == null)
                {
                    return false;
                }

                // The by-ref Quaternion argument is passed as null, and only the returned team is
                // used.
                team = (Team)method.Invoke(behaviour, new object[] { position, null });
                return team == Team.Red || team == Team.Blue;
            }
            catch
            {
                return false;
            }
        }

        // 与 PossessionSync.GetUnitPossessedBy 相同：先按主机 InstanceId，再按 RemoteInstanceId
        private static Unit FindUnit(int instanceId)
        {
            // Returns null on any failure. Tick then keeps the pending id and tries again on the
            // next frame.
            try
            {
                var mgr = ServiceLocator.GetService<INetworkUnitsManager>();
                if (mgr == null)
                {
                    return null;
                }

                Unit unit = mgr.GetUnitByInstanceId(instanceId);
                if (unit == null)
                {
                    unit = mgr.GetUnitByRemoteInstanceId(instanceId);
                }
                return unit;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The host applies its own requests directly; a client sends them to the host. The
        /// requester's cid makes two clients' requests differ, since ChatSystem compares bytes.
        /// </summary>
        private static void SendRequest(byte kind, byte index)
        {
            if (!GameRoomModeState.IsPlunder)
            {
                return;
            }

            if (BoltNetwork.IsServer)
            {
                // The host skips the packet and applies its own request under cid 0, the same key
                // its Players entry uses.
                HandleRequest(0u, kind, index);
                return;
            }

            byte[] data = new byte[RequestBytes];
            BitConverter.GetBytes(MARKER).CopyTo(data, 0);
            // A fresh sequence number makes two identical requests from the same client differ in
            // their bytes.
            BitConverter.GetBytes(++_nextSeq).CopyTo(data, 4);
            data[8] = kind;
            data[9] = index;
            BitConverter.GetBytes(PossessionSync.GetMyServerConnectionId()).CopyTo(data, 10);

            // A client that has no Server connection falls back to its first connection; if it has
            // neither, the request is dropped with a warning.
            var connection = BoltNetwork.Server ?? BoltNetwork.Connections?.FirstOrDefault();
            if (connection == null)
            {
                Debug.LogWarning("[Caldalin] PlunderModeSystem: 客户端找不到主机连接，请求未发送");
                return;
            }
            SendTo(connection, data);
        }

        private static byte[] BuildState()
        {
            // The entries are taken in dictionary order. The order does not matter, because
            // ApplyState rebuilds the dictionary by cid.
            var entries = Players.ToList();
            byte[] data = new byte[StateHeaderBytes + entries.Count * PlayerEntryBytes];
            BitConverter.GetBytes(MARKER).CopyTo(data, 0);
            // Every call uses up a sequence number, including the catch-up sends to single
            // connections. Clients only compare against the last number they applied, so gaps do
            // no harm.
            BitConverter.GetBytes(++_nextSeq).CopyTo(data, 4);
            data[8] = KindState;
            data[9] = Round;
            BitConverter.GetBytes(RedScore).CopyTo(data, 10);
            BitConverter.GetBytes(BlueScore).CopyTo(data, 14);
            BitConverter.GetBytes((ushort)entries.Count).CopyTo(data, 18);
            for (int i = 0; i < entries.Count; i++)
            {
                int offset = StateHeaderBytes + i * PlayerEntryBytes;
                BitConverter.GetBytes(entries[i].Key).CopyTo(data, offset);
                BitConverter.GetBytes(entries[i].Value.Gold).CopyTo(data, offset + 4);
                BitConverter.GetBytes(entries[i].Value.Carried).CopyTo(data, offset + 8);
                BitConverter.GetBytes(entries[i].Value.EnterUnitId).CopyTo(data, offset + 12);
            }
            return data;
        }

        /// <summary>
        /// All connections get the same buffer and therefore the same sequence number. Marking them
        /// as synced keeps HostTick from sending them a second catch-up state.
        /// </summary>
        private static void BroadcastState()
        {
            if (!BoltNetwork.IsServer || !BoltNetwork.IsRunning || BoltNetwork.Connections == null)
            {
                return;
            }

            byte[] data = BuildState();
            foreach (var connection in BoltNetwork.Connections)
            {
                if (connection != null)
                {
                    SyncedConnections.Add(connection.ConnectionId);
                    SendTo(connection, data);
                }
            }
        }

        /// <summary>
        /// The payload travels as the binary data of a PlayerInfoEvent with an empty name, sent
        /// reliable and ordered. A failure is logged and not rethrown, so one bad connection does
        /// not stop the others.
        /// </summary>
        private static void SendTo(BoltConnection connection, byte[] data)
        {
            try
            {
                var evt = PlayerInfoEvent.Create(connection, ReliabilityModes.ReliableOrdered);
                if (evt != null)
                {
                    evt.PlayerName = "";
                    evt.BinaryData = data;
                    evt.Send();
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Caldalin] PlunderModeSystem: 通过连接 {connection.ConnectionId} 发送失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Client: replaces its copy of the state. An older or repeated seq is ignored.
        /// </summary>
        private static void ApplyState(byte[] data)
        {
            if (data.Length < StateHeaderBytes)
            {
                return;
            }

            uint seq = BitConverter.ToUInt32(data, 4);
            // For example, after applying seq 7, a packet with 7 or lower is ignored, and 8 is
            // applied.
            if (seq <= _lastAppliedSeq)
            {
                return;
            }

            int count = BitConverter.ToUInt16(data, 18);
            if (data.Length < StateHeaderBytes + count * PlayerEntryBytes)
            {
                return;
            }

            // The sequence number is recorded only after the packet has passed every check.
            _lastAppliedSeq = seq;
            Round = data[9];
            RedScore = BitConverter.ToInt32(data, 10);
            BlueScore = BitConverter.ToInt32(data, 14);
            // Players missing from the packet disappear locally. Tick then notices any new
            // EnterUnitId on the next frame.
            Players.Clear();
            for (int i = 0; i < count; i++)
            {
                int offset = StateHeaderBytes + i * PlayerEntryBytes;
                Players[BitConverter.ToUInt32(data, offset)] = new PlayerState
                {
                    Gold = BitConverter.ToInt32(data, offset + 4),
                    Carried = BitConverter.ToInt32(data, offset + 8),
                    EnterUnitId = BitConverter.ToInt32(data, offset + 12)
                };
            }
        }
    }

    /// <summary>
    /// Plunder overlay: score line, gold and carried supplies, the respawn hint and the summon
    /// list. One DontDestroyOnLoad GameObject with its own Update and OnGUI.
    /// </summary>
    internal class PlunderModeUI : MonoBehaviour
    {
        /// <summary>
        /// One instance per process. Ensure creates it once and later calls return early.
        /// </summary>
        private static PlunderModeUI instance;
        private GUIStyle labelStyle;
        /// <summary>
        /// The height of 10 is only a starting value: GUILayout.Window resizes the rectangle to fit
        /// the content each frame.
        /// </summary>
        private Rect windowRect = new Rect(16f, 120f, 260f, 10f);
        /// <summary>
        /// Index into PlunderModeSystem.Shop. It starts at 0, and DrawSummonWindow can only set it
        /// to a valid index.
        /// </summary>
        private int selected;

        internal static void Ensure()
        {
            if (instance != null)
            {
                return;
            }

            GameObject runtimeObject = new GameObject("Caldalin_PlunderModeUI");
            instance = runtimeObject.AddComponent<PlunderModeUI>();
            // Surviving scene loads keeps Update, and with it PlunderModeSystem.Tick, running
            // between battles.
            DontDestroyOnLoad(runtimeObject);
        }

        private static bool NeedsRespawn()
        {
            // Only true during an active round, and a missing local unit counts the same as a dead
            // one.
            return PlunderModeSystem.Round == PlunderModeSystem.RoundActive
                && !PlunderModeSystem.IsAlive(PossessionSync.GetLocalMappedPossessedUnit());
        }

        private void Update()
        {
            // Tick is called even outside Plunder so that it can clear the leftover state there.
            PlunderModeSystem.Tick();
            if (GameRoomModeState.IsPlunder && NeedsRespawn() && Input.GetKeyDown(KeyCode.F))
            {
                // The F key only sends the request. The host checks again that the player has no
                // live unit before doing anything.
                PlunderModeSystem.RequestRespawn();
            }
        }

        private void OnGUI()
        {
            if (!GameRoomModeState.IsPlunder)
            {
                return;
            }

            // The style is created lazily because GUI.skin is only usable inside OnGUI.
            if (labelStyle == null)
            {
                labelStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 18,
                    fontStyle = FontStyle.Bold,
                    richText = true,
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = false
                };
            }

            // 比分：回合结束后中间显示结果（物资多的一方以其队伍颜色显示）
            string middle = "";
            if (PlunderModeSystem.Round == PlunderModeSystem.RoundOver)
            {
                int red = PlunderModeSystem.RedScore;
                int blue = PlunderModeSystem.BlueScore;
                // A tie shows the draw text. Otherwise the most-supplies text is tinted with the
                // first color when Red leads and the second when Blue leads.
                middle = red == blue
                    ? ModL10n.T("draw")
                    : "<color=#" + (red > blue ? "ff4d4d" : "4d8cff") + ">" + ModL10n.T("most_supplies") + "</color>";
            }

            // Centers a 600-pixel strip: on a 1920-pixel-wide screen, x is 660 and the strip spans
            // 660 to 1260.
            float x = Screen.width / 2f - 300f;
            GUI.Label(new Rect(x, 12f, 600f, 28f), ModL10n.F("score_hud", PlunderModeSystem.RedScore, middle, PlunderModeSystem.BlueScore), labelStyle);
            // Once the round is over, only the score line is drawn; gold, the respawn hint and the
            // summon window are hidden.
            if (PlunderModeSystem.Round != PlunderModeSystem.RoundActive)
            {
                return;
            }

            // When TryGetLocal fails, local stays null and both values show as 0.
            PlunderModeSystem.TryGetLocal(out PlunderModeSystem.PlayerState local);
            int gold = local != null ? local.Gold : 0;
            GUI.Label(new Rect(x, 40f, 600f, 28f), ModL10n.F("gold_carry", gold, local != null ? local.Carried : 0), labelStyle);
            if (NeedsRespawn())
            {
                GUI.Label(new Rect(x, 68f, 600f, 28f), ModL10n.T("press_f_respawn"), labelStyle);
            }

            // The window id must not clash with the other IMGUI windows of the mod (12345-12351).
            windowRect = GUILayout.Window(12352, windowRect, DrawSummonWindow, ModL10n.T("summon_unit"), GUI.skin.window);
        }

        private void DrawSummonWindow(int id)
        {
            PlunderModeSystem.TryGetLocal(out PlunderModeSystem.PlayerState local);
            int gold = local != null ? local.Gold : 0;
            GUILayout.Label(ModL10n.F("gold_fmt", gold));
            for (int i = 0; i < PlunderModeSystem.Shop.Length; i++)
            {
                PlunderModeSystem.ShopUnit unit = PlunderModeSystem.Shop[i];
                // The selected unit is tinted. The host refuses a summon the player cannot pay for.
                GUI.color = i == selected ? new Color(1f, 0.85f, 0.3f) : Color.white;
                if (GUILayout.Button(ModL10n.F("unit_cost", ModL10n.T(unit.Key), unit.Cost)))
                {
                    // A button click only selects a unit; the request is sent only by the confirm
                    // button below.
                    selected = i;
                }
            }

            // The tint is reset so that the confirm button and any GUI drawn later are not
            // colored.
            GUI.color = Color.white;
            if (GUILayout.Button(ModL10n.T("confirm_summon")))
            {
                PlunderModeSystem.RequestSummon(selected);
            }
            // Lets the window be moved by dragging anywhere that is not a control.
            GUI.DragWindow();
        }
    }
}
