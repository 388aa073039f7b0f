// Stand-in for the Photon realtime client library (Photon3Unity3D), written for this project: only what the plug-in uses.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;

namespace ExitGames.Client.Photon
{
    /// <summary>
    /// Reading an absent key throws in this stub, unlike Photon's Hashtable, which returns null.
    /// </summary>
    public class Hashtable : Dictionary<object, object> { }

    public class OperationResponse
    {
        public int OperationCode { get; set; }
        public short ReturnCode { get; set; }
        public string DebugMessage { get; set; }
    }
}

namespace Photon.Realtime
{
    public class RoomOptions
    {
        public byte MaxPlayers;
        public bool IsOpen = true, IsVisible = true;
        public Hashtable CustomRoomProperties = new Hashtable();
    }

    public class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public Player(int actorNumber, string nickName) { ActorNumber = actorNumber; NickName = nickName; }
    }

    public class Room
    {
        public string Name { get; }
        public int MaxPlayers { get; set; }
        public bool IsOpen { get; set; } = true;
        public bool IsVisible { get; set; } = true;
        public Hashtable CustomProperties { get; } = new Hashtable();
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int PlayerCount => Players.Count;
        public Room(string name, RoomOptions options) { Name = name; Apply(options); }

        public void Apply(RoomOptions options)
        {
            MaxPlayers = options.MaxPlayers; IsOpen = options.IsOpen; IsVisible = options.IsVisible;
            foreach (var kv in options.CustomRoomProperties) CustomProperties[kv.Key] = kv.Value;
        }
    }

    public class LoadBalancingClient
    {
        public Room CurrentRoom { get; set; }
        // The cloud's listed rooms, shared by every client in this process.
        static readonly Dictionary<string, Room> cloudRooms = new Dictionary<string, Room>();
        public Dictionary<string, Room> RoomList => cloudRooms;

        // Key (byte)255 is the room's MaxPlayers; every other key is a custom room property.
        public bool OpSetPropertiesOfRoom(Hashtable propertiesToSet)
        {
            // Properties land in CurrentRoom at once in this stub, unlike Photon, which sends them
            // to the server and updates the room on its reply.
            if (CurrentRoom == null || propertiesToSet == null) return false;
            foreach (var kv in propertiesToSet)
            {
                if (kv.Key is byte b && b == 255) CurrentRoom.MaxPlayers = Convert.ToInt32(kv.Value);
                else CurrentRoom.CustomProperties[kv.Key] = kv.Value;
            }
            return true;
        }
    }
}
