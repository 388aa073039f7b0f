/*
 * Handles the network event for leaving possession in place of the game's own controller method.
 * It works out which connection was possessing the unit, clears the shared maps (UnitPossessor,
 * ConnectionPossessedUnit, and ClientIdToHostUnitId on the host) under their locks, and relays the
 * exit from the host to clients. It also keeps a short-lived cache from connection ids to
 * PossessedNetworkUnit components and installs Harmony patches around possession and
 * PlayerInfoEvent. Player names are tracked per connection id and sent between peers as
 * "name|connectionId" inside PlayerInfoEvent. Control messages are set apart by reserved names or
 * a four-byte binary tag, and connection ids in ExcludedConnectionIds are left out of roster
 * sends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Landfall.TABS;
using Photon.Bolt;
using Photon.Bolt.Collections;
using TFBGames;
using UnityEngine;

namespace Caldalin
{
	internal static partial class PossessionSync
	{
		/// <summary>
		/// Works as a Harmony-style prefix on PossessedNetworkUnitController's exit handler. It
		/// resolves the unit, picks the possessor connection, and then takes one of three paths:
		/// cleanup when the unit is unknown, partial cleanup for a stale exit, or a full exit with
		/// restores that depend on whether this peer is the server, a client, or both.
		/// </summary>
		private static bool OnUnitExitPossessionPrefix(PossessedNetworkUnitController __instance, UnitExitPossessionEvent exitEvent, ref bool __runOriginal)
		{
			// Clearing __runOriginal and returning false on every path means the game's handler
			// never runs, so all exit work has to happen in this method.
			__runOriginal = false;
			bool result;
			try
			{
				// The units manager is read from a private field through reflection; if either the
				// field or the instance is missing, the event is dropped without cleanup.
				INetworkUnitsManager networkUnitsManager = ((__instance != null && F_UnitsManager != null) ? (F_UnitsManager.GetValue(__instance) as INetworkUnitsManager) : null);
				if (networkUnitsManager == null)
				{
					result = false;
				}
				else
				{
					// When the event carries at least four bytes, they hold a possessor connection
					// id; for example, bytes 05 00 00 00 on a little-endian machine give id 5.
					bool flag = ((Event)(object)exitEvent).BinaryData != null && ((Event)(object)exitEvent).BinaryData.Length >= 4;
					uint possessorCidFromBinary = 0u;
					if (flag)
					{
						possessorCidFromBinary = BitConverter.ToUInt32(((Event)(object)exitEvent).BinaryData, 0);
					}
					Debug.Log((object)$"[Caldalin] PossessionSync OnExit: UnitInstanceId={exitEvent.UnitInstanceId} RaisedBy={((Event)(object)exitEvent).RaisedBy?.ConnectionId} FromSelf={((Event)(object)exitEvent).FromSelf} cidFromBinary={(flag ? possessorCidFromBinary.ToString() : "none")} IsServer={BoltNetwork.IsServer} IsClient={BoltNetwork.IsClient}");
					// The local instance id is tried first and the remote id second, so an event
					// carrying either peer's id for the unit still resolves.
					Unit unit = networkUnitsManager.GetUnitByInstanceId(exitEvent.UnitInstanceId) ?? networkUnitsManager.GetUnitByRemoteInstanceId(exitEvent.UnitInstanceId);
					int num = ((((UnityEngine.Object)(object)unit != (UnityEngine.Object)null) ? unit.InstanceId : exitEvent.UnitInstanceId));
					// Even with no live unit, the id-keyed maps, nameplate and transform receiver
					// are cleared, so stale entries for a despawned unit do not linger.
					if ((UnityEngine.Object)(object)unit == (UnityEngine.Object)null)
					{
						uint num2;
						BoltConnection raisedBy = ((Event)(object)exitEvent).RaisedBy;
						// Chooses the connection id: a server uses the real sender; any other peer
						// uses the binary id when it is present, and otherwise the sender's id, or
						// 0 when there is no sender.
						if (BoltNetwork.IsServer && raisedBy != null)
						{
							num2 = raisedBy.ConnectionId;
						}
						else if (!flag)
						{
							num2 = ((raisedBy == null) ? 0u : raisedBy.ConnectionId);
						}
						else
						{
							num2 = possessorCidFromBinary;
						}
						uint connectionId = num2;
						if (BoltNetwork.IsServer)
						{
							// On the host the event id may be a client-side id; the map converts
							// it to the host's unit id, so a client id of 812 mapped to 77 makes
							// every cleanup below target 77.
							Dictionary<int, int> clientIdToHostUnitId = ClientIdToHostUnitId;
							bool lockTaken = false;
							try
							{
								Monitor.Enter(clientIdToHostUnitId, ref lockTaken);
								if (ClientIdToHostUnitId.TryGetValue(exitEvent.UnitInstanceId, out var value))
								{
									num = value;
								}
							}
							finally
							{
								if (lockTaken)
								{
									Monitor.Exit(clientIdToHostUnitId);
								}
							}
						}
						ClearPossessionMaps(connectionId, num);
						PossessionNameOverhead.ClearByUnitInstanceId(num);
						RemovePossessionTransformReceiver(num);
						if (BoltNetwork.IsServer)
						{
							BroadcastExitToClients(num, connectionId);
						}
						result = false;
					}
					else
					{
						BoltConnection raisedBy2 = ((Event)(object)exitEvent).RaisedBy;
						// When RaisedBy is missing, the sender is inferred. A client's own event
						// uses its first connection or BoltNetwork.Server. The server takes the
						// first connection whose possessed-unit entity this host owns.
						if (raisedBy2 == null && BoltNetwork.IsRunning)
						{
							if (BoltNetwork.IsClient && ((Event)(object)exitEvent).FromSelf)
							{
								raisedBy2 = (BoltNetwork.Connections?.FirstOrDefault() ?? BoltNetwork.Server);
								if (raisedBy2 != null)
								{
									Debug.Log((object)$"[Caldalin] PossessionSync OnExit: RaisedBy 为 null，FromSelf=true，使用客户端自己的连接 ConnectionId={raisedBy2.ConnectionId}");
								}
							}
							else if (BoltNetwork.IsServer)
							{
								foreach (BoltConnection item in BoltNetwork.Connections)
								{
									if (item != null)
									{
										PossessedNetworkUnit possessedNetworkUnit = FindPossessedNetworkUnitByConnection(item);
										if ((UnityEngine.Object)(object)possessedNetworkUnit != (UnityEngine.Object)null)
										{
											BoltEntity component = ((Component)possessedNetworkUnit).GetComponent<BoltEntity>();
											if ((UnityEngine.Object)(object)component != (UnityEngine.Object)null && component.IsOwner)
											{
												raisedBy2 = item;
												Debug.Log((object)$"[Caldalin] PossessionSync OnExit: RaisedBy 为 null，通过 PNU 推断发送者为 ConnectionId={item.ConnectionId}");
												break;
											}
										}
									}
								}
							}
						}
						// When this returns 0 on the server with no sender, the exit is treated as
						// the host's own (flag2).
						uint num3 = ResolveExitPossessorCid(exitEvent, unit, raisedBy2, flag, possessorCidFromBinary);
						bool flag2 = BoltNetwork.IsServer && num3 == 0 && raisedBy2 == null;
						// A stale exit is one where the connection is already mapped to a
						// different unit. Only this unit's possessor entries, nameplate and
						// receiver are cleared, and the manager's OnExitPossession is skipped, so
						// the newer possession stays intact.
						if (IsStaleTransformExit(num3, unit))
						{
							Debug.Log((object)$"[Caldalin] PossessionSync OnExit: 忽略过期退出（已接手新单位）exitUnit={unit.InstanceId} cid={num3}");
							Dictionary<int, uint> unitPossessor = UnitPossessor;
							bool lockTaken = false;
							try
							{
								Monitor.Enter(unitPossessor, ref lockTaken);
								UnitPossessor.Remove(unit.InstanceId);
							}
							finally
							{
								if (lockTaken)
								{
									Monitor.Exit(unitPossessor);
								}
							}
							// UnitPossessor may be keyed by either the local or the remote id, so
							// both entries are removed.
							if (unit.RemoteInstanceId != 0)
							{
								unitPossessor = UnitPossessor;
								lockTaken = false;
								try
								{
									Monitor.Enter(unitPossessor, ref lockTaken);
									UnitPossessor.Remove(unit.RemoteInstanceId);
								}
								finally
								{
									if (lockTaken)
									{
										Monitor.Exit(unitPossessor);
									}
								}
							}
							PossessionNameOverhead.ClearPossessor(unit);
							RemovePossessionTransformReceiver(unit);
							result = false;
						}
						else
						{
							// A client that is not the server restores its replica before the
							// manager runs its exit logic on the unit.
							if (BoltNetwork.IsClient && !BoltNetwork.IsServer)
							{
								RestoreClientReplicaAfterPossession(unit);
							}
							networkUnitsManager.OnExitPossession(unit);
							// The host restores AI, cavalry state and linked possession. A listen
							// host, which is also a client, additionally calls OnExitPossession on
							// the possessor's network unit and restores transform sync when a
							// possessor id is known.
							if (BoltNetwork.IsServer)
							{
								RestoreHostAiAfterPossession(unit);
								CavalryPossessionPatches.RestoreAfterPossession(unit);
								LinkedPossessionSync.EndHost(unit);
								if (BoltNetwork.IsClient && num3 != 0)
								{
									PossessedNetworkUnit possessedNetworkUnit2 = FindPossessedNetworkUnitByConnection(raisedBy2);
									if ((UnityEngine.Object)(object)possessedNetworkUnit2 != (UnityEngine.Object)null)
									{
										possessedNetworkUnit2.OnExitPossession(unit);
									}
									RestoreHostUnitTransformSync(unit);
								}
							}
							// This branch is taken on a client that is not the server, on the
							// host's own exit, and on any peer that is both server and client. The
							// else branch is therefore reached only on a peer that is not a
							// client, for an exit that is not the host's own.
							if ((BoltNetwork.IsClient && !BoltNetwork.IsServer) || flag2 || (BoltNetwork.IsServer && BoltNetwork.IsClient))
							{
								PossessionNameOverhead.ClearPossessor(unit);
								RemovePossessionTransformReceiver(unit);
								// Removes the host-side observer of this unit's transform, which
								// only this branch does.
								PossessedUnitTransformSync.RemoveHostPossessionObserver(unit.InstanceId);
								ClearPossessionMaps(num3, unit.InstanceId);
								if (BoltNetwork.IsServer)
								{
									// The host relays the exit so every client also clears its
									// maps and nameplate for the unit.
									BroadcastExitToClients(unit.InstanceId, num3);
								}
								if (flag2)
								{
									Debug.Log((object)$"[Caldalin] PossessionSync: 主机已处理自己的退出附身 unit={unit.InstanceId} cid={num3}");
								}
								result = false;
							}
							else
							{
								if (!BoltNetwork.IsClient)
								{
									// On a server that is not also a client, the possessor's
									// network unit, transform sync and AI are restored here, after
									// the manager's exit call.
									PossessedNetworkUnit possessedNetworkUnit3 = FindPossessedNetworkUnitByConnection(raisedBy2);
									if ((UnityEngine.Object)(object)possessedNetworkUnit3 != (UnityEngine.Object)null)
									{
										possessedNetworkUnit3.OnExitPossession(unit);
									}
									RestoreHostUnitTransformSync(unit);
									RestoreHostAiAfterPossession(unit);
									Debug.Log((object)$"[Caldalin] PossessionSync: 主机已处理客户端退出附身 unit={unit.InstanceId} cid={num3}");
								}
								PossessionNameOverhead.ClearPossessor(unit);
								RemovePossessionTransformReceiver(unit);
								ClearPossessionMaps(num3, unit.InstanceId);
								if (BoltNetwork.IsServer)
								{
									BroadcastExitToClients(unit.InstanceId, num3);
								}
								result = false;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Debug.LogWarning((object)("[Caldalin] PossessionSync OnExit 异常: " + ex.Message));
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Tries sources in order: the sender on the server, then the binary id, then a nonzero
		/// sender id, then the unit's recorded possessor in UnitPossessor, and finally 0. For
		/// example, a client receiving a relayed exit with binary id 3 returns 3.
		/// </summary>
		private static uint ResolveExitPossessorCid(UnitExitPossessionEvent exitEvent, Unit unit, BoltConnection raisedBy, bool hasBinaryPossessorCid, uint possessorCidFromBinary)
		{
			if (BoltNetwork.IsServer && raisedBy != null)
			{
				return raisedBy.ConnectionId;
			}
			if (hasBinaryPossessorCid)
			{
				return possessorCidFromBinary;
			}
			uint num = raisedBy?.ConnectionId ?? 0;
			if (num != 0)
			{
				return num;
			}
			lock (UnitPossessor)
			{
				if ((UnityEngine.Object)(object)unit != (UnityEngine.Object)null && UnitPossessor.TryGetValue(unit.InstanceId, out var value))
				{
					return value;
				}
			}
			return 0u;
		}

		/// <summary>
		/// The unit's possessor entry is always removed, but the connection's entry is removed only
		/// if it still points at this unit. For example, with connection 4 mapped to unit 90,
		/// clearing (4, 77) leaves 4 → 90 in place.
		/// </summary>
		private static void ClearPossessionMaps(uint connectionId, int unitInstanceId)
		{
			Dictionary<int, uint> unitPossessor = UnitPossessor;
			bool lockTaken = false;
			try
			{
				Monitor.Enter(unitPossessor, ref lockTaken);
				UnitPossessor.Remove(unitInstanceId);
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(unitPossessor);
				}
			}
			Dictionary<uint, int> connectionPossessedUnit = ConnectionPossessedUnit;
			lockTaken = false;
			try
			{
				Monitor.Enter(connectionPossessedUnit, ref lockTaken);
				if (ConnectionPossessedUnit.TryGetValue(connectionId, out var value) && value == unitInstanceId)
				{
					ConnectionPossessedUnit.Remove(connectionId);
				}
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(connectionPossessedUnit);
				}
			}
		}

		/// <summary>
		/// Returns true only when the connection has a nonzero mapped unit that matches neither the
		/// exiting unit's local id nor its nonzero remote id. For example, cid 2 mapped to 50 with
		/// an exiting unit of id 40 and remote id 0 gives true. For cid 0 on the server, a nonzero
		/// recorded possessor for the unit makes the exit not stale.
		/// </summary>
		private static bool IsStaleTransformExit(uint cid, Unit exitingUnit)
		{
			if ((UnityEngine.Object)(object)exitingUnit == (UnityEngine.Object)null)
			{
				return false;
			}
			int instanceId = exitingUnit.InstanceId;
			int remoteInstanceId = exitingUnit.RemoteInstanceId;
			lock (ConnectionPossessedUnit)
			{
				if (!ConnectionPossessedUnit.TryGetValue(cid, out var value) || value == 0)
				{
					return false;
				}
				if (value == instanceId)
				{
					return false;
				}
				if (remoteInstanceId != 0 && value == remoteInstanceId)
				{
					return false;
				}
				if (cid == 0 && BoltNetwork.IsServer)
				{
					lock (UnitPossessor)
					{
						if (UnitPossessor.TryGetValue(instanceId, out var value2) && value2 != 0)
						{
							return false;
						}
					}
				}
				return true;
			}
		}

		/// <summary>
		/// Matches a nonzero mapped id against the unit's instance id, or against its remote id
		/// when that is nonzero; a null unit or a mapped id of 0 never matches.
		/// </summary>
		private static bool IdsReferToSameUnit(int mappedId, Unit unit)
		{
			if ((UnityEngine.Object)(object)unit == (UnityEngine.Object)null || mappedId == 0)
			{
				return false;
			}
			if (mappedId != unit.InstanceId)
			{
				return unit.RemoteInstanceId != 0 && mappedId == unit.RemoteInstanceId;
			}
			return true;
		}

		/// <summary>
		/// Rebuilds the cache from scratch from every possessed-unit entity. On the server, the
		/// entity this peer owns is the host's own unit; on a client, owned entities are skipped.
		/// Other entities are keyed under both their Source and their Controller connection ids,
		/// the Controller write coming second. On a client, an entity with no source or with the
		/// server as its source counts as the host's.
		/// </summary>
		private static void RefreshPnuCache()
		{
			PnuByConnection.Clear();
			CachedHostPnu = null;
			if (!BoltNetwork.IsRunning)
			{
				return;
			}
			foreach (BoltEntity entity in BoltNetwork.Entities)
			{
				if (!((UnityEngine.Object)(object)entity == (UnityEngine.Object)null) && entity.StateIs<IPossessedUnitState>())
				{
					PossessedNetworkUnit component = ((Component)entity).GetComponent<PossessedNetworkUnit>();
					if (!((UnityEngine.Object)(object)component == (UnityEngine.Object)null))
					{
						if (entity.IsOwner)
						{
							if (BoltNetwork.IsServer)
							{
								CachedHostPnu = component;
							}
							continue;
						}
						if (entity.Source != null)
						{
							PnuByConnection[entity.Source.ConnectionId] = component;
						}
						if (entity.Controller != null)
						{
							PnuByConnection[entity.Controller.ConnectionId] = component;
						}
						if (BoltNetwork.IsClient && (entity.Source == null || entity.Source == BoltNetwork.Server))
						{
							CachedHostPnu = component;
						}
					}
				}
			}
		}

		/// <summary>
		/// The cache is refreshed at most every 0.25 s of unscaled time. A null connection, or the
		/// server connection on a client, asks for the host's unit. A miss forces one immediate
		/// refresh and pushes the expiry forward.
		/// </summary>
		private static PossessedNetworkUnit FindPossessedNetworkUnitByConnection(BoltConnection conn)
		{
			if (!BoltNetwork.IsRunning)
			{
				return null;
			}
			float unscaledTime = Time.unscaledTime;
			if (unscaledTime >= PnuCacheUntil)
			{
				RefreshPnuCache();
				PnuCacheUntil = unscaledTime + 0.25f;
			}
			if (conn == null || (BoltNetwork.IsClient && BoltNetwork.Server != null && conn == BoltNetwork.Server))
			{
				if ((UnityEngine.Object)(object)CachedHostPnu != (UnityEngine.Object)null)
				{
					return CachedHostPnu;
				}
				// A second refresh is done because the timed refresh above may have been skipped
				// while the host's entity had not yet appeared.
				RefreshPnuCache();
				if ((UnityEngine.Object)(object)CachedHostPnu != (UnityEngine.Object)null)
				{
					return CachedHostPnu;
				}
				if (BoltNetwork.IsClient && BoltNetwork.Server != null && PnuByConnection.TryGetValue(BoltNetwork.Server.ConnectionId, out var value) && (UnityEngine.Object)(object)value != (UnityEngine.Object)null)
				{
					return value;
				}
				return CachedHostPnu;
			}
			if (PnuByConnection.TryGetValue(conn.ConnectionId, out var value2) && (UnityEngine.Object)(object)value2 != (UnityEngine.Object)null)
			{
				return value2;
			}
			RefreshPnuCache();
			PnuCacheUntil = unscaledTime + 0.25f;
			PnuByConnection.TryGetValue(conn.ConnectionId, out value2);
			return value2;
		}

		private static void PatchPossessGuard()
		{
			// OnEnterPossession is non-public, so it is found by reflection; if it is absent, no
			// guard is installed.
			MethodInfo method = typeof(PossessedNetworkUnitController).GetMethod("OnEnterPossession", BindingFlags.Instance | BindingFlags.NonPublic);
			if (!(method != null))
			{
				return;
			}
			_harmony.Patch(method, new HarmonyMethod(typeof(PossessionSync), "GuardOnEnterPossession"));
			Debug.Log((object)"[Caldalin] PossessionSync: 已 Patch Guard OnEnterPossession");
		}

		private static void PatchPlayerInfoEvent()
		{
			// Adds a postfix to the listener's PlayerInfoEvent overload so every received
			// PlayerInfoEvent can update the name table.
			MethodInfo methodInfo = AccessTools.Method(typeof(GlobalEventListener), "OnEvent", new Type[1] { typeof(PlayerInfoEvent) });
			if (methodInfo != null)
			{
				_harmony.Patch(methodInfo, null, new HarmonyMethod(typeof(PossessionSync), "OnPlayerInfoEventPostfix"));
				Debug.Log((object)"[Caldalin] PossessionSync: 已 Patch OnEvent(PlayerInfoEvent) 记录玩家名称");
			}
		}

		/// <summary>
		/// Records the sender's display name and, on the server, relays a new or changed name to
		/// everyone else and sends the joining peer the current player list.
		/// </summary>
		private static void OnPlayerInfoEventPostfix(PlayerInfoEvent evnt)
		{
			if ((object)evnt == null)
			{
				return;
			}
			int frameCount = Time.frameCount;
			// The same event object seen again in the same frame is ignored, so one event is
			// processed at most once per frame.
			if ((object)_postfixOnceEvent == (object)evnt && _postfixOnceFrame == frameCount)
			{
				return;
			}
			_postfixOnceEvent = evnt;
			_postfixOnceFrame = frameCount;
			try
			{
				// Events whose first four bytes equal any listed tag are control messages and are
				// skipped; the tag written by SendIdSyncTo is in this list.
				if (((Event)(object)evnt).BinaryData != null && ((Event)(object)evnt).BinaryData.Length >= 4)
				{
					switch (BitConverter.ToUInt32(((Event)(object)evnt).BinaryData, 0))
					{
					case 3405643777u:
					case 3405643778u:
					case 3405643779u:
					case 3405643780u:
					case 3405643781u:
					case 3405643784u:
					case 3405643785u:
					case 3405643786u:
					case 3405643787u:
					case 3405643788u:
					case 3405643790u:
						return;
					}
				}
				// The id comes from the sender. For a client's own event, it comes from the id the
				// server gave this client, with the server link's id as a fallback.
				uint num = 0u;
				if (((Event)(object)evnt).RaisedBy != null)
				{
					num = ((Event)(object)evnt).RaisedBy.ConnectionId;
				}
				else if (BoltNetwork.IsClient && ((Event)(object)evnt).FromSelf)
				{
					num = GetMyServerConnectionId();
					if (num == 0)
					{
						BoltConnection boltConnection = BoltNetwork.Server ?? BoltNetwork.Connections?.FirstOrDefault();
						if (boltConnection != null)
						{
							num = boltConnection.ConnectionId;
						}
					}
				}
				string text = evnt.PlayerName;
				bool flag = false;
				// Non-server peers receive relayed names in the form "name|id", which name a
				// player other than the sender. For example, "Alpha|3" gives name Alpha for id 3.
				// Exactly two parts with a numeric second part are required.
				if (!BoltNetwork.IsServer && !string.IsNullOrEmpty(text) && text.Contains("|"))
				{
					string[] array = text.Split('|');
					if (array.Length == 2 && uint.TryParse(array[1], out var result))
					{
						text = array[0];
						num = result;
						flag = true;
					}
				}
				// A parsed relay may carry id 0 (the host), which the flag lets through. Reserved
				// control names and empty names are never stored.
				if ((num != 0 || flag) && !(text == "ID_SYNC") && !(text == "PLAYER_ROSTER") && !(text == "ROOM_LOCKED") && !(text == "ROOM_MODE") && !(text == "BUDGET_SYNC") && !(text == "CAMP_STATE") && !string.IsNullOrEmpty(text))
				{
					// The server always keys the name by the real sender, whatever the name text
					// contains.
					if (BoltNetwork.IsServer && ((Event)(object)evnt).RaisedBy != null)
					{
						num = ((Event)(object)evnt).RaisedBy.ConnectionId;
					}
					bool flag2 = !string.Equals(GetPlayerNameFromEvent(num), text, StringComparison.Ordinal);
					SetPlayerNameFromEvent(num, text);
					if (flag2)
					{
						Debug.Log((object)$"[Caldalin] PlayerInfoEvent: 记录玩家名称 connectionId={num} -> name={text}");
					}
					// Only a new or changed name makes the server send an id sync, relay "name|id"
					// to every other non-excluded connection, send the sender the existing
					// players, and rebroadcast the roster.
					if ((BoltNetwork.IsServer && num != 0 && ((Event)(object)evnt).RaisedBy != null) && flag2)
					{
						SendIdSyncTo(((Event)(object)evnt).RaisedBy, num);
						if (BoltNetwork.Connections != null)
						{
							foreach (BoltConnection connection in BoltNetwork.Connections)
							{
								if (connection != null && !ExcludedConnectionIds.Contains(connection.ConnectionId) && connection.ConnectionId != num)
								{
									PlayerInfoEvent obj = PlayerInfoEvent.Create(connection, ReliabilityModes.ReliableOrdered);
									if (obj != null)
									{
										obj.PlayerName = $"{text}|{num}";
										obj.MultiplayerPlatform = evnt.MultiplayerPlatform;
										((Event)(object)obj).BinaryData = new byte[0];
										((Event)(object)obj).Send();
									}
								}
							}
						}
						SendExistingPlayersTo(((Event)(object)evnt).RaisedBy, num);
						BroadcastPlayerRoster();
					}
				}
			}
			catch (Exception ex)
			{
				Debug.LogWarning((object)("[Caldalin] OnPlayerInfoEventPostfix 异常: " + ex.Message));
			}
		}

		/// <summary>
		/// Returns 0 when Bolt is not running or this peer is the server; otherwise it returns the
		/// first connection's id, or 0 when there is none.
		/// </summary>
		private static uint SelfConnectionId()
		{
			if (!BoltNetwork.IsRunning)
			{
				return 0u;
			}
			if (BoltNetwork.IsServer)
			{
				return 0u;
			}
			return (BoltNetwork.Connections?.FirstOrDefault()?.ConnectionId).GetValueOrDefault();
		}

		public static bool UnitHasNameplateGameObject(Unit unit)
		{
			if ((UnityEngine.Object)(object)unit == (UnityEngine.Object)null)
			{
				return false;
			}
			return PossessionNameOverhead.HasNameplateForUnit(unit.InstanceId);
		}

		/// <summary>
		/// Ignores the nameplate registry and checks UnitPossessor instead: an unrecorded unit
		/// gives false, and a recorded possessor gives true unless it equals excludeConnectionId.
		/// </summary>
		public static bool UnitAlreadyHasNameplate(Unit unit, uint excludeConnectionId)
		{
			if ((UnityEngine.Object)(object)unit == (UnityEngine.Object)null)
			{
				return false;
			}
			lock (UnitPossessor)
			{
				if (!UnitPossessor.TryGetValue(unit.InstanceId, out var value))
				{
					return false;
				}
				return value != excludeConnectionId;
			}
		}

		/// <summary>
		/// Returns null for an unknown id; the read happens under the table's lock.
		/// </summary>
		public static string GetPlayerNameFromEvent(uint connectionId)
		{
			lock (ConnectionIdToPlayerName)
			{
				if (ConnectionIdToPlayerName.TryGetValue(connectionId, out var value))
				{
					return value;
				}
			}
			return null;
		}

		/// <summary>
		/// Id 0 for the host is always included. The server adds live, nonzero, non-excluded
		/// connection ids and keeps whatever it collected if enumeration throws. A client adds
		/// every id that has a known name, plus its own server-side id. The result is sorted
		/// ascending without duplicates.
		/// </summary>
		public static List<uint> GetKnownPlayerConnectionIds()
		{
			HashSet<uint> hashSet = new HashSet<uint> { 0u };
			if (BoltNetwork.IsServer)
			{
				try
				{
					if (BoltNetwork.Connections != null)
					{
						foreach (BoltConnection connection in BoltNetwork.Connections)
						{
							if (connection != null)
							{
								uint connectionId = connection.ConnectionId;
								if (connectionId != 0 && !ExcludedConnectionIds.Contains(connectionId))
								{
									hashSet.Add(connectionId);
								}
							}
						}
					}
				}
				catch
				{
				}
			}
			else
			{
				lock (ConnectionIdToPlayerName)
				{
					foreach (uint key in ConnectionIdToPlayerName.Keys)
					{
						hashSet.Add(key);
					}
				}
				uint myServerConnectionId = GetMyServerConnectionId();
				if (myServerConnectionId != 0)
				{
					hashSet.Add(myServerConnectionId);
				}
			}
			List<uint> list = new List<uint>(hashSet);
			list.Sort();
			return list;
		}

		/// <summary>
		/// Sends "name|sourceId" with empty BinaryData, so the receiver's four-byte tag check
		/// cannot match and the name-parsing path handles it. Names in the listed reserved set are
		/// never sent.
		/// </summary>
		private static void SendEncodedPlayerName(BoltConnection dest, uint sourceId, string playerName)
		{
			if (dest == null || string.IsNullOrEmpty(playerName))
			{
				return;
			}
			switch (playerName)
			{
			case "ID_SYNC":
			case "PLAYER_ROSTER":
			case "ROOM_MODE":
			case "BUDGET_SYNC":
			case "CAMP_STATE":
				return;
			}
			try
			{
				PlayerInfoEvent obj = PlayerInfoEvent.Create(dest, ReliabilityModes.ReliableOrdered);
				if (obj != null)
				{
					obj.PlayerName = $"{playerName}|{sourceId}";
					((Event)(object)obj).BinaryData = new byte[0];
					((Event)(object)obj).Send();
				}
			}
			catch (Exception ex)
			{
				Debug.LogWarning((object)("[Caldalin] 发送玩家名单失败: " + ex.Message));
			}
		}

		/// <summary>
		/// Sends the host's name first, using a localized default when it is unset, then every
		/// stored name, then live connections that have no stored name under a default built from
		/// the id. The set seeded with 0, exceptId and dest skips the host's second copy, the
		/// excepted and destination ids, and ids already sent in the first pass. Names are copied
		/// under the lock and sent outside it.
		/// </summary>
		internal static void SendExistingPlayersTo(BoltConnection dest, uint exceptId)
		{
			if (!BoltNetwork.IsServer || dest == null)
			{
				return;
			}
			string text = GetPlayerNameFromEvent(0u);
			if (string.IsNullOrEmpty(text))
			{
				text = ModL10n.T("host");
			}
			SendEncodedPlayerName(dest, 0u, text);
			HashSet<uint> hashSet = new HashSet<uint> { 0u, exceptId, dest.ConnectionId };
			List<KeyValuePair<uint, string>> list = new List<KeyValuePair<uint, string>>();
			lock (ConnectionIdToPlayerName)
			{
				foreach (KeyValuePair<uint, string> item in ConnectionIdToPlayerName)
				{
					list.Add(item);
				}
			}
			foreach (KeyValuePair<uint, string> item2 in list)
			{
				if (!ExcludedConnectionIds.Contains(item2.Key) && hashSet.Add(item2.Key))
				{
					SendEncodedPlayerName(dest, item2.Key, item2.Value);
				}
			}
			if (BoltNetwork.Connections == null)
			{
				return;
			}
			foreach (BoltConnection connection in BoltNetwork.Connections)
			{
				if (connection != null && !ExcludedConnectionIds.Contains(connection.ConnectionId) && hashSet.Add(connection.ConnectionId))
				{
					string text2 = GetPlayerNameFromEvent(connection.ConnectionId);
					if (string.IsNullOrEmpty(text2))
					{
						text2 = $"玩家{connection.ConnectionId}";
					}
					SendEncodedPlayerName(dest, connection.ConnectionId, text2);
				}
			}
		}

		/// <summary>
		/// A reconnecting id is taken off the excluded list and given a default name if it has
		/// none. The roster broadcast goes through the coroutine runner when one exists and is sent
		/// immediately otherwise.
		/// </summary>
		internal static void OnClientConnected(BoltConnection connection)
		{
			if (!BoltNetwork.IsServer || connection == null)
			{
				return;
			}
			uint connectionId = connection.ConnectionId;
			ExcludedConnectionIds.Remove(connectionId);
			if (string.IsNullOrEmpty(GetPlayerNameFromEvent(connectionId)))
			{
				SetPlayerNameFromEvent(connectionId, $"玩家{connectionId}");
			}
			EnsureHostNameRecorded();
			SendIdSyncTo(connection, connectionId);
			GameModeSwitchPatches.CoroutineRunner coroutineRunner = GameModeSwitchPatches.GetCoroutineRunner();
			if ((UnityEngine.Object)(object)coroutineRunner != (UnityEngine.Object)null)
			{
				coroutineRunner.StartCoroutine(DelayedBroadcastPlayerRoster());
			}
			else
			{
				BroadcastPlayerRoster();
			}
		}

		/// <summary>
		/// Id 0 is ignored. The id is excluded and its name and team mapping are removed, so later
		/// roster sends skip it; the server then rebroadcasts the roster.
		/// </summary>
		internal static void OnClientDisconnected(uint connectionId)
		{
			if (connectionId != 0)
			{
				ExcludedConnectionIds.Add(connectionId);
				lock (ConnectionIdToPlayerName)
				{
					ConnectionIdToPlayerName.Remove(connectionId);
				}
				PlayerTeamMapping.UnregisterPlayer(connectionId);
				if (BoltNetwork.IsServer)
				{
					_lastRosterSent = 0f;
					BroadcastPlayerRoster();
				}
			}
		}

		/// <summary>
		/// Does the same removal as a disconnect but sends no roster broadcast.
		/// </summary>
		internal static void MarkConnectionExcluded(uint connectionId)
		{
			if (connectionId != 0)
			{
				ExcludedConnectionIds.Add(connectionId);
				lock (ConnectionIdToPlayerName)
				{
					ConnectionIdToPlayerName.Remove(connectionId);
				}
				PlayerTeamMapping.UnregisterPlayer(connectionId);
			}
		}

		/// <summary>
		/// Empty or reserved names do not replace a stored name, and an id with no name gets a
		/// default. The roster is rebroadcast only when the stored name changed or a default was
		/// assigned.
		/// </summary>
		internal static void OnClientIdentityReceived(BoltConnection connection, string playerName)
		{
			if (!BoltNetwork.IsServer || connection == null)
			{
				return;
			}
			uint connectionId = connection.ConnectionId;
			if (connectionId != 0)
			{
				ExcludedConnectionIds.Remove(connectionId);
				bool flag = false;
				if (!string.IsNullOrEmpty(playerName) && !IsReservedPlayerName(playerName))
				{
					flag = !string.Equals(GetPlayerNameFromEvent(connectionId), playerName, StringComparison.Ordinal);
					SetPlayerNameFromEvent(connectionId, playerName);
				}
				else if (string.IsNullOrEmpty(GetPlayerNameFromEvent(connectionId)))
				{
					SetPlayerNameFromEvent(connectionId, $"玩家{connectionId}");
					flag = true;
				}
				SendIdSyncTo(connection, connectionId);
				if (flag)
				{
					BroadcastPlayerRoster();
				}
			}
		}

		/// <summary>
		/// Repeats for the same id within 1.5 s of realtime are dropped, while a different id
		/// always goes out. For example, id 3 sent at 10.0 s is skipped at 11.0 s and sent again at
		/// 11.6 s. The payload is eight bytes: the control tag, then the connection id.
		/// </summary>
		internal static void SendIdSyncTo(BoltConnection dest, uint connectionId)
		{
			if (!BoltNetwork.IsServer || dest == null || connectionId == 0)
			{
				return;
			}
			float realtimeSinceStartup = Time.realtimeSinceStartup;
			if (_lastIdSyncId == connectionId && realtimeSinceStartup - _lastIdSyncAt < 1.5f)
			{
				return;
			}
			_lastIdSyncId = connectionId;
			_lastIdSyncAt = realtimeSinceStartup;
			try
			{
				PlayerInfoEvent playerInfoEvent = PlayerInfoEvent.Create(dest, ReliabilityModes.ReliableOrdered);
				if (playerInfoEvent != null)
				{
					byte[] array = new byte[8];
					BitConverter.GetBytes(3405643779u).CopyTo(array, 0);
					BitConverter.GetBytes(connectionId).CopyTo(array, 4);
					((Event)(object)playerInfoEvent).BinaryData = array;
					playerInfoEvent.PlayerName = "ID_SYNC";
					((Event)(object)playerInfoEvent).Send();
					Debug.Log((object)$"[Caldalin] 已向客机发送真实 ConnectionId={connectionId}");
				}
			}
			catch (Exception ex)
			{
				Debug.LogWarning((object)("[Caldalin] 发送 ID 回执失败: " + ex.Message));
			}
		}
	}
}
