// Stand-in for the game's generated Bolt assembly (bolt.user), written for this project: only what the plug-in uses.
using System;
using System.Runtime.CompilerServices;
using UdpKit;
using UnityEngine;

namespace Photon.Bolt
{
    public class FailedToLinkUnitEvent : Event
    {
        public int Team { get; set; }
        public int UnitInstanceId { get; set; }
        public static FailedToLinkUnitEvent Create(GlobalTargets targets, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new FailedToLinkUnitEvent(), (byte)targets, null, reliability);
        public static FailedToLinkUnitEvent Create(BoltConnection connection, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new FailedToLinkUnitEvent(), ToConnection, connection, reliability);
    }

    public class FailedToSpawnUnitEvent : Event
    {
        public int UnitInstanceId { get; set; }
        public static FailedToSpawnUnitEvent Create(GlobalTargets targets, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new FailedToSpawnUnitEvent(), (byte)targets, null, reliability);
        public static FailedToSpawnUnitEvent Create(BoltConnection connection, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new FailedToSpawnUnitEvent(), ToConnection, connection, reliability);
    }

    public class GamePhaseEvent : Event
    {
        public int Phase { get; set; }
        public static GamePhaseEvent Create(GlobalTargets targets, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new GamePhaseEvent(), (byte)targets, null, reliability);
        public static GamePhaseEvent Create(BoltConnection connection, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new GamePhaseEvent(), ToConnection, connection, reliability);
    }

    public class MaxUnitsEvent : Event
    {
        public int MaxUnits { get; set; }
        public bool HasMaxUnits { get; set; }
        public static MaxUnitsEvent Create(GlobalTargets targets, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new MaxUnitsEvent(), (byte)targets, null, reliability);
        public static MaxUnitsEvent Create(BoltConnection connection, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new MaxUnitsEvent(), ToConnection, connection, reliability);
    }

    public class PlaceUnitEvent : Event
    {
        public Vector3 Position { get; set; }
        public Quaternion Rotation { get; set; }
        public int UnitId { get; set; }
        public int UnitModId { get; set; }
        public int UnitInstanceId { get; set; }
        public bool IsCampaignUnit { get; set; }
        public static PlaceUnitEvent Create(GlobalTargets targets, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new PlaceUnitEvent(), (byte)targets, null, reliability);
        public static PlaceUnitEvent Create(BoltConnection connection, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new PlaceUnitEvent(), ToConnection, connection, reliability);
    }

    public class PlayerReadyEvent : Event
    {
        public bool IsReady { get; set; }
        public static PlayerReadyEvent Create(GlobalTargets targets, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new PlayerReadyEvent(), (byte)targets, null, reliability);
        public static PlayerReadyEvent Create(BoltConnection connection, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new PlayerReadyEvent(), ToConnection, connection, reliability);
    }

    public class PleaseStayConnectedEvent : Event
    {
        public static PleaseStayConnectedEvent Create(GlobalTargets targets, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new PleaseStayConnectedEvent(), (byte)targets, null, reliability);
        public static PleaseStayConnectedEvent Create(BoltConnection connection, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new PleaseStayConnectedEvent(), ToConnection, connection, reliability);
    }

    public class RemoveAllUnitsEvent : Event
    {
        public int Team { get; set; }
        public static RemoveAllUnitsEvent Create(GlobalTargets targets, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new RemoveAllUnitsEvent(), (byte)targets, null, reliability);
        public static RemoveAllUnitsEvent Create(BoltConnection connection, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new RemoveAllUnitsEvent(), ToConnection, connection, reliability);
    }

    public class RemoveUnitEvent : Event
    {
        public int UnitInstanceId { get; set; }
        public int UnitSmallNetworkId { get; set; }
        public static RemoveUnitEvent Create(GlobalTargets targets, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new RemoveUnitEvent(), (byte)targets, null, reliability);
        public static RemoveUnitEvent Create(BoltConnection connection, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new RemoveUnitEvent(), ToConnection, connection, reliability);
    }

    public class ReplyPlaceUnitEvent : Event
    {
        public int UnitInstanceId { get; set; }
        public static ReplyPlaceUnitEvent Create(GlobalTargets targets, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new ReplyPlaceUnitEvent(), (byte)targets, null, reliability);
        public static ReplyPlaceUnitEvent Create(BoltConnection connection, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new ReplyPlaceUnitEvent(), ToConnection, connection, reliability);
    }

