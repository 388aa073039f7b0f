/*
 * Builds a short kill feed of deaths of player-linked units, computed on the server and replayed
 * on every client. Harmony prefixes on weapon collisions and HealthHandler.TakeDamage attribute
 * hits to possessing connections and keep, per victim instance, the largest hit and who dealt it.
 * A Die prefix and postfix pair then picks the line kind. Announce stores the line locally and
 * sends a sequence-numbered 19-byte packet both globally and to each connection, which clients
 * parse in TryApplyPacket and dedupe. Entering the placement state clears this state, and
 * KillFeedUI draws the surviving lines on each OnGUI through CopyLines.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameState;
using Photon.Bolt;
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// Kill feed: top-right list rendered on every client when a player-controlled unit dies.
    ///
    /// Detection is server-authoritative:
    ///  - During an active battle, TakeDamage records, per victim instance, which player dealt
    ///    the single largest hit so far.
    ///  - When Die fires, a player-controlled damager is credited with a kill. Otherwise the
    ///    player with the largest recorded hit gets an accidental kill; with no player involved
    ///    the line is an accidental death.
    ///
    /// Each new line is broadcast to all clients, which dedupe it by sequence number.
    /// </summary>
    internal static class KillFeedSystem
    {
        /// <summary>
        /// These four leading bytes let TryApplyPacket tell kill-feed payloads apart from other
        /// BinaryData carried by PlayerInfoEvent.
        /// </summary>
        internal const uint KILLFEED_MARKER = 0xCAFE000Cu; // BinaryData marker
        /// <summary>
        /// AddLine drops lines from the front, so a fifth line evicts the oldest.
        /// </summary>
        private const int MaxLines = 4;
        /// <summary>
        /// Seconds of unscaled time a line stays visible before PruneExpiredUnlocked removes it.
        /// </summary>
        private const float LineLifetime = 10f;
        /// <summary>
        /// TryApplyPacket still accepts packets of at least 15 bytes and reads seq only when all 19
        /// are present.
        /// </summary>
        private const int PacketBytes = 19; // marker(4) + kind(1) + killerCid(4) + killerTeam(1) + victimCid(4) + victimTeam(1) + seq(4)
        /// <summary>
        /// Sentinel for "no player", returned by possessor lookups and stored when the largest hit
        /// had no player behind it.
        /// </summary>
        private const uint UndefinedCid = uint.MaxValue;
        internal const byte KindKill = 0;   // the finishing damager was a player
        internal const byte KindAccidentalKill = 1; // credited to the player with the largest recorded hit
        internal const byte KindAccidentalDeath = 2; // no player involved

        /// <summary>
        /// One feed line. Kill lines name the killer (names/teams are frozen at kill time);
        /// accidental-death lines name the victim only.
        /// </summary>
        internal struct FeedLine
        {
            public byte Kind;            // KindKill / KindAccidentalKill / KindAccidentalDeath
            public string KillerName;    // kill lines only
            public Color KillerColor;    // kill lines only — killer's team color
            public string VictimName;
            public Color VictimColor;
            public float ExpireUnscaled; // Time.unscaledTime expiry (timescale-proof)
        }
        private static Harmony _harmony;

        /// <summary>
        /// Announce increments this before use, so the first line carries 1 and 0 stays free to
        /// mean "no sequence" on the receiving side.
        /// </summary>
        private static uint _nextSeq;
        /// <summary>
        /// Keyed by Unit.InstanceId. An entry is removed when its victim's death is handled, and
        /// ClearState drops them all.
        /// </summary>
        private static readonly Dictionary<int, DamageRecord> DamageByVictim = new Dictionary<int, DamageRecord>();
        private static readonly List<FeedLine> Lines = new List<FeedLine>(MaxLines);
        /// <summary>
        /// Together with RecentSeqOrder this forms a bounded set of recently applied sequence
        /// numbers, as managed by MarkSeqOnce.
        /// </summary>
        private static readonly HashSet<uint> RecentSeqs = new HashSet<uint>();
        private static readonly Queue<uint> RecentSeqOrder = new Queue<uint>();
        /// <summary>
        /// Guards Lines only; the damage and sequence collections are used without it.
        /// </summary>
        private static readonly object LinesLock = new object();
        /// <summary>
        /// Passes the victim's possessor from DiePrefix, which captures it before the original Die
        /// runs, to DiePostfix.
        /// </summary>
        private static uint _dyingVictimCid = UndefinedCid;

        private struct DamageRecord
        {
            public float MaxDamage;
            /// <summary>
            /// Connection id of the player behind the largest hit, or UndefinedCid when no player
            /// was behind that hit.
            /// </summary>
            public uint MaxDamagePossessor;
        }

        /// <summary>
        /// Applies Harmony patches.
        /// </summary>
        public static void ApplyPatches()
        {
            _harmony = new Harmony("Caldalin.KillFeed");

            // Each target is looked up by exact signature, and a method that is not found is
            // skipped without error.
            var takeDamage = AccessTools.Method(typeof(HealthHandler), "TakeDamage", new Type[] { typeof(float), typeof(Vector3), typeof(Unit), typeof(DamageType) });
            if (takeDamage != null)
            {
                _harmony.Patch(takeDamage,
                    prefix: new HarmonyMethod(typeof(KillFeedSystem), nameof(TakeDamagePrefix)));
            }

            var collisionEnter = AccessTools.Method(typeof(CollisionWeapon), "OnCollisionEnter", new Type[] { typeof(Collision) });
            if (collisionEnter != null)
            {
                _harmony.Patch(collisionEnter,
                    prefix: new HarmonyMethod(typeof(KillFeedSystem), nameof(CollisionWeaponEnterPrefix)));
            }

            var die = AccessTools.Method(typeof(HealthHandler), "Die", new Type[] { typeof(Unit) });
            if (die != null)
            {
                // The prefix hands a bool to the postfix through Harmony's __state, so the postfix
                // acts only when the prefix saw a live, player-linked victim.
                _harmony.Patch(die,
                    prefix: new HarmonyMethod(typeof(KillFeedSystem), nameof(DiePrefix)),
                    postfix: new HarmonyMethod(typeof(KillFeedSystem), nameof(DiePostfix)));
            }

            // Reset state whenever a new round/placement phase starts.
            var enterPlacement = AccessTools.Method(typeof(GameStateManager), "EnterPlacementState");
            if (enterPlacement != null)
            {
                _harmony.Patch(enterPlacement,
                    postfix: new HarmonyMethod(typeof(KillFeedSystem), nameof(ClearState)));
            }

            Debug.Log("[Caldalin] KillFeedSystem 补丁应用完成");
        }

        /// <summary>
        /// Ensures the standalone IMGUI runtime exists.
        /// </summary>
        public static void Initialize()
        {
            // Creates the overlay object once; later calls return early.
            KillFeedUI.Ensure();
        }

        /// <summary>
        /// Thread-safe snapshot of the current, non-expired feed lines (for the UI).
        /// </summary>
        internal static List<FeedLine> CopyLines()
        {
            lock (LinesLock)
            {
                // Expired lines are pruned before copying so the UI never draws a stale line, and
                // the returned copy can be iterated outside the lock.
                PruneExpiredUnlocked();
                return new List<FeedLine>(Lines);
            }
        }

        /// <summary>
        /// Weapon hits may arrive with CollisionWeapon.ownUnit unset, so TakeDamage would receive
        /// damager == null. Stamp ownUnit before OnCollisionEnter runs.
        /// </summary>
        private static void CollisionWeaponEnterPrefix(CollisionWeapon __instance)
        {
            if (__instance == null)
            {
                return;
            }

            // Exceptions are swallowed so the original OnCollisionEnter still runs.
            try
            {
                // An owner that is already set is left untouched.
                if (__instance.ownUnit != null)
                {
                    return;
                }

                // The owner is the nearest Unit up the hierarchy. If there is none, the unit
                // holding the weapon is used when the weapon is a held Holdable.
                Unit owner = __instance.GetComponentInParent<Unit>();
                if (owner == null)
                {
                    Holdable holdable = __instance.GetComponent<Holdable>();
                    if (holdable != null && holdable.held && holdable.holderData != null)
                    {
                        owner = holdable.holderData.unit;
                    }
                }

                if (owner != null)
                {
                    __instance.ownUnit = owner;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Server only: record which player dealt the largest hit to this victim instance.
        /// </summary>
        private static bool TakeDamagePrefix(HealthHandler __instance, float damage, Unit damager)
        {
            // Every path returns true, so the original TakeDamage always runs. Tracking happens
            // only on a running server and only for positive damage.
            if (!(BoltNetwork.IsServer && BoltNetwork.IsRunning) || damage <= 0f)
            {
                return true;
            }

            try
            {
                GameStateManager gameStateManager = ServiceLocator.GetService<GameStateManager>();
                // Hits outside the battle state are ignored, so damage during placement never
                // credits anyone.
                if (gameStateManager == null || gameStateManager.GameState != global::Landfall.TABS.GameState.GameState.BattleState)
                {
                    return true;
                }

                Unit victim = GetUnit(__instance);
                if (victim == null)
                {
                    return true;
                }

                // Only player-controlled victims need feed tracking. AI-vs-AI deaths are not kills.
                uint victimCid = TryGetPossessor(victim);
                if (victimCid == UndefinedCid)
                {
                    return true;
                }

                // attacker is UndefinedCid for damage from AI units, from the victim itself or
                // from another unit of the victim's player.
                uint attacker = ResolveDamagerCid(victim, damager);

                int instanceId = victim.InstanceId;
                DamageRecord record;
                if (!DamageByVictim.TryGetValue(instanceId, out record))
                {
                    // A new record starts at negative infinity so the first positive hit always
                    // replaces it.
                    record = new DamageRecord
                    {
                        MaxDamage = float.NegativeInfinity,
                        MaxDamagePossessor = UndefinedCid
                    };
                }

                // The record keeps the largest hit from anyone, not only from players. If player 2
                // hits for 30 and an AI unit then hits for 50, the record becomes 50 with
                // UndefinedCid, and player 2 no longer gets accidental-kill credit. Because the
                // comparison is strict, ties keep the earlier hitter.
                if (damage > record.MaxDamage)
                {
                    record.MaxDamage = damage;
                    record.MaxDamagePossessor = attacker;
                    DamageByVictim[instanceId] = record;
                }
            }
            catch
            {
            }

            return true;
        }

        /// <summary>
        /// Server only: remember the victim's player CID before Die() runs.
        /// </summary>
        private static void DiePrefix(HealthHandler __instance, ref bool __state)
        {
            // __state starts false so that every early return suppresses the postfix.
            __state = false;

            if (!(BoltNetwork.IsServer && BoltNetwork.IsRunning))
            {
                return;
            }

            try
            {
                GameStateManager gameStateManager = ServiceLocator.GetService<GameStateManager>();
                if (gameStateManager == null || gameStateManager.GameState != global::Landfall.TABS.GameState.GameState.BattleState)
                {
                    return;
                }

                Unit victimUnit = GetUnit(__instance);
                // A unit whose data already marks it dead is skipped, so a repeated Die call on a
                // corpse produces no second line.
                if (victimUnit == null || (victimUnit.data != null && victimUnit.data.Dead))
                {
                    return;
                }

                // Read here, before the original Die runs, and reused by the postfix.
                _dyingVictimCid = TryGetPossessor(victimUnit);
                if (_dyingVictimCid != UndefinedCid)
                {
                    __state = true;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Server only: decide the line kind and announce it.
        /// </summary>
        private static void DiePostfix(HealthHandler __instance, Unit damager, bool __state)
        {
            if (!__state || !(BoltNetwork.IsServer && BoltNetwork.IsRunning))
            {
                return;
            }

            try
            {
                Unit victimUnit = GetUnit(__instance);
                if (victimUnit == null)
                {
                    return;
                }

                // If the captured value is the sentinel, the postfix does a fresh lookup instead.
                uint victimCid = _dyingVictimCid;
                if (victimCid == UndefinedCid)
                {
                    victimCid = TryGetPossessor(victimUnit);
                }

                if (victimCid != UndefinedCid)
                {
                    int instanceId = victimUnit.InstanceId;
                    uint topDamager = UndefinedCid;
                    DamageRecord record;
                    if (DamageByVictim.TryGetValue(instanceId, out record))
                    {
                        topDamager = record.MaxDamagePossessor;
                    }
                    // The record is removed once read, so dead victims leave no entries behind.
                    DamageByVictim.Remove(instanceId);

                    uint attacker = ResolveDamagerCid(victimUnit, damager);
                    uint killerCid = 0u;
                    byte kind;
                    // A player landing the finishing hit gets a kill. Otherwise the player behind
                    // the largest recorded hit gets an accidental kill, and failing that the line
                    // is an accidental death. For example, if player 4 hits for 80 and an AI hit
                    // of 20 finishes the victim, attacker is UndefinedCid and topDamager is 4, so
                    // the line is KindAccidentalKill credited to 4.
                    if (attacker != UndefinedCid)
                    {
                        kind = KindKill;
                        killerCid = attacker;
                    }
                    else if (topDamager != UndefinedCid)
                    {
                        kind = KindAccidentalKill;
                        killerCid = topDamager;
                    }
                    else
                    {
                        kind = KindAccidentalDeath;
                    }

                    // Accidental-death lines have no killer, so killerCid stays 0 and the killer
                    // team is Red; AddLine leaves the killer name empty for that kind.
                    Team killerTeam = kind != KindAccidentalDeath ? PlayerTeamMapping.GetPlayerTeam(killerCid) : Team.Red;
                    Team victimTeam = PlayerTeamMapping.GetPlayerTeam(victimCid);
                    Announce(kind, killerCid, killerTeam, victimCid, victimTeam);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Caldalin] KillFeedSystem.DiePostfix: {ex.Message}");
            }

        }

        private static void ClearState()
        {
            // Runs as a postfix of EnterPlacementState and wipes the damage records, visible lines
            // and dedupe window. _nextSeq is not reset, so sequence numbers keep rising across
            // rounds and the cleared window does not readmit old numbers.
            DamageByVictim.Clear();
            lock (LinesLock)
            {
                Lines.Clear();
            }
            RecentSeqs.Clear();
            RecentSeqOrder.Clear();
        }

        /// <summary>
        /// Resolves the damager's possessor for feed credit. Self-damage and damage between
        /// units of the same player never count.
        /// </summary>
        private static uint ResolveDamagerCid(Unit victim, Unit damager)
        {
            // A null damager or self-damage gives no credit.
            if (damager == null || damager == victim)
            {
                return UndefinedCid;
            }

            uint cid = TryGetPossessor(damager);
            if (cid == UndefinedCid)
            {
                return UndefinedCid;
            }

            uint victimCid = TryGetPossessor(victim);
            // A hit from another unit of the victim's own player returns the sentinel, so it
            // neither counts as a kill nor credits that player in the largest-hit record.
            if (victimCid != UndefinedCid && cid == victimCid)
            {
                return UndefinedCid;
            }

            return cid;
        }

        private static Unit GetUnit(HealthHandler health)
        {
            if (health == null)
            {
                return null;
            }

            try
            {
                // The DataHandler's unit is preferred. A null result or an exception falls through
                // to a search of the parents.
                DataHandler dataHandler = health.GetComponent<DataHandler>();
                if (dataHandler != null && dataHandler.unit != null)
                {
                    return dataHandler.unit;
                }
            }
            catch
            {
            }

            return health.GetComponentInParent<Unit>();
        }

        /// <summary>
        /// Resolves a possessor on this unit, its Mount.OtherData unit (rider pair), or any
        /// rider tracked by RiderHolder.
        /// </summary>
        private static uint TryGetPossessor(Unit unit)
        {
            if (unit == null)
            {
                return UndefinedCid;
            }

            // Lookup order is the unit itself, then a rider's mount-paired unit, then each rider
            // held by the unit. The first possessed one wins, so a mount carrying a possessed
            // rider counts as that rider's player.
            uint cid = GetActivePossessorCid(unit);
            if (cid != UndefinedCid)
            {
                return cid;
            }

            try
            {
                if (unit.IsRider)
                {
                    Mount mount = unit.GetComponent<Mount>();
                    if (mount != null && mount.OtherData != null && mount.OtherData.unit != null)
                    {
                        cid = GetActivePossessorCid(mount.OtherData.unit);
                        if (cid != UndefinedCid)
                        {
                            return cid;
                        }
                    }
                }

                RiderHolder holder = unit.GetComponent<RiderHolder>();
                if (holder != null && holder.riders != null)
                {
                    for (int i = 0; i < holder.riders.Count; i++)
                    {
                        if (holder.riders[i] == null)
                        {
                            continue;
                        }

                        cid = GetActivePossessorCid(holder.riders[i].GetComponent<Unit>());
                        if (cid != UndefinedCid)
                        {
                            return cid;
                        }
                    }
                }
            }
            catch
            {
            }

            return UndefinedCid;
        }

        private static uint GetActivePossessorCid(Unit unit)
        {
            // Only units that PossessionSync reports as possessed yield a connection id; all
            // others give the sentinel.
            if (unit == null || !PossessionSync.IsUnitPossessedByAnyone(unit))
            {
                return UndefinedCid;
            }

            return PossessionSync.GetPossessorConnectionId(unit);
        }

        /// <summary>
        /// Server-only: record the line locally and broadcast it to every client.
        /// </summary>
        private static void Announce(byte kind, uint killerCid, Team killerTeam, uint victimCid, Team victimTeam)
        {
            // The sequence number is taken before the local add so the server's own line and the
            // broadcast share it. The server adds its line directly and does not dedupe it.
            uint seq = ++_nextSeq;

            AddLine(kind, killerCid, killerTeam, victimCid, victimTeam);
            Broadcast(kind, killerCid, killerTeam, victimCid, victimTeam, seq);
        }

        /// <summary>
        /// Adds a line directly to the local feed. Server uses it for local kills; the client
        /// uses it for packets from the server.
        /// </summary>
        internal static void AddLine(byte kind, uint killerCid, Team killerTeam, uint victimCid, Team victimTeam)
        {
            // Names and colors are resolved once and stored in the line, so later roster changes
            // leave existing lines as they are. Each side resolves them from its own name cache.
            FeedLine line = new FeedLine
            {
                Kind = kind,
                KillerName = kind == KindAccidentalDeath ? "" : GetPlayerName(killerCid),
                KillerColor = TeamColor(killerTeam),
                VictimName = GetPlayerName(victimCid),
                VictimColor = TeamColor(victimTeam),
                ExpireUnscaled = Time.unscaledTime + LineLifetime
            };

            lock (LinesLock)
            {
                PruneExpiredUnlocked();
                // The oldest lines sit at index 0, so with four lines already present the first
                // one is removed before the new line is appended.
                while (Lines.Count >= MaxLines)
                {
                    Lines.RemoveAt(0);
                }

                Lines.Add(line);
            }
        }

        private static void PruneExpiredUnlocked()
        {
            float now = Time.unscaledTime;
            // Walking backwards keeps RemoveAt from shifting lines not yet checked. Callers must
            // hold LinesLock.
            for (int i = Lines.Count - 1; i >= 0; i--)
            {
                if (Lines[i].ExpireUnscaled <= now)
                {
                    Lines.RemoveAt(i);
                }
            }
        }

        private static string GetPlayerName(uint connectionId)
        {
            // A name from PossessionSync's event cache takes priority. Otherwise connection 0 is
            // named as the host, and any other id gets a localized player string with its number.
            string cached = PossessionSync.GetPlayerNameFromEvent(connectionId);
            if (!string.IsNullOrEmpty(cached))
            {
                return cached;
            }

            if (connectionId == 0u)
            {
                return ModL10n.T("host");
            }

            return ModL10n.F("player_concat", connectionId);
        }

        // Red team is drawn red, any other team blue.
        private static Color TeamColor(Team team)
        {
            return team != Team.Red
                ? new Color(0.25f, 0.55f, 1f)
                : new Color(1f, 0.22f, 0.22f);
        }

        private static void Broadcast(byte kind, uint killerCid, Team killerTeam, uint victimCid, Team victimTeam, uint seq)
        {
            // Only the server encodes and sends.
            if (!BoltNetwork.IsServer)
            {
                return;
            }

            byte[] packet = new byte[PacketBytes];
            // The layout matches TryApplyPacket: marker at 0, kind at 4, killer id at 5, killer
            // team at 9, victim id at 10, victim team at 14 and seq at 15. Each team is cast to a
            // single byte.
            BitConverter.GetBytes(KILLFEED_MARKER).CopyTo(packet, 0);
            packet[4] = kind;
            BitConverter.GetBytes(killerCid).CopyTo(packet, 5);
            packet[9] = (byte)killerTeam;
            BitConverter.GetBytes(victimCid).CopyTo(packet, 10);
            packet[14] = (byte)victimTeam;
            BitConverter.GetBytes(seq).CopyTo(packet, 15);

            // Global event to all clients, plus a per-connection send; clients dedupe by seq.
            try
            {
                PlayerInfoEvent gev = PlayerInfoEvent.Create(GlobalTargets.AllClients, ReliabilityModes.ReliableOrdered);
                if (gev != null)
                {
                    gev.PlayerName = "";
                    gev.BinaryData = packet;
                    gev.Send();
                }
            }
            catch
            {
            }

            // sent collects connection ids so a connection present in both Clients and Connections
            // gets only one direct event. The global event can still deliver a second copy, which
            // the receiver's seq check discards.
            HashSet<uint> sent = new HashSet<uint>();
            SendToConnections(BoltNetwork.Clients, packet, sent);
            SendToConnections(BoltNetwork.Connections, packet, sent);
        }

        private static void SendToConnections(IEnumerable<BoltConnection> connections, byte[] data, HashSet<uint> sent)
        {
            if (connections == null)
            {
                return;
            }

            foreach (BoltConnection connection in connections)
            {
                // HashSet.Add returns false for an id already sent, which skips that connection.
                if (connection == null || !sent.Add(connection.ConnectionId))
                {
                    continue;
                }

                try
                {
                    PlayerInfoEvent evt = PlayerInfoEvent.Create(connection, ReliabilityModes.ReliableOrdered);
                    if (evt == null)
                    {
                        continue;
                    }
                    evt.PlayerName = "";
                    evt.BinaryData = data;
                    evt.Send();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Client applies a server kill-feed packet. Returns true (handled) when the
        /// marker matches.
        /// </summary>
        internal static bool TryApplyPacket(byte[] binary)
        {
            // Packets shorter than 15 bytes, or with another marker, return false so other
            // handlers can process them.
            if (binary == null || binary.Length < 15)
            {
                return false;
            }

            if (BitConverter.ToUInt32(binary, 0) != KILLFEED_MARKER)
            {
                return false;
            }

            byte kind = binary[4];
            uint killerCid = BitConverter.ToUInt32(binary, 5);
            Team killerTeam = (Team)binary[9];
            uint victimCid = BitConverter.ToUInt32(binary, 10);
            Team victimTeam = (Team)binary[14];
            // Legacy 15B packets have no seq — stay backward compatible.
            uint seq = binary.Length >= PacketBytes ? BitConverter.ToUInt32(binary, 15) : 0u;

            // A seq of 0 means no sequence was sent and skips dedupe. A repeated nonzero seq is
            // reported as handled without adding a line.
            if (seq != 0u && !MarkSeqOnce(seq))
            {
                return true; // duplicate seq: already applied
            }

            AddLine(kind, killerCid, killerTeam, victimCid, victimTeam);
            return true;
        }

        /// <summary>
        /// Client-side dedupe of broadcast kill packets (the same packet may arrive via
        /// several sends). A Queue evicts strictly in insertion order.
        /// </summary>
        private static bool MarkSeqOnce(uint seq)
        {
            // Only the 32 most recently accepted numbers are remembered. Once the queue exceeds
            // that, the oldest is removed from both the queue and the set, so a number 33 or more
            // entries old would be accepted again.
            if (RecentSeqs.Contains(seq))
            {
                return false;
            }

            RecentSeqs.Add(seq);
            RecentSeqOrder.Enqueue(seq);
            const int maxEntries = 32;
            while (RecentSeqOrder.Count > maxEntries)
            {
                uint oldest = RecentSeqOrder.Dequeue();
                RecentSeqs.Remove(oldest);
            }

            return true;
        }
    }

    /// <summary>
    /// Top-right IMGUI overlay. One DontDestroyOnLoad GameObject with its own OnGUI.
    /// </summary>
    internal class KillFeedUI : MonoBehaviour
    {
        /// <summary>
        /// Single overlay instance; Ensure creates it once, and DontDestroyOnLoad keeps it across
        /// scene loads.
        /// </summary>
        private static KillFeedUI instance;
        private const float PanelWidth = 520f;
        private const float LineHeight = 26f;
        private GUIStyle labelStyle;

        internal static void Ensure()
        {
            if (instance != null)
            {
                return;
            }

            GameObject runtimeObject = new GameObject("Caldalin_KillFeedUI");
            instance = runtimeObject.AddComponent<KillFeedUI>();
            DontDestroyOnLoad(runtimeObject);
        }

        private void OnGUI()
        {
            // Nothing is drawn while Bolt is not running.
            if (!BoltNetwork.IsRunning)
            {
                return;
            }

            var lines = KillFeedSystem.CopyLines();
            if (lines == null || lines.Count == 0)
            {
                return;
            }

            // The style is built lazily inside OnGUI because GUI.skin is usable only during GUI
            // calls. richText lets the color tags from ColorName render.
            if (labelStyle == null)
            {
                labelStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 18,
                    fontStyle = FontStyle.Bold,
                    richText = true,
                    alignment = TextAnchor.UpperRight,
                    wordWrap = false
                };
            }

            // Top-right corner.
            float x = Screen.width - PanelWidth - 16f;
            // On a 1920-pixel-wide screen, x is 1920 - 520 - 16 = 1384, and right alignment pushes
            // each label against the panel's right edge.
            float y = 12f;

            for (int i = 0; i < lines.Count; i++)
            {
                string text = BuildText(lines[i]);

                // Lines stack downward 26 pixels apart in stored order, with the oldest at the
                // top.
                GUI.Label(new Rect(x, y + i * LineHeight, PanelWidth, LineHeight), text, labelStyle);
            }
        }

        private static string BuildText(KillFeedSystem.FeedLine line)
        {
            // An accidental death shows only the victim. The other kinds use a localized template
            // that takes the killer and then the victim.
            string victim = ColorName(line.VictimName, line.VictimColor);

            if (line.Kind == KillFeedSystem.KindAccidentalDeath)
            {
                return ModL10n.F("feed_accidental_death", victim);
            }

            string killer = ColorName(line.KillerName, line.KillerColor);
            if (line.Kind == KillFeedSystem.KindAccidentalKill)
            {
                return ModL10n.F("feed_accidental_kill", killer, victim);
            }

            return ModL10n.F("feed_kill", killer, victim);
        }

        private static string ColorName(string name, Color color)
        {
            // ToHtmlStringRGB gives six hex digits without alpha, producing tags such as
            // <color=#RRGGBB>.
            string hex = ColorUtility.ToHtmlStringRGB(color);
            return "<color=#" + hex + ">" + name + "</color>";
        }
    }
}
