// Stand-in for Photon Bolt's UdpKit transport layer (bolt.dll), written for this project: only what the plug-in uses.
// No real network: the socket only keeps the current session and hands host/join requests to the platform.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Bolt;

namespace UdpKit
{
    public enum UdpConnectionType { Unknown, P2P, Relay }
    public enum UdpConnectionDisconnectReason { Unknown, Timeout, Disconnected }
    public enum UdpSessionError { Ok, Failed, GameDoesNotExist, GameClosed, GameFull }

    public struct UdpEndPoint
    {
        public uint Address;
        public ushort Port;
        public UdpEndPoint(uint address, ushort port) { Address = address; Port = port; }
        public override string ToString() => $"{Address >> 24}.{(Address >> 16) & 255}.{(Address >> 8) & 255}.{Address & 255}:{Port}";
    }

    // A bit stream read in the order it was written: each value keeps only the bits asked for
    // (32 for an int, 16 for a short, 1 for a bool), lowest bit first.
    public class UdpPacket
    {
        readonly List<bool> _bits = new List<bool>();
        int _read;
        void Write(uint value, int bits) { for (int i = 0; i < bits; i++) _bits.Add((value >> i & 1) != 0); }
        uint Read(int bits) { uint value = 0; for (int i = 0; i < bits; i++) if (_bits[_read++]) value |= 1u << i; return value; }
        public void WriteBool(bool value) => Write(value ? 1u : 0u, 1);
        public void WriteInt(int value) => WriteInt(value, 32);
        public void WriteInt(int value, int bits) => Write((uint)value, bits);
        public void WriteShort(short value) => Write((ushort)value, 16);
        public void WriteUShort(ushort value) => Write(value, 16);
        public bool ReadBool() => Read(1) != 0;
        public int ReadInt() => ReadInt(32);
        public int ReadInt(int bits) => (int)Read(bits);
        public short ReadShort() => (short)Read(16);
        public ushort ReadUShort() => (ushort)Read(16);
    }

    public abstract class UdpSession
    {
        public Guid Id { get; protected set; } = Guid.NewGuid();
        public string HostName { get; set; }
        public object HostObject { get; set; }
        public int ConnectionsCurrent { get; set; } = 1;
        public abstract int ConnectionsMax { get; set; }
        public abstract IProtocolToken GetProtocolToken();
    }

    public class UdpSessionImpl : UdpSession
    {
        internal int _connectionsMax;
        internal IProtocolToken _token;
        public UdpSessionImpl(string hostName, IProtocolToken token, int connectionsMax) { HostName = hostName; _token = token; _connectionsMax = connectionsMax; }
        public override int ConnectionsMax { get => _connectionsMax; set => _connectionsMax = value; }
        public override IProtocolToken GetProtocolToken() => _token;
        internal void SetToken(IProtocolToken token) => _token = token;
    }

    public class UdpSessionManager
    {
        public UdpSession CurrentSession { get; internal set; }
    }

    // The platform behind the socket. Without a platform set, hosting and joining succeed at once.
    public class UdpPlatform
    {
        public virtual UdpSession CreateSession(string hostName, IProtocolToken token, int connectionsMax) => new UdpSessionImpl(hostName, token, connectionsMax);
        public virtual void SetHostInfo(UdpSession session, Action<bool, UdpSessionError> result) => result?.Invoke(true, UdpSessionError.Ok);
        public virtual void JoinSession(UdpSession session, IProtocolToken token, Action<bool, UdpSessionError> result) => result?.Invoke(true, UdpSessionError.Ok);
        protected virtual IEnumerable<UdpSession> ListSessions() => Array.Empty<UdpSession>();

        // Rebuilds BoltNetwork's session list from what the platform lists.
        internal void SessionListHasChanged()
        {
            BoltNetwork._sessionList.Clear();
            foreach (var s in ListSessions()) BoltNetwork._sessionList[s.Id] = s;
        }
    }

    public class UdpSocket
    {
        internal UdpSessionManager sessionManager = new UdpSessionManager();
        public UdpPlatform platform { get; }
        public UdpSocket(UdpPlatform platform) { this.platform = platform ?? new UdpPlatform(); }

        // Publishes the current session (name and token) through the platform; a success raises SessionCreatedOrUpdated.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetHostInfo(string name, bool dedicated, object tokenObject, byte[] token)
        {
            UdpSession session = sessionManager.CurrentSession;
            if (session == null) return;
            session.HostName = name;
            session.HostObject = tokenObject;
            if (session is UdpSessionImpl impl && tokenObject is IProtocolToken t) impl.SetToken(t);
            platform.SetHostInfo(session, (ok, error) =>
            {
                // Once per change: an update made inside the callback does not raise it again.
                if (!ok || raising || sessionManager.CurrentSession != session) return;
                raising = true;
                try { BoltStandIn.Raise("SessionCreatedOrUpdated", session); } finally { raising = false; }
            });
        }

        static bool raising;
    }
}
