/*
 * Forwards Unity's per-frame Update and OnGUI callbacks to subscribed handlers, catching any
 * exception so it never escapes the callback.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Caldalin
{
    internal sealed class PossessionOverheadRunner : MonoBehaviour
    {
        public event Action OnUpdate;
        public event Action OnGui;

        private void Update()
        {
            try { OnUpdate?.Invoke(); }
            catch (Exception e) { Debug.LogWarning("[Caldalin] PossessionOverhead Update: " + e.Message); }
        }

        private void OnGUI()
        {
            // Unlike Update, exceptions here are dropped without logging; Unity may call OnGUI
            // several times per frame.
            try { OnGui?.Invoke(); }
            catch { }
        }
    }
}