    public class ReplyToRemoveAllUnitsEvent : Event
    {
        public int Team { get; set; }
        public static ReplyToRemoveAllUnitsEvent Create(GlobalTargets targets, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new ReplyToRemoveAllUnitsEvent(), (byte)targets, null, reliability);
        public static ReplyToRemoveAllUnitsEvent Create(BoltConnection connection, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new ReplyToRemoveAllUnitsEvent(), ToConnection, connection, reliability);
    }

    public class RequestMapChange : Event
    {
        public int MapType { get; set; }
        public int MapIndex { get; set; }
        public static RequestMapChange Create(GlobalTargets targets, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new RequestMapChange(), (byte)targets, null, reliability);
        public static RequestMapChange Create(BoltConnection connection, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new RequestMapChange(), ToConnection, connection, reliability);
    }

    public class RequestRulesChange : Event
    {
        public int MaxUnits { get; set; }
        public int MaxBudget { get; set; }
        public bool BlindMode { get; set; }
        public static RequestRulesChange Create(GlobalTargets targets, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new RequestRulesChange(), (byte)targets, null, reliability);
        public static RequestRulesChange Create(BoltConnection connection, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new RequestRulesChange(), ToConnection, connection, reliability);
    }

    public class RespondMapChange : Event
    {
        public bool Status { get; set; }
        public int MapType { get; set; }
        public int MapIndex { get; set; }
        public static RespondMapChange Create(GlobalTargets targets, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new RespondMapChange(), (byte)targets, null, reliability);
        public static RespondMapChange Create(BoltConnection connection, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new RespondMapChange(), ToConnection, connection, reliability);
    }

    public class RespondRuleChange : Event
    {
        public bool Status { get; set; }
        public int MaxUnits { get; set; }
        public int MaxBudget { get; set; }
        public bool BlindMode { get; set; }
        public static RespondRuleChange Create(GlobalTargets targets, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new RespondRuleChange(), (byte)targets, null, reliability);
        public static RespondRuleChange Create(BoltConnection connection, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new RespondRuleChange(), ToConnection, connection, reliability);
    }

    public class SpawnProjectileEvent : Event
    {
        public IProtocolToken SpawnToken { get; set; }
        public static SpawnProjectileEvent Create(GlobalTargets targets, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new SpawnProjectileEvent(), (byte)targets, null, reliability);
        public static SpawnProjectileEvent Create(BoltConnection connection, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new SpawnProjectileEvent(), ToConnection, connection, reliability);
    }

    public class SpawnUnitEvent : Event
    {
        public Vector3 Position { get; set; }
        public Quaternion Rotation { get; set; }
        public int UnitId { get; set; }
        public int UnitModId { get; set; }
        public int UnitInstanceId { get; set; }
        public static SpawnUnitEvent Create(GlobalTargets targets, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new SpawnUnitEvent(), (byte)targets, null, reliability);
        public static SpawnUnitEvent Create(BoltConnection connection, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new SpawnUnitEvent(), ToConnection, connection, reliability);
    }

    public class StartBattleEvent : Event
    {
        public static StartBattleEvent Create(GlobalTargets targets, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new StartBattleEvent(), (byte)targets, null, reliability);
        public static StartBattleEvent Create(BoltConnection connection, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new StartBattleEvent(), ToConnection, connection, reliability);
    }

    public class StartPlacementEvent : Event
    {
        public static StartPlacementEvent Create(GlobalTargets targets, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new StartPlacementEvent(), (byte)targets, null, reliability);
        public static StartPlacementEvent Create(BoltConnection connection, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new StartPlacementEvent(), ToConnection, connection, reliability);
    }

    public class UnitDiedEvent : Event
    {
        public byte[] BinaryData { get; set; }
        public int UnitSmallNetworkId { get; set; }
        public static UnitDiedEvent Create(GlobalTargets targets, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new UnitDiedEvent(), (byte)targets, null, reliability);
        public static UnitDiedEvent Create(BoltConnection connection, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new UnitDiedEvent(), ToConnection, connection, reliability);
    }

