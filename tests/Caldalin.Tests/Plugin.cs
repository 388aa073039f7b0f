using System.Collections.Generic;
using System.Linq;
using Caldalin;
using Photon.Bolt;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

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
            new GameObject("Caldalin").AddComponent<CaldalinInitializer>();
            EngineLoop.Frame();
        }
    }
}
