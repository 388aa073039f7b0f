using System;
using System.Linq;
using System.Collections.Generic;
using Photon.Bolt;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("Caldalin.Tests.ByName", "Caldalin.Tests")]

namespace Caldalin.Tests
{
    /// <summary>Starts the plug-in once, the way the host does, and drives the stand-in game.</summary>
    internal static class Plugin
    {
        private static bool started;

        internal static void Start()
        {
            if (started) return;
            started = true;
            // The two other plug-ins are installed and load first, as BepInEx orders soft dependencies.
            new GameObject("FourTeams").AddComponent<Lilzalupa.FourTeams.Plugin>();
            BepInEx.Bootstrap.Chainloader.PluginInfos["Mod_Name.MultiTeam"] = new BepInEx.PluginInfo();
            new GameObject("Caldalin").AddComponent<CaldalinInitializer>();
            EngineLoop.Frame();
        }

        /// <summary>A fresh online session on this peer as the host, with clients 1..n connected.</summary>
        internal static void Host(params uint[] clients)
        {
            Offline();
            BoltLauncher.StartServer();
            foreach (var id in clients) BoltStandIn.AddConnection(id);
            EngineLoop.Frame();
            BoltStandIn.Outbox.Clear();
        }

        /// <summary>A fresh online session on this peer as a client, connected to the host (connection 1).</summary>
        internal static void Client()
        {
            Offline();
            BoltLauncher.StartClient();
            BoltStandIn.AddConnection(1);
            EngineLoop.Frame();
            BoltStandIn.Outbox.Clear();
        }

        internal static void Offline()
        {
            Start();
            if (BoltNetwork.IsRunning) BoltNetwork.Shutdown();
            BoltStandIn.Reset();
            EngineLoop.Frame();
        }

        /// <summary>Clicks one of the game's own (uGUI) buttons by its label.</summary>
        internal static void Press(string label) =>
            UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Button>().Single(b => b.GetComponentInChildren<LocalizeText>()?.LocaleID == label).onClick.Invoke();

        /// <summary>A mod packet (PlayerInfoEvent.BinaryData) arriving from connection N.</summary>
        internal static void Receive(byte[] data, uint from, string playerName = null)
        {
            var ev = PlayerInfoEvent.Create(GlobalTargets.OnlyServer);
            ev.BinaryData = data;
            ev.PlayerName = playerName;
            BoltStandIn.Deliver(ev, from);
        }

        /// <summary>The mod packets of one type sent so far (PlayerInfoEvents whose data starts with it).</summary>
        internal static PlayerInfoEvent[] Sent(uint packetType) =>
            BoltStandIn.Outbox.OfType<PlayerInfoEvent>()
                .Where(e => e.BinaryData != null && e.BinaryData.Length >= 4 && BitConverter.ToUInt32(e.BinaryData, 0) == packetType)
                .ToArray();
    }

    /// <summary>The test classes run in one fixed order, since they share the plug-in's state.</summary>
    public class ByName : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections) =>
            testCollections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);
    }
}
