/*
 * Reads and writes properties of the current Bolt matchmaking session. It looks in the session's
 * protocol token first and its Photon property dictionary second. Only the server can push token
 * changes back through UpdateSession. It can also find a listed session by host name or id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Bolt;
using Photon.Bolt.Matchmaking;
using Photon.Bolt.Utils;
using UdpKit;
using UdpKit.Platform.Photon;
using UnityEngine;

namespace Caldalin
{
    internal static class RoomProps
    {
        public static PhotonSession CurrentSession
        {
            get { return BoltMatchmaking.CurrentSession as PhotonSession; }
        }

        public static PhotonRoomProperties CurrentToken()
        {
            UdpSession s = BoltMatchmaking.CurrentSession;
            // Null when there is no session or the token is not room properties.
            return (s == null ? null : s.GetProtocolToken()) as PhotonRoomProperties;
        }

        public static string ReadString(object source, string key)
        {
            if (source == null || string.IsNullOrEmpty(key)) return null;
            object raw = null;
            PhotonRoomProperties tok = source as PhotonRoomProperties;
            if (tok != null) raw = tok[key];
            else
            {
                IDictionary d = source as IDictionary;
                // Dictionaries are checked with Contains first, and any value found is returned
                // through ToString.
                if (d != null && d.Contains(key)) raw = d[key];
            }
            return raw == null ? null : raw.ToString();
        }

        public static string Get(string key)
        {
            UdpSession s = BoltMatchmaking.CurrentSession;
            if (s == null) return null;
            string v = ReadString(s.GetProtocolToken(), key);
            // A null or empty token value falls through to the session's Properties.
            if (!string.IsNullOrEmpty(v)) return v;
            PhotonSession ps = s as PhotonSession;
            return ps == null ? null : ReadString(ps.Properties, key);
        }

        public static bool Update(Action<PhotonRoomProperties> change)
        {
            PhotonRoomProperties tok = CurrentToken();
            // Clients, and sessions without a token, get false, and change is never invoked.
            if (!BoltNetwork.IsServer || tok == null) return false;
            change(tok);
            BoltMatchmaking.UpdateSession(tok);
            return true;
        }

        public static PhotonSession FindListed(string hostName)
        {
            foreach (KeyValuePair<Guid, UdpSession> kv in BoltNetwork.SessionList)
            {
                PhotonSession ps = kv.Value as PhotonSession;
                if (ps == null) continue;
                // Matches either the host name or the string form of the session Guid; the first
                // match in list order wins.
                if (ps.HostName != hostName && ps.Id.ToString() != hostName) continue;
                return ps;
            }
            return null;
        }

        public static void Set(string key, object value)
        {
            // The bool from Update is ignored, so on a client this does nothing and reports
            // nothing.
            Update(p => p.AddRoomProperty(key, value, true));
        }
    }
}
