// Stand-in for the game's Assembly-CSharp (not the real game code), written for this project: only what the plug-in uses.
// TFBGames networked units: the units manager, the networked entity of each unit, possession and projectiles.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using Landfall.TABS.AI.Components;
using Landfall.TABS.GameState;
using Photon.Bolt;
using UdpKit;
using UnityEngine;

namespace TFBGames
{
    public interface INetworkUnitsManager
    {
        Unit GetUnitByInstanceId(int instanceId);
        Unit GetUnitByRemoteInstanceId(int remoteInstanceId);
        Unit GetUnitBySmallNetworkId(ushort smallNetworkId);
        void OnEnterPossession(Unit unit);
        void OnExitPossession(Unit unit);
        void DestroyAllUnits();
    }

    // Keeps the units of the online game. The server gives each unit a networked entity; a client
    // asks the server to place or spawn its units and links them to the server's entities.
    public class NetworkUnitsManager : GlobalEventListener, INetworkUnitsManager
    {
        List<Unit> m_units = new List<Unit>();
        NetworkIDGenerator m_instanceIDGenerator;
        ulong nextNetworkId = 1;
        ushort nextSmallNetworkId = 1;

        internal void Track(Unit unit) { if (unit != null && !m_units.Contains(unit)) m_units.Add(unit); }

        public Unit GetUnit(NetworkId networkId) => GetUnit(networkId.PackedValue);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Unit GetUnit(ulong networkId) => m_units.FirstOrDefault(u => u != null && u.NetworkId == networkId);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Unit GetUnitByInstanceId(int instanceId) => m_units.FirstOrDefault(u => u != null && u.InstanceId == instanceId);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Unit GetUnitByRemoteInstanceId(int remoteInstanceId) => m_units.FirstOrDefault(u => u != null && u.RemoteInstanceId == remoteInstanceId);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Unit GetUnitBySmallNetworkId(ushort smallNetworkId) => m_units.FirstOrDefault(u => u != null && u.SmallNetworkId == smallNetworkId);

        internal NetworkUnit GetNetworkUnit(ulong networkId) =>
            Object.FindObjectsOfType<NetworkUnit>().FirstOrDefault(n => n.entity != null && n.entity.NetworkId.PackedValue == networkId);

        NetworkUnit NetworkUnitOf(Unit unit) => Object.FindObjectsOfType<NetworkUnit>().FirstOrDefault(n => n.Unit == unit);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSpawnedUnit(Unit unit)
        {
            if (unit == null) return;
            Track(unit);
            if (BoltNetwork.IsServer) OnSpawnedUnitOnServer(unit);
            else if (BoltNetwork.IsClient) OnSpawnedUnitOnClient(unit);
        }

        // The server attaches a networked entity that follows the unit.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSpawnedUnitOnServer(Unit unit)
        {
            if (unit.SmallNetworkId == 0) unit.SmallNetworkId = nextSmallNetworkId++;
            var go = new GameObject("NetworkUnit " + unit.SmallNetworkId);
            go.transform.position = unit.transform.position;
            go.transform.rotation = unit.transform.rotation;
            var entity = go.AddComponent<BoltEntity>();
            entity.NetworkId = new NetworkId(nextNetworkId++);
            entity.IsOwner = true;
            entity.State = new UnitState();
            var networkUnit = go.AddComponent<NetworkUnit>();
            networkUnit.m_spawnToken = new UnitSpawnToken
            {
                UnitId = unit.unitBlueprint != null ? unit.unitBlueprint.Entity.GUID.m_ID : 0,
                UnitModId = unit.unitBlueprint != null ? unit.unitBlueprint.Entity.GUID.m_modID : 0,
                Team = (int)unit.Team,
                InstanceId = (short)unit.InstanceId,
                LinkToUnitInstanceId = (short)unit.RemoteInstanceId,
                SmallNetworkId = unit.SmallNetworkId,
            };
            networkUnit.Initialize(unit, false);
            entity.IsAttached = true;
            ApplyProjectMarsBlindModeSettings(unit, unit.Team);
        }