    public class UnitIdsEvent : Event
    {
        public int UnitInstanceId { get; set; }
        public int UnitRemoteInstanceId { get; set; }
        public static UnitIdsEvent Create(GlobalTargets targets, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new UnitIdsEvent(), (byte)targets, null, reliability);
        public static UnitIdsEvent Create(BoltConnection connection, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Init(new UnitIdsEvent(), ToConnection, connection, reliability);
        public static void Post(GlobalTargets targets, ReliabilityModes reliability, int unitInstanceId, int unitRemoteInstanceId)
        { var e = Create(targets, reliability); e.UnitInstanceId = unitInstanceId; e.UnitRemoteInstanceId = unitRemoteInstanceId; e.Send(); }
    }

    // Only clients may send these three; Create refuses the server.
    public class PlayerInfoEvent : Event
    {
        public byte[] BinaryData { get; set; }
        public string PlayerName { get; set; }
        public int MultiplayerPlatform { get; set; }
        public static PlayerInfoEvent Create(GlobalTargets targets, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Create((byte)targets, null, reliability);
        [MethodImpl(MethodImplOptions.NoInlining)] public static PlayerInfoEvent Create(BoltConnection connection, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Create(ToConnection, connection, reliability);
        [MethodImpl(MethodImplOptions.NoInlining)] public static PlayerInfoEvent Create(byte targets, BoltConnection connection, ReliabilityModes reliability)
        {
            if (!BoltNetwork.IsClient) throw new InvalidOperationException("PlayerInfoEvent: only clients may send it");
            return Init(new PlayerInfoEvent(), targets, connection, reliability);
        }
    }

    public class UnitEnterPossessionEvent : Event
    {
        public byte[] BinaryData { get; set; }
        public int UnitInstanceId { get; set; }
        public static UnitEnterPossessionEvent Create(GlobalTargets targets, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Create((byte)targets, null, reliability);
        [MethodImpl(MethodImplOptions.NoInlining)] public static UnitEnterPossessionEvent Create(BoltConnection connection, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Create(ToConnection, connection, reliability);
        [MethodImpl(MethodImplOptions.NoInlining)] public static UnitEnterPossessionEvent Create(byte targets, BoltConnection connection, ReliabilityModes reliability)
        {
            if (!BoltNetwork.IsClient) throw new InvalidOperationException("UnitEnterPossessionEvent: only clients may send it");
            return Init(new UnitEnterPossessionEvent(), targets, connection, reliability);
        }
        public static void Post(GlobalTargets targets, ReliabilityModes reliability, int unitInstanceId) { var e = Create(targets, reliability); e.UnitInstanceId = unitInstanceId; e.Send(); }
        public static void Post(BoltConnection connection, ReliabilityModes reliability, int unitInstanceId) { var e = Create(connection, reliability); e.UnitInstanceId = unitInstanceId; e.Send(); }
    }

    public class UnitExitPossessionEvent : Event
    {
        public byte[] BinaryData { get; set; }
        public int UnitInstanceId { get; set; }
        public static UnitExitPossessionEvent Create(GlobalTargets targets, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Create((byte)targets, null, reliability);
        [MethodImpl(MethodImplOptions.NoInlining)] public static UnitExitPossessionEvent Create(BoltConnection connection, ReliabilityModes reliability = ReliabilityModes.ReliableOrdered) => Create(ToConnection, connection, reliability);
        [MethodImpl(MethodImplOptions.NoInlining)] public static UnitExitPossessionEvent Create(byte targets, BoltConnection connection, ReliabilityModes reliability)
        {
            if (!BoltNetwork.IsClient) throw new InvalidOperationException("UnitExitPossessionEvent: only clients may send it");
            return Init(new UnitExitPossessionEvent(), targets, connection, reliability);
        }
        public static void Post(GlobalTargets targets, ReliabilityModes reliability, int unitInstanceId) { var e = Create(targets, reliability); e.UnitInstanceId = unitInstanceId; e.Send(); }
        public static void Post(BoltConnection connection, ReliabilityModes reliability, int unitInstanceId) { var e = Create(connection, reliability); e.UnitInstanceId = unitInstanceId; e.Send(); }
    }

    // Entity events: raised on the entity's own behaviours that have a matching OnEvent.
    public class UnitAttackEvent : Event
    {
        public byte[] BinaryData { get; set; }
        public Vector3 Position { get; set; }
        public Vector3 ForceDirection { get; set; }
        public int ForceWeapon { get; set; }
        public int TargetUnitSmallNetworkId { get; set; }
        public static UnitAttackEvent Create(BoltEntity entity, EntityTargets targets = EntityTargets.Everyone) => Init(new UnitAttackEvent(), entity, targets);
    }

    public class UnitTurnOnConditionalEvent : Event
    {
        public byte[] BinaryData { get; set; }
        public int ConditionalEventId { get; set; }
        public int InstanceEventId { get; set; }
        public static UnitTurnOnConditionalEvent Create(BoltEntity entity, EntityTargets targets = EntityTargets.Everyone) => Init(new UnitTurnOnConditionalEvent(), entity, targets);
    }

    public class UnitTurnOffConditionalEvent : Event
    {
        public int ConditionalEventId { get; set; }
        public int InstanceEventId { get; set; }
        public static UnitTurnOffConditionalEvent Create(BoltEntity entity, EntityTargets targets = EntityTargets.Everyone) => Init(new UnitTurnOffConditionalEvent(), entity, targets);
    }

    // The component that hands possession from this unit over to a new unit root (e.g. after a transformation).
    public class TransferPossession : MonoBehaviour
    {
        public GameObject TransferredTo { get; private set; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Transfer(GameObject unitRoot) => TransferredTo = unitRoot;
    }

    public interface IUnitState { int TargetShortNetworkId { get; set; } NetworkTransform MainTransform { get; } }
    public interface IPossessedUnitState { NetworkTransform MainTransform { get; } }
    /// <summary>
    /// TargetShortNetworkId is a plain property in this stub, so setting it sends nothing, whereas
    /// a Bolt state property set by the entity's owner is replicated to the other peers.
    /// </summary>
    public class UnitState : IUnitState { public int TargetShortNetworkId { get; set; } public NetworkTransform MainTransform { get; } = new NetworkTransform(); }
    public class PossessedUnitState : IPossessedUnitState { public NetworkTransform MainTransform { get; } = new NetworkTransform(); }

    // Bolt raises these on every enabled, active listener (see BoltStandIn); the game's listeners override them.
    public class GlobalEventListener : GlobalEventListenerBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void BoltStartDone() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void BoltShutdownBegin() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void ConnectRequest(UdpEndPoint endpoint, IProtocolToken token) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void Connected(BoltConnection connection) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void Disconnected(BoltConnection connection) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void SessionCreatedOrUpdated(UdpSession session) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void SessionConnected(UdpSession session, IProtocolToken token) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void SessionConnectFailed(UdpSession session, IProtocolToken token, UdpSessionError errorReason) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void OnEvent(FailedToLinkUnitEvent evnt) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void OnEvent(FailedToSpawnUnitEvent evnt) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void OnEvent(GamePhaseEvent evnt) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void OnEvent(MaxUnitsEvent evnt) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void OnEvent(PlaceUnitEvent evnt) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void OnEvent(PlayerInfoEvent evnt) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void OnEvent(PlayerReadyEvent evnt) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void OnEvent(PleaseStayConnectedEvent evnt) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void OnEvent(RemoveAllUnitsEvent evnt) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void OnEvent(RemoveUnitEvent evnt) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void OnEvent(ReplyPlaceUnitEvent evnt) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void OnEvent(ReplyToRemoveAllUnitsEvent evnt) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void OnEvent(RequestMapChange evnt) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void OnEvent(RequestRulesChange evnt) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void OnEvent(RespondMapChange evnt) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void OnEvent(RespondRuleChange evnt) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void OnEvent(SpawnProjectileEvent evnt) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void OnEvent(SpawnUnitEvent evnt) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void OnEvent(StartBattleEvent evnt) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void OnEvent(StartPlacementEvent evnt) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void OnEvent(UnitDiedEvent evnt) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void OnEvent(UnitEnterPossessionEvent evnt) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void OnEvent(UnitExitPossessionEvent evnt) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void OnEvent(UnitIdsEvent evnt) { }
    }
}
