/*
 * Makes a hosted room reachable only by join code. A Harmony postfix on
 * GlobalEventListener.SessionCreatedOrUpdated and a repeating coroutine both call
 * ForceHostRoomIsPublicFalse. On a running Bolt server, that method reads the current Photon
 * session's room-properties token and metadata by reflection, then sets IsVisible to true and
 * HostRoomIsPublic to false. It sends the token back through UpdateProperties only when one of
 * these values changed. A lookup that finds nothing skips its step without error, so either path
 * can run alone.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Photon.Bolt;
using Photon.Bolt.Matchmaking;
using UdpKit;

namespace Caldalin
{
    /// <summary>
    /// 设置房间只能通过暗号（JoinCode）加入的补丁
    /// </summary>
    internal static class FriendOnlyRoomPatches
    {
        /// <summary>
        /// 应用好友房间相关补丁
        /// </summary>
        public static void ApplyPatches()
        {
            // The Harmony id groups the patches this instance applies.
            var harmony = new Harmony("Caldalin.FriendOnlyRoom");

            // Patch GlobalEventListener.SessionCreatedOrUpdated (host created room)
            var sessionCreatedMethod = AccessTools.Method(typeof(GlobalEventListener), "SessionCreatedOrUpdated");
            // AccessTools.Method returns null when the method is missing, and then the postfix is
            // not installed.
            if (sessionCreatedMethod != null)
            {
                var postfix = new HarmonyMethod(typeof(FriendOnlyRoomPatches), nameof(SessionCreatedOrUpdatedPostfix));
                harmony.Patch(sessionCreatedMethod, postfix: postfix);
                Debug.Log("[Caldalin] 已Patch GlobalEventListener.SessionCreatedOrUpdated (强制暗号房间)");
            }

            // Start coroutine to periodically force HostRoomIsPublic = false (as backup)
            var coroutineRunner = Type.GetType("Caldalin.GameModeSwitchPatches+CoroutineRunner, Caldalin");
            // The name uses the nested-type form "Outer+Inner, Assembly". If it does not resolve,
            // no coroutine starts and only the postfix applies the setting.
            if (coroutineRunner != null)
            {
                var instanceProp = coroutineRunner.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
                if (instanceProp != null)
                {
                    var instance = instanceProp.GetValue(null);
                    if (instance != null)
                    {
                        // The IEnumerator overload is picked explicitly because StartCoroutine
                        // also has string-based overloads.
                        var startCoroutineMethod = typeof(MonoBehaviour).GetMethod("StartCoroutine", new Type[] { typeof(System.Collections.IEnumerator) });
                        if (startCoroutineMethod != null)
                        {
                            // Creating the iterator runs none of its body; Unity advances it on
                            // the runner's instance.
                            startCoroutineMethod.Invoke(instance, new object[] { PeriodicForceHostRoomIsPublicFalse() });
                            Debug.Log("[Caldalin] 已启动定期强制设置 HostRoomIsPublic = false 的协程");
                        }
                    }
                }
            }

            Debug.Log("[Caldalin] FriendOnlyRoomPatches 补丁应用完成");
        }

        // Force room to be invite-only (使用暗号加入) after creation
        static void SessionCreatedOrUpdatedPostfix()
        {
            ForceHostRoomIsPublicFalse();
        }

        // Force HostRoomIsPublic to false (so room is only accessible via 暗号/JoinCode)
        static void ForceHostRoomIsPublicFalse()
        {
            // Only a host with a running network edits the session, so clients return here.
            if (!BoltNetwork.IsServer || !BoltNetwork.IsRunning)
                return;

            try
            {
                var session = BoltMatchmaking.CurrentSession;
                if (session == null)
                    return;

                var sessionType = session.GetType();
                // Types are matched by name string, so a renamed or different session type is left
                // unchanged.
                if (sessionType.Name != "PhotonSession")
                    return;

                var getProtocolTokenMethod = sessionType.GetMethod("GetProtocolToken");
                if (getProtocolTokenMethod == null)
                    return;

                var protocolToken = getProtocolTokenMethod.Invoke(session, null);
                if (protocolToken == null)
                    return;

                var tokenType = protocolToken.GetType();
                if (tokenType.Name != "PhotonRoomProperties")
                    return;

                // Tracking changes avoids calling UpdateProperties every 2 seconds when the room
                // is already in the wanted state.
                bool updated = false;

                // Force IsVisible = true to create Photon room (but HostRoomIsPublic = false means invite-only)
                var isVisibleProp = tokenType.GetProperty("IsVisible");
                if (isVisibleProp != null && isVisibleProp.CanWrite)
                {
                    // The bool cast throws if the property has another type; the catch below logs
                    // it.
                    if (!(bool)isVisibleProp.GetValue(protocolToken))
                    {
                        isVisibleProp.SetValue(protocolToken, true);
                        updated = true;
                    }
                }

                // Force HostRoomIsPublic = false
                var metadataProp = sessionType.GetProperty("Metadata");
                if (metadataProp != null)
                {
                    var metadata = metadataProp.GetValue(session);
                    if (metadata != null)
                    {
                        var hostRoomIsPublicProp = metadata.GetType().GetProperty("HostRoomIsPublic");
                        if (hostRoomIsPublicProp != null && hostRoomIsPublicProp.CanWrite)
                        {
                            bool currentValue = (bool)hostRoomIsPublicProp.GetValue(metadata);
                            if (currentValue)
                            {
                                hostRoomIsPublicProp.SetValue(metadata, false);
                                updated = true;
                                Debug.Log("[Caldalin] FriendOnlyRoomPatches: 已强制设置 HostRoomIsPublic = false（必须使用暗号/JoinCode加入）");
                            }
                        }
                    }
                }

                // A metadata change also sets this flag, so either change causes the token to be
                // sent back.
                if (updated)
                {
                    var updatePropsMethod = sessionType.GetMethod("UpdateProperties");
                    if (updatePropsMethod != null)
                        updatePropsMethod.Invoke(session, new object[] { protocolToken });
                }
            }
            catch (Exception e)
            {
                // Any reflection or cast failure becomes a warning. The coroutine keeps running
                // and retries on its next tick.
                Debug.LogWarning($"[Caldalin] FriendOnlyRoomPatches.ForceHostRoomIsPublicFalse 错误: {e.Message}");
            }
        }

        // Periodically force HostRoomIsPublic = false (backup to the Harmony patches)
        private static System.Collections.IEnumerator PeriodicForceHostRoomIsPublicFalse()
        {
            int checkCount = 0;
            while (true)
            {
                // The wait comes first, so the first check happens 2 seconds after start.
                yield return new WaitForSeconds(2.0f); // Check every 2 seconds
                checkCount++;

                if (BoltNetwork.IsServer)
                {
                    // The counter still increments while not hosting, so the logged numbers count
                    // ticks, not checks that ran.
                    if (BoltNetwork.IsRunning)
                    {
                        ForceHostRoomIsPublicFalse();
                        // 15 ticks of 2 seconds give one log line every 30 seconds, at counts 15,
                        // 30, 45 and so on.
                        if (checkCount % 15 == 0) // Log every 30 seconds
                            Debug.Log($"[Caldalin] FriendOnlyRoomPatches: 定期检查 HostRoomIsPublic (检查 #{checkCount})");
                    }
                }
            }
        }
    }
}