        // A client numbers its unit from its own id range and asks the server for it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSpawnedUnitOnClient(Unit unit)
        {
            if (m_instanceIDGenerator == null) m_instanceIDGenerator = new NetworkIDGenerator(1, short.MaxValue, false);
            unit.InstanceId = m_instanceIDGenerator.Reverse ? m_instanceIDGenerator.Next-- : m_instanceIDGenerator.Next++;
            unit.OriginatesFromClient = true;
            if (ServiceLocator.GetService<GameStateManager>().GameState == GameState.BattleState) ClientSendSpawnUnitEvent(unit);
            else ClientSendPlaceUnitEvent(unit);
        }

        // In a blind game the opponent's units stay hidden until the battle starts.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyProjectMarsBlindModeSettings(Unit spawnedUnit, Team spawnedUnitTeam)
        {
            if (ServiceLocator.GetService<NetworkBattleController>().blindMode)
                spawnedUnit.ShowRenderers(spawnedUnitTeam == ServiceLocator.GetService<NetworkService>().PlayerTeam);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClientSendPlaceUnitEvent(Unit unit)
        {
            var e = PlaceUnitEvent.Create(GlobalTargets.OnlyServer);
            e.Position = unit.transform.position;
            e.Rotation = unit.transform.rotation;
            e.UnitId = unit.unitBlueprint != null ? unit.unitBlueprint.Entity.GUID.m_ID : 0;
            e.UnitModId = unit.unitBlueprint != null ? unit.unitBlueprint.Entity.GUID.m_modID : 0;
            e.UnitInstanceId = unit.InstanceId;
            e.Send();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClientSendSpawnUnitEvent(Unit unit)
        {
            var e = SpawnUnitEvent.Create(GlobalTargets.OnlyServer);
            e.Position = unit.transform.position;
            e.Rotation = unit.transform.rotation;
            e.UnitId = unit.unitBlueprint != null ? unit.unitBlueprint.Entity.GUID.m_ID : 0;
            e.UnitModId = unit.unitBlueprint != null ? unit.unitBlueprint.Entity.GUID.m_modID : 0;
            e.UnitInstanceId = unit.InstanceId;
            e.Send();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClientSendRemoveUnitEvent(Unit unit)
        {
            var e = RemoveUnitEvent.Create(GlobalTargets.OnlyServer);
            e.UnitInstanceId = unit.InstanceId;
            e.UnitSmallNetworkId = unit.SmallNetworkId;
            e.Send();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClientSendFailedToSpawnUnitEvent(int unitInstanceId)
        {
            var e = FailedToSpawnUnitEvent.Create(GlobalTargets.OnlyServer);
            e.UnitInstanceId = unitInstanceId;
            e.Send();
        }

        // A client tells the server which local unit stands for the server's unit.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NonOwnerSendUnitIdsEvent(int instanceId, int remoteInstanceId)
        {
            UnitIdsEvent.Post(GlobalTargets.OnlyServer, ReliabilityModes.ReliableOrdered, remoteInstanceId, instanceId);
        }

        // The server places a client's unit for the sender's team and tells the sender.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEvent(PlaceUnitEvent placeEvent)
        {
            if (!BoltNetwork.IsServer) return;
            Unit unit = SpawnForClient(placeEvent.UnitModId, placeEvent.UnitId, placeEvent.Position, placeEvent.Rotation, placeEvent.UnitInstanceId);
            if (placeEvent.RaisedBy == null) return;
            var reply = ReplyPlaceUnitEvent.Create(placeEvent.RaisedBy);
            reply.UnitInstanceId = unit != null ? placeEvent.UnitInstanceId : 0;
            reply.Send();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEvent(SpawnUnitEvent spawnEvent)
        {
            if (BoltNetwork.IsServer) SpawnForClient(spawnEvent.UnitModId, spawnEvent.UnitId, spawnEvent.Position, spawnEvent.Rotation, spawnEvent.UnitInstanceId);
        }

        Unit SpawnForClient(int modId, int unitId, Vector3 position, Quaternion rotation, int clientInstanceId)
        {
            UnitBlueprint blueprint = DM.ContentDatabase.Instance().GetUnitBlueprint(new DatabaseID(modId, unitId));
            if (blueprint == null) return null;
            Unit unit = blueprint.Spawn(position, rotation, ServiceLocator.GetService<NetworkService>().RemotePlayerTeam);
            unit.RemoteInstanceId = clientInstanceId;
            unit.OriginatesFromClient = true;
            OnSpawnedUnit(unit);
            return unit;
        }

        // A refused placement (id 0) removes the client's local unit.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEvent(ReplyPlaceUnitEvent replyEvent)
        {
            if (replyEvent.UnitInstanceId != 0) return;
            foreach (Unit u in m_units.Where(u => u != null && u.OriginatesFromClient && u.NetworkId == 0).ToArray()) OnRemovedUnit(u);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEvent(RemoveUnitEvent removeEvent)
        {
            if (!BoltNetwork.IsServer) return;
            Unit unit = GetUnitBySmallNetworkId((ushort)removeEvent.UnitSmallNetworkId) ?? GetUnitByRemoteInstanceId(removeEvent.UnitInstanceId);
            if (unit != null) OnRemovedUnit(unit);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEvent(FailedToSpawnUnitEvent failedEvent)
        {
            Unit unit = GetUnitByRemoteInstanceId(failedEvent.UnitInstanceId) ?? GetUnitByInstanceId(failedEvent.UnitInstanceId);
            if (unit != null) OnRemovedUnit(unit);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEvent(FailedToLinkUnitEvent failedEvent)
        {
            Unit unit = GetUnitByInstanceId(failedEvent.UnitInstanceId);
            if (unit != null) OnRemovedUnit(unit);
        }

        // The server learns the client's instance id of its unit.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEvent(UnitIdsEvent idsEvent)
        {
            Unit unit = GetUnitByInstanceId(idsEvent.UnitInstanceId);
            if (unit != null) unit.RemoteInstanceId = idsEvent.UnitRemoteInstanceId;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEvent(UnitDiedEvent diedEvent)
        {
            Unit unit = GetUnitBySmallNetworkId((ushort)diedEvent.UnitSmallNetworkId);
            if (unit != null && unit.data != null) unit.data.Dead = true;
        }

        // A leaving client's units go with it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Disconnected(BoltConnection connection)
        {
            if (!BoltNetwork.IsServer) return;
            foreach (Unit u in m_units.Where(u => u != null && u.OriginatesFromClient).ToArray()) OnRemovedUnit(u);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnRemovedUnit(Unit unit)
        {
            NetworkUnit networkUnit = NetworkUnitOf(unit);
            OnDestroyedUnit(unit);
            if (networkUnit != null) BoltNetwork.Destroy(networkUnit.gameObject);
            if (unit != null) Object.Destroy(unit.gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDestroyedUnit(Unit unit) { m_units.Remove(unit); }

        // The networked entity is gone: its local copy goes too.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnNetworkUnitDetached(NetworkUnit networkUnit)
        {
            Unit unit = networkUnit.Unit;
            if (unit == null) return;
            OnDestroyedUnit(unit);
            Object.Destroy(unit.gameObject);
        }

        public void DestroyAllUnits() { foreach (Unit u in m_units.ToArray()) OnRemovedUnit(u); }

        public void OnEnterPossession(Unit unit) { NetworkUnitOf(unit)?.OnEnterPossession(); }
        public void OnExitPossession(Unit unit) { NetworkUnitOf(unit)?.OnExitPossession(); }
    }

    // The networked entity of one unit. The owner (server) drives the unit; a remote copy spawns or
    // links its local unit, then follows the owner's events.
    public class NetworkUnit : EntityBehaviour
    {
        enum State { None, WaitingToSpawnLocalCopy, LinkingToLocalUnit, WaitingForMount, Done }

        public class ConditionalEventInfo
        {
            public ConditionalEvent ConditionalEvent;
            public ConditionalEventInfo(ConditionalEvent conditionalEvent) { ConditionalEvent = conditionalEvent; }
        }

        State m_state;
        int m_linkToUnitInstanceId;
        INetworkUnitsManager m_networkUnits;
        public UnitSpawnToken m_spawnToken;
        public Dictionary<int, ConditionalEventInfo> m_conditionalEvents = new Dictionary<int, ConditionalEventInfo>();
        Vector3 m_lookDirection;

        public Unit Unit { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void SetState(State state) { m_state = state; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Attached()
        {
            m_networkUnits = ServiceLocator.GetService<INetworkUnitsManager>();
            if (entity.IsOwner) { SetState(State.Done); return; }
            m_linkToUnitInstanceId = m_spawnToken != null ? m_spawnToken.LinkToUnitInstanceId : 0;
            // A rider waits for its mount, which brings the rider along.
            SetState(m_linkToUnitInstanceId != 0 ? State.LinkingToLocalUnit
                : m_spawnToken != null && m_spawnToken.IsMounted ? State.WaitingForMount : State.WaitingToSpawnLocalCopy);
        }

        void Update()
        {
            switch (m_state)
            {
                case State.WaitingToSpawnLocalCopy: if (IsReadyToSpawnLocalCopyOfRemoteUnit()) SpawnLocalCopyOfRemoteUnit(); break;
                case State.LinkingToLocalUnit: LinkToLocalUnit(); break;
                case State.WaitingForMount: UpdateWaitingForMount(); break;
                case State.Done:
                    if (Unit == null) return;
                    if (Unit.SyncTransforms)
                    {
                        Transform synced = Unit.GetNetworkSyncedTransform();
                        if (entity.IsOwner) transform.SetPositionAndRotation(synced.position, synced.rotation);
                        else synced.SetPositionAndRotation(transform.position, transform.rotation);
                    }
                    UpdateConditionalEvents();
                    if (!entity.IsOwner) UpdateLookDirection();
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        bool IsInBattleScene() => TABSSceneManager.IsInGameScene();

        [MethodImpl(MethodImplOptions.NoInlining)]
        bool IsReadyToSpawnLocalCopyOfRemoteUnit() => m_spawnToken != null && IsInBattleScene();

        // Builds the local copy of the owner's unit from the spawn token.
        [MethodImpl(MethodImplOptions.NoInlining)]
        void SpawnLocalCopyOfRemoteUnit()
        {
            UnitBlueprint blueprint = DM.ContentDatabase.Instance().GetUnitBlueprint(new DatabaseID(m_spawnToken.UnitModId, m_spawnToken.UnitId));
            if (blueprint == null) { SetState(State.Done); return; }
            Unit unit = blueprint.Spawn(transform.position, transform.rotation, (Team)m_spawnToken.Team);
            unit.IsLocalCopyOfRemoteUnit = true;
            unit.RemoteInstanceId = m_spawnToken.InstanceId;
            Initialize(unit, true);
            ServiceLocator.GetService<NetworkUnitsManager>().NonOwnerSendUnitIdsEvent(unit.InstanceId, m_spawnToken.InstanceId);
            SetState(m_spawnToken.IsMounted ? State.WaitingForMount : State.Done);
        }

        // Links the entity to the unit this client placed itself.
        [MethodImpl(MethodImplOptions.NoInlining)]
        void LinkToLocalUnit()
        {
            Unit unit = m_networkUnits.GetUnitByInstanceId(m_linkToUnitInstanceId);
            if (unit == null) return;
            unit.RemoteInstanceId = m_spawnToken.InstanceId;
            Initialize(unit, true);
            SetState(State.Done);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void UpdateWaitingForMount()
        {
            if (m_networkUnits.GetUnitBySmallNetworkId(m_spawnToken.MountUnitSmallNetworkId) != null) SetState(State.Done);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(Unit unit, bool isRemoteCopy)
        {
            Unit = unit;
            unit.NetworkId = entity.NetworkId.PackedValue;
            if (m_spawnToken != null) unit.SmallNetworkId = m_spawnToken.SmallNetworkId;
            foreach (IRemotelyControllable r in unit.GetComponentsInChildren<IRemotelyControllable>(true)) r.SetIsRemotelyControlled(isRemoteCopy);
            ServiceLocator.GetService<NetworkUnitsManager>().Track(unit);
            InitializeConditionalEvents();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void InitializeConditionalEvents()
        {
            m_conditionalEvents.Clear();
            ConditionalEvent[] events = Unit.GetComponentsInChildren<ConditionalEvent>(true);
            for (int i = 0; i < events.Length; i++)
            {
                events[i].NetworkId = i;
                m_conditionalEvents.Add(i, new ConditionalEventInfo(events[i]));
                events[i].TurnedConditionalEventOn += OnTurnedConditionalEventOn;
                events[i].TurnedConditionalEventOff += OnTurnedConditionalEventOff;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        bool CanUnitSendConditionalEvents() => entity != null && entity.IsOwner;

        // Abilities run where the unit is owned; a remote copy only plays what the owner sends.
        [MethodImpl(MethodImplOptions.NoInlining)]
        void UpdateConditionalEvents()
        {
            bool run = CanUnitSendConditionalEvents();
            foreach (ConditionalEventInfo info in m_conditionalEvents.Values) if (info.ConditionalEvent != null) info.ConditionalEvent.enabled = run;
        }

        public void OnTurnedConditionalEventOn(ConditionalEvent conditionalEvent, int instanceEventId)
        {
            if (!CanUnitSendConditionalEvents()) return;
            var e = UnitTurnOnConditionalEvent.Create(entity, EntityTargets.EveryoneExceptOwnerAndController);
            e.ConditionalEventId = conditionalEvent.NetworkId;
            e.InstanceEventId = instanceEventId;
            e.Send();
        }

        public void OnTurnedConditionalEventOff(ConditionalEvent conditionalEvent, int instanceEventId)
        {
            if (!CanUnitSendConditionalEvents()) return;
            var e = UnitTurnOffConditionalEvent.Create(entity, EntityTargets.EveryoneExceptOwnerAndController);
            e.ConditionalEventId = conditionalEvent.NetworkId;
            e.InstanceEventId = instanceEventId;
            e.Send();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEvent(UnitTurnOnConditionalEvent turnOnEvent)
        {
            // Only remote copies play it: the owner has already turned the event on.
            if (entity.IsOwner) return;
            if (m_conditionalEvents.TryGetValue(turnOnEvent.ConditionalEventId, out ConditionalEventInfo info)) info.ConditionalEvent.TurnOnEvent(turnOnEvent.InstanceEventId);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEvent(UnitTurnOffConditionalEvent turnOffEvent)
        {
            if (m_conditionalEvents.TryGetValue(turnOffEvent.ConditionalEventId, out ConditionalEventInfo info)) info.ConditionalEvent.TurnOffEvent(turnOffEvent.InstanceEventId);
        }

        // The owner's unit attacks: the remote copies attack the same way.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnAttackStarted(Unit unit, Vector3 position, Rigidbody targetRigidbody, Vector3 forceDirection, WeaponHandler.ForceWeapon forceWeapon)
        {
            if (!entity.IsOwner) return;
            Unit target = targetRigidbody != null ? targetRigidbody.GetComponentInParent<Unit>() : null;
            var e = UnitAttackEvent.Create(entity, EntityTargets.EveryoneExceptOwnerAndController);
            e.Position = position;
            e.ForceDirection = forceDirection;
            e.ForceWeapon = (int)forceWeapon;
            e.TargetUnitSmallNetworkId = target != null ? target.SmallNetworkId : 0;
            e.Send();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEvent(UnitAttackEvent attackEvent)
        {
            // Only remote copies play it: the owner's unit has already attacked.
            if (Unit == null || Unit.WeaponHandler == null || entity.IsOwner) return;
            Unit target = m_networkUnits.GetUnitBySmallNetworkId((ushort)attackEvent.TargetUnitSmallNetworkId);
            Rigidbody targetRig = target != null && target.data != null ? target.data.mainRig : null;
            Unit.WeaponHandler.Attack(attackEvent.Position, targetRig, attackEvent.ForceDirection, (WeaponHandler.ForceWeapon)attackEvent.ForceWeapon);
        }

        // The owner's unit picked a target: the entity state carries it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnAttackTargetSet(Unit unit, Vector3 targetPosition, Rigidbody targetMainRigidbody, DataHandler targetDataHandler, TargetData targetData, bool canSeeTarget)
        {
            if (entity.IsOwner && entity.State is IUnitState state)
                state.TargetShortNetworkId = targetDataHandler != null && targetDataHandler.unit != null ? targetDataHandler.unit.SmallNetworkId : 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnLookDirectionSet(Unit unit, Vector3 localDirection)
        {
            if (entity.IsOwner) m_lookDirection = localDirection;
        }

        // A remote copy looks where the owner looks, or at its synced target.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateLookDirection()
        {
            if (entity.State is IUnitState state && state.TargetShortNetworkId != 0) UpdateLookDirectionCalculated();
            else Unit.api.SetLookDirection(m_lookDirection, false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void UpdateLookDirectionCalculated()
        {
            Unit target = m_networkUnits.GetUnitBySmallNetworkId((ushort)((IUnitState)entity.State).TargetShortNetworkId);
            if (target != null) Unit.api.SetLookDirection(target.transform.position - Unit.transform.position, false);
        }

        public void SyncTransforms(bool sync) { if (Unit != null) Unit.SetEnableSyncTransforms(sync); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void OnEnterPossession()
        {
            PossessedNetworkUnit possessed = GetComponent<PossessedNetworkUnit>() ?? gameObject.AddComponent<PossessedNetworkUnit>();
            possessed.OnEnterPossession(Unit);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void OnExitPossession()
        {
            GetComponent<PossessedNetworkUnit>()?.OnExitPossession(Unit);
        }
    }

    // The player-controlled side of a possessed unit: a unit possessed elsewhere is driven by the network.
    public class PossessedNetworkUnit : EntityBehaviour
    {
        public Unit PossessedUnit;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnterPossession(Unit unit)
        {
            if (unit == null) return;
            PossessedUnit = unit;
            GeneralInput input = unit.GetComponentInChildren<GeneralInput>();
            if (input != null) input.SetIsRemotelyControlled(!input.hasControl);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnExitPossession(Unit unit)
        {
            if (unit == null) return;
            PossessedUnit = null;
            GeneralInput input = unit.GetComponentInChildren<GeneralInput>();
            if (input != null) input.SetIsRemotelyControlled(false);
        }
    }

    // Tells the other side which unit this player possesses, and applies the other player's possession.
    public class PossessedNetworkUnitController : GlobalEventListener
    {
        public CameraAbilityPossess m_cameraPossess;
        public PlayerCamerasManager m_playerCameras;
        public Unit m_possessedUnit;
        public INetworkUnitsManager m_unitsManager;

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Start()
        {
            m_unitsManager = ServiceLocator.GetService<INetworkUnitsManager>();
            m_playerCameras = ServiceLocator.GetService<PlayerCamerasManager>();
            m_playerCameras.FoundPlayerCameras += OnFoundPlayerCameras;
            if (m_playerCameras.CamerasCount > 0) OnFoundPlayerCameras();
        }

        void OnDestroy()
        {
            if (m_playerCameras != null) m_playerCameras.FoundPlayerCameras -= OnFoundPlayerCameras;
        }

        public void OnFoundPlayerCameras()
        {
            CameraAbilityPossess camera = Object.FindObjectOfType<CameraAbilityPossess>();
            if (camera == null) return;
            if (m_cameraPossess != null) { m_cameraPossess.UnitEntered -= OnEnterPossession; m_cameraPossess.UnitExited -= OnExitPossession; }
            m_cameraPossess = camera;
            camera.UnitEntered += OnEnterPossession;
            camera.UnitExited += OnExitPossession;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnEnterPossession()
        {
            m_possessedUnit = m_cameraPossess.currentUnit;
            if (m_possessedUnit == null) return;
            SendEnterPossessionEvent(m_possessedUnit);
            m_unitsManager.OnEnterPossession(m_possessedUnit);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnExitPossession()
        {
            Unit unit = m_possessedUnit;
            m_possessedUnit = null;
            if (unit == null) return;
            SendExitPossessionEvent(unit);
            m_unitsManager.OnExitPossession(unit);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void SendEnterPossessionEvent(Unit unit)
        {
            if (BoltNetwork.IsClient) UnitEnterPossessionEvent.Post(GlobalTargets.OnlyServer, ReliabilityModes.ReliableOrdered, unit.InstanceId);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void SendExitPossessionEvent(Unit unit)
        {
            if (BoltNetwork.IsClient) UnitExitPossessionEvent.Post(GlobalTargets.OnlyServer, ReliabilityModes.ReliableOrdered, unit.InstanceId);
        }

        // The client possessed its copy of a server unit: the server finds it by the client's id.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEvent(UnitEnterPossessionEvent enterEvent)
        {
            Unit unit = m_unitsManager?.GetUnitByRemoteInstanceId(enterEvent.UnitInstanceId);
            if (unit != null) m_unitsManager.OnEnterPossession(unit);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEvent(UnitExitPossessionEvent exitEvent)
        {
            Unit unit = m_unitsManager?.GetUnitByRemoteInstanceId(exitEvent.UnitInstanceId);
            if (unit != null) m_unitsManager.OnExitPossession(unit);
        }
    }

    // What a projectile's remote copies need: prefab, shooter, weapon, target and direction.
    public class ProjectileSpawnToken : IProtocolToken
    {
        public int PrefabIndex;
        public ushort UnitSmallNetworkId, TargetSmallNetworkId;
        public byte WeaponIndex;
        public byte? RandomSeed;
        public Vector3 SpawnPosition, SpawnDirection, DirectionToTarget, ShootPositionForward;
        public Quaternion SpawnRotation;

        public void Write(UdpPacket packet)
        {
            packet.WriteInt(PrefabIndex);
            packet.WriteUShort(UnitSmallNetworkId);
            packet.WriteUShort(TargetSmallNetworkId);
            packet.WriteInt(WeaponIndex, 8);
            packet.WriteBool(RandomSeed.HasValue);
            if (RandomSeed.HasValue) packet.WriteInt(RandomSeed.Value, 8);
            foreach (Vector3 v in new[] { SpawnPosition, SpawnDirection, DirectionToTarget, ShootPositionForward }) MultiplayerHelper.WriteTabsPosition(packet, v);
            MultiplayerHelper.WriteTabsPosition(packet, SpawnRotation.eulerAngles);
        }

        public void Read(UdpPacket packet)
        {
            PrefabIndex = packet.ReadInt();
            UnitSmallNetworkId = packet.ReadUShort();
            TargetSmallNetworkId = packet.ReadUShort();
            WeaponIndex = (byte)packet.ReadInt(8);
            RandomSeed = packet.ReadBool() ? (byte?)packet.ReadInt(8) : null;
            SpawnPosition = MultiplayerHelper.ReadTabsPosition(packet);
            SpawnDirection = MultiplayerHelper.ReadTabsPosition(packet);
            DirectionToTarget = MultiplayerHelper.ReadTabsPosition(packet);
            ShootPositionForward = MultiplayerHelper.ReadTabsPosition(packet);
            SpawnRotation = Quaternion.Euler(MultiplayerHelper.ReadTabsPosition(packet));
        }
    }

    // What a unit's remote copy needs: which unit, whose, and how it links to units the client has.
    public class UnitSpawnToken : IProtocolToken
    {
        public int UnitId, UnitModId, Team, MountSitId, SpawnSource;
        public short InstanceId, LinkToUnitInstanceId;
        public ushort SmallNetworkId, MountUnitSmallNetworkId, CopyOfUnitSmallNetworkId;
        public bool IsMounted, IsRiderWithLinkedMount;
        public Vector3 CopyOfUnitSpawnPosition;
        public UnitPoolInfo? PoolInfo;
        public bool IsInPool => PoolInfo.HasValue;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Write(UdpPacket packet)
        {
            packet.WriteInt(UnitId);
            packet.WriteInt(UnitModId);
            packet.WriteInt(Team);
            packet.WriteInt(MountSitId);
            packet.WriteInt(SpawnSource);
            packet.WriteShort(InstanceId);
            packet.WriteShort(LinkToUnitInstanceId);
            packet.WriteUShort(SmallNetworkId);
            packet.WriteUShort(MountUnitSmallNetworkId);
            packet.WriteUShort(CopyOfUnitSmallNetworkId);
            packet.WriteBool(IsMounted);
            packet.WriteBool(IsRiderWithLinkedMount);
            MultiplayerHelper.WriteTabsPosition(packet, CopyOfUnitSpawnPosition);
            packet.WriteBool(IsInPool);
            if (IsInPool) { packet.WriteInt(PoolInfo.Value.PoolIndex); packet.WriteShort(PoolInfo.Value.PoolId); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Read(UdpPacket packet)
        {
            UnitId = packet.ReadInt();
            UnitModId = packet.ReadInt();
            Team = packet.ReadInt();
            MountSitId = packet.ReadInt();
            SpawnSource = packet.ReadInt();
            InstanceId = packet.ReadShort();
            LinkToUnitInstanceId = packet.ReadShort();
            SmallNetworkId = packet.ReadUShort();
            MountUnitSmallNetworkId = packet.ReadUShort();
            CopyOfUnitSmallNetworkId = packet.ReadUShort();
            IsMounted = packet.ReadBool();
            IsRiderWithLinkedMount = packet.ReadBool();
            CopyOfUnitSpawnPosition = MultiplayerHelper.ReadTabsPosition(packet);
            PoolInfo = packet.ReadBool() ? new UnitPoolInfo(packet.ReadInt(), packet.ReadShort(), true) : (UnitPoolInfo?)null;
        }
    }

    public class Projectile : MonoBehaviour
    {
        public Unit ownUnit;
        public int WeaponIndex;
        public bool IsRemoteCopy;
        public Vector3 Direction;
    }

    // Spawns projectiles from prefabs, by prefab or by index into the known prefabs.
    public class ProjectilesSpawnManager : MonoBehaviour
    {
        public List<GameObject> ProjectilePrefabs = new List<GameObject>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject SpawnProjectile(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            GameObject go = Object.Instantiate(prefab);
            go.transform.SetPositionAndRotation(position, rotation);
            return go;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject SpawnProjectile(GameObject prefab, Vector3 position, Quaternion rotation, Unit unit, byte weaponIndex, Vector3 spawnDirection,
            Vector3 directionToTarget, Rigidbody targetRigidbody, Vector3 shootPositionForward, out Projectile projectile, bool isRemoteCopy = false, byte? randomSeed = null)
        {
            GameObject go = SpawnProjectile(prefab, position, rotation);
            projectile = go.GetComponent<Projectile>() ?? go.AddComponent<Projectile>();
            projectile.ownUnit = unit;
            projectile.WeaponIndex = weaponIndex;
            projectile.IsRemoteCopy = isRemoteCopy;
            projectile.Direction = spawnDirection;
            return go;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Projectile SpawnProjectile(int prefabIndex, Vector3 position, Quaternion rotation, Unit unit, byte weaponIndex, Vector3 spawnDirection,
            Vector3 directionToTarget, Rigidbody targetRigidbody, Vector3 shootPositionForward, byte? randomSeed)
        {
            if (prefabIndex < 0 || prefabIndex >= ProjectilePrefabs.Count) return null;
            SpawnProjectile(ProjectilePrefabs[prefabIndex], position, rotation, unit, weaponIndex, spawnDirection, directionToTarget, targetRigidbody,
                shootPositionForward, out Projectile projectile, true, randomSeed);
            return projectile;
        }
    }

    // Sends the projectiles the owner's units shoot and spawns the ones the other side shot.
    public class NetworkProjectilesManager : GlobalEventListener
    {
        ProjectilesSpawnManager m_spawnManager;
        INetworkUnitsManager m_networkUnits;

        void Awake()
        {
            m_spawnManager = ServiceLocator.GetService<ProjectilesSpawnManager>();
            m_networkUnits = ServiceLocator.GetService<INetworkUnitsManager>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSpawnEvent(ProjectileSpawnToken token)
        {
            var e = SpawnProjectileEvent.Create(GlobalTargets.Others);
            e.SpawnToken = token;
            e.Send();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEvent(SpawnProjectileEvent spawnEvent)
        {
            if (spawnEvent.FromSelf || !(spawnEvent.SpawnToken is ProjectileSpawnToken token)) return;
            Unit unit = m_networkUnits.GetUnitBySmallNetworkId(token.UnitSmallNetworkId);
            Unit target = m_networkUnits.GetUnitBySmallNetworkId(token.TargetSmallNetworkId);
            Projectile projectile = m_spawnManager.SpawnProjectile(token.PrefabIndex, token.SpawnPosition, token.SpawnRotation, unit, token.WeaponIndex,
                token.SpawnDirection, token.DirectionToTarget, target != null && target.data != null ? target.data.mainRig : null, token.ShootPositionForward, token.RandomSeed);
            if (projectile != null)
                InitializeProjectile(projectile, true, unit, token.WeaponIndex, token.SpawnDirection, token.DirectionToTarget, target, token.ShootPositionForward, token);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void InitializeProjectile(Projectile projectile, bool isRemoteCopy, Unit unit, int weaponIndex, Vector3 spawnDirection, Vector3 directionToTarget,
            Unit targetUnit, Vector3 shootPositionForward, ProjectileSpawnToken token)
        {
            projectile.ownUnit = unit;
            projectile.WeaponIndex = weaponIndex;
            projectile.IsRemoteCopy = isRemoteCopy;
            projectile.Direction = spawnDirection;
            TeamHolder teamHolder = projectile.GetComponent<TeamHolder>();
            if (teamHolder != null && unit != null) teamHolder.team = unit.Team;
        }
    }
}
