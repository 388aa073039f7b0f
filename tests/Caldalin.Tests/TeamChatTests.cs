/*
 * Tests of chat, the kill feed, translated text, the escape and settings menus, the bug settings
 * tab and the host's quit handling, reusing Room, Packet and the service accessors from
 * SessionTests. Components a test needs are created with Make, which records their GameObjects in
 * the shared made list. Clean destroys them all and runs one frame, because Unity only removes
 * destroyed objects at the end of a frame. Chat and feed packets use the same four-byte type
 * header as the session packets. Feed picks the kill-feed lines out of the drawn output by their
 * colour markup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DM;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Photon.Bolt;
using TFBGames;
using UnityEngine;
using Xunit;
using static Caldalin.Tests.SessionTests;

namespace Caldalin.Tests
{
    public class TeamChatTests
    {
        /// <summary>
        /// Shared by every test and emptied only by Clean, so a test that calls Make must call
        /// Clean in a finally block or its objects outlive it.
        /// </summary>
        static readonly List<GameObject> made = new List<GameObject>();

        static T Make<T>() where T : Component
        {
            var go = new GameObject(typeof(T).Name);
            made.Add(go);
            return go.AddComponent<T>();
        }

        static void Clean()
        {
            foreach (var go in made) UnityEngine.Object.Destroy(go);
            made.Clear();
            // Destroy only takes effect at the end of a frame, so this frame removes the objects
            // before the next test runs.
            EngineLoop.Frame();
        }

        /// <summary>
        /// Payload: the sender id as uint32, the name length as int32, the name, then the message
        /// with no length, running to the end; Chat(2, "Ann", "gg") is 4+4+4+3+2 = 17 bytes.
        /// </summary>
        static byte[] Chat(uint sender, string name, string text)
        {
            byte[] n = Encoding.UTF8.GetBytes(name), m = Encoding.UTF8.GetBytes(text);
            return Packet(0xCAFE0002u, BitConverter.GetBytes(sender).Concat(BitConverter.GetBytes(n.Length)).Concat(n).Concat(m).ToArray());
        }

        // A unit on the battlefield that the player on connection `by` has possessed.
        static Unit Possessed(uint by)
        {
            // Spawned on Blue with 100 health and registered with NetworkUnitsManager, so the
            // possession event can find it by instance id.
            var unit = new UnitBlueprint().Spawn(Vector3.zero, Quaternion.identity, Team.Blue);
            made.Add(unit.gameObject);
            unit.data.health = 100f;
            ServiceLocator.GetService<NetworkUnitsManager>().OnSpawnedUnit(unit);
            var ev = UnitEnterPossessionEvent.Create(GlobalTargets.OnlyServer);
            ev.UnitInstanceId = unit.InstanceId;
            // The payload is only the player's id, and the event is delivered as if it came from
            // that same connection.
            ev.BinaryData = BitConverter.GetBytes(by);
            BoltStandIn.Deliver(ev, by);
            return unit;
        }

        /// <summary>
        /// Kill-feed lines begin with colour markup while chat lines begin with "label: [", so the
        /// prefix tells them apart.
        /// </summary>
        static IEnumerable<string> Feed => EngineLoop.Drawn.Where(d => d.StartsWith("label: <color="));

        [Fact]
        public void TOpensTheChatEnterSendsAClientMessageToTheHostEscAndEmptyEnterSendNothing()
        {
            Plugin.Client();
            ChatSystem.ClearMessages();
            EngineLoop.PressKey(KeyCode.T);
            EngineLoop.Frame();
            Assert.Contains("window: Chat (Enter to send, Esc to close)", EngineLoop.Drawn);
            EngineLoop.TypeText("not sent");
            EngineLoop.Frame();
            // Escape closes the input and discards the typed text.
            EngineLoop.PressKey(KeyCode.Escape);
            EngineLoop.Frame();
            Assert.DoesNotContain("window: Chat (Enter to send, Esc to close)", EngineLoop.Drawn);
            EngineLoop.PressKey(KeyCode.T);
            EngineLoop.Frame();
            // Enter on an empty input sends nothing.
            EngineLoop.PressKey(KeyCode.Return);
            EngineLoop.Frame();
            Assert.Empty(Plugin.Sent(0xCAFE0001));

            EngineLoop.PressKey(KeyCode.T);
            EngineLoop.Frame();
            EngineLoop.TypeText("hello there");
            EngineLoop.Frame();
            EngineLoop.PressKey(KeyCode.Return);
            EngineLoop.Frame();
            // A client's message goes only to the host on connection 1, as raw UTF-8 after the
            // header with no sender id or name.
            var sent = Assert.Single(Plugin.Sent(0xCAFE0001));
            Assert.Equal(1u, sent.TargetConnection.ConnectionId);
            Assert.Equal(Packet(0xCAFE0001u, Encoding.UTF8.GetBytes("hello there")), sent.BinaryData);
            Assert.DoesNotContain("window: Chat (Enter to send, Esc to close)", EngineLoop.Drawn);

            Plugin.Receive(Chat(3, "Bob", "hi all"), 1, "");
            EngineLoop.Frame();
            Assert.Contains("label: [Bob]: hi all", EngineLoop.Drawn);
            // The first Y hides the history and the second shows it again.
            EngineLoop.PressKey(KeyCode.Y);
            EngineLoop.Frame();
            Assert.DoesNotContain("label: [Bob]: hi all", EngineLoop.Drawn);
            EngineLoop.PressKey(KeyCode.Y);
            EngineLoop.Frame();
            Assert.Contains("label: [Bob]: hi all", EngineLoop.Drawn);
            // after fading out from idling, Y brings the history back
            EngineLoop.Frames(6 * 60);
            Assert.DoesNotContain("label: [Bob]: hi all", EngineLoop.Drawn);
            EngineLoop.PressKey(KeyCode.Y);
            EngineLoop.Frame();
            Assert.Contains("label: [Bob]: hi all", EngineLoop.Drawn);
        }

        [Fact]
        public void TheHostBroadcastsAClientsMessageWithItsNameAndKeeps50MessagesShowing20()
        {
            Room(GameRoomMode.Sandbox, 1, 2);
            ChatSystem.ClearMessages();
            // Registers the name of connection 2 so the broadcast can carry "Ann".
            PossessionSync.SetPlayerNameFromEvent(2, "Ann");
            Plugin.Receive(Packet(0xCAFE0001u, Encoding.UTF8.GetBytes("gg")), 2, "");
            var sent = Plugin.Sent(0xCAFE0002);
            // The host sends to every connection, the sender 2 included, in the Chat layout with
            // sender id 2 and name Ann.
            Assert.Equal(new uint[] { 1, 2 }, sent.Select(e => e.TargetConnection.ConnectionId).OrderBy(c => c));
            Assert.All(sent, e => Assert.Equal(Chat(2, "Ann", "gg"), e.BinaryData));

            // Of 60 messages the newest 50 are kept, m10 to m59, and 20 are drawn, m40 to m59,
            // oldest first.
            for (int i = 0; i < 60; i++) ChatSystem.SendChatMessage("m" + i);
            var kept = ChatSystem.GetChatMessages();
            Assert.Equal(50, kept.Count);
            Assert.Equal("m10", kept[0].Message);
            EngineLoop.Frame();
            var shown = EngineLoop.Drawn.Where(d => d.StartsWith("label: [")).ToList();
            Assert.Equal(20, shown.Count);
            Assert.EndsWith("]: m40", shown[0]);
            ChatSystem.ClearMessages();
        }

        [Fact]
        public void TheHostAnnouncesAKillAnAccidentalKillAndAnAccidentalDeath()
        {
            Plugin.Host(1, 2, 3);
            try
            {
                TABSSceneManager.LoadMap(new MapAsset { MapName = "Map" });
                EngineLoop.Frame();
                Unit a = Possessed(1), b = Possessed(2), c = Possessed(3);
                var states = ServiceLocator.GetService<GameStateManager>();
                states.EnterPlacementState();
                states.EnterBattleState();
                BoltStandIn.Outbox.Clear();
                // a takes lethal damage from b: a plain kill of player 1 by player 2.
                a.GetComponent<HealthHandler>().TakeDamage(200f, Vector3.zero, b);
                // b is hurt by c and then dies with no damager, which is reported as an accidental
                // kill of player 2 by player 3.
                b.GetComponent<HealthHandler>().TakeDamage(50f, Vector3.zero, c);
                b.GetComponent<HealthHandler>().Die(null);
                // c dies having taken no damage: an accidental death with killer 0.
                c.GetComponent<HealthHandler>().Die(null);
                // Only lines sent to connection 1 are compared; ?. skips events with no target
                // connection, and each line is cut to its first 15 bytes.
                var lines = Plugin.Sent(0xCAFE000C).Where(e => e.TargetConnection?.ConnectionId == 1).Select(e => e.BinaryData.Take(15).ToArray()).ToList();
                // Kind byte, killer id as uint32, a byte that is 0 only for kind 2, victim id as
                // uint32 and a final 1: 15 bytes.
                byte[] Line(byte kind, uint killer, uint victim) =>
                    Packet(0xCAFE000Cu, new[] { kind }.Concat(BitConverter.GetBytes(killer)).Concat(new byte[] { (byte)(kind == 2 ? 0 : 1) })
                        .Concat(BitConverter.GetBytes(victim)).Concat(new byte[] { 1 }).ToArray());
                Assert.Equal(new[] { Line(0, 2, 1), Line(1, 3, 2), Line(2, 0, 3) }, lines);
            }
            finally { Clean(); }
        }

        [Fact]
        public void AClientShowsFeedLinesInTeamColoursForTenSecondsAtMostFour()
        {
            Plugin.Client();
            ServiceLocator.GetService<GameStateManager>().EnterPlacementState();
            // The same 15 bytes with killer 1 and victim 2, followed by a sequence number as
            // uint32.
            byte[] Line(byte kind, uint seq) => Packet(0xCAFE000Cu, new[] { kind }.Concat(BitConverter.GetBytes(1u)).Concat(new byte[] { 0 })
                .Concat(BitConverter.GetBytes(2u)).Concat(new byte[] { 1 }).Concat(BitConverter.GetBytes(seq)).ToArray());
            Plugin.Receive(Line(0, 1), 1);
            EngineLoop.Frame();
            Assert.Equal(new[] { "label: <color=#FF3838>Player1</color> killed <color=#408CFF>Player2</color>" }, Feed);
            // Five more lines arrive, one of them twice; only four are drawn, led by the
            // accidental kill and then the accidental death.
            Plugin.Receive(Line(1, 2), 1);
            Plugin.Receive(Line(1, 2), 1);
            Plugin.Receive(Line(2, 3), 1);
            Plugin.Receive(Line(0, 4), 1);
            Plugin.Receive(Line(0, 5), 1);
            EngineLoop.Frame();
            var feed = Feed.ToList();
            Assert.Equal(4, feed.Count);
            Assert.Equal("label: <color=#FF3838>Player1</color> accidentally killed <color=#408CFF>Player2</color>", feed[0]);
            Assert.Equal("label: <color=#408CFF>Player2</color> died accidentally", feed[1]);
            // After 601 frames every line has expired and nothing of the feed is drawn.
            EngineLoop.Frames(601);
            Assert.Empty(Feed);
        }

        [Fact]
        public void TextFollowsTheGameLanguageAndFallsBackToEnglishOrTheKey()
        {
            Plugin.Offline();
            try
            {
                var menu = Make<MainMenuButtons>();
                EngineLoop.Frame();
                // The mod's menu button is found by its name, or else taken as the last child of
                // the buttons container.
                var label = menu.m_ButtonsContainer.Find("Caldalin_ModButton")?.GetComponentInChildren<LocalizeText>(true)
                    ?? menu.m_ButtonsContainer.Cast<Transform>().Last().GetComponentInChildren<LocalizeText>(true);
                Assert.Equal("Online Mod", label.LocaleID);
                // Changing the language updates the button's LocaleID at once, without rebuilding
                // the menu.
                Localizer.SetLanguage(Localizer.Language.German);
                Assert.Equal("Online-Mod", label.LocaleID);
                Assert.Equal("Abbrechen", ModL10n.T("cancel"));
                // Language value 42 gets the English text, and a key with no translation comes
                // back unchanged.
                Localizer.SetLanguage((Localizer.Language)42);
                Assert.Equal("Cancel", ModL10n.T("cancel"));
                Assert.Equal("no_such_text", ModL10n.T("no_such_text"));
            }
            finally
            {
                // The language is global, so English is restored for later tests that compare
                // English text.
                Localizer.SetLanguage(Localizer.Language.English);
                Clean();
            }
        }

        [Fact]
        public void EscClosesAnOpenChatFirstAndClosingSettingsInBattleReturnsToThePauseMenu()
        {
            Plugin.Host(1);
            var map = ContentDatabase.Instance().Maps.FirstOrDefault() ?? new MapAsset { MapName = "Map" };
            TABSSceneManager.LoadMap(map);
            try
            {
                var escape = Make<EscapeMenuHandler>();
                EngineLoop.PressKey(KeyCode.T);
                EngineLoop.Frame();
                // With the chat input open, the first call only closes the chat; after a frame the
                // second call opens the escape menu.
                escape.GoToEscapeMenu();
                Assert.False(escape.InEscapeMenu);
                Assert.False(ChatUI.IsInputOpen);
                EngineLoop.Frame();
                escape.GoToEscapeMenu();
                Assert.True(escape.InEscapeMenu);

                // Cleared so the test can see OkGoBack set it again.
                escape.InEscapeMenu = false;
                var settings = Make<SettingsHandler>();
                settings.canvasToggle = settings.gameObject.AddComponent<CanvasToggle>();
                var pause = Make<EscapeMenuComponent>();
                pause.canvasToggle = pause.gameObject.AddComponent<CanvasToggle>();
                pause.BlurShown = true;
                // From settings opened in battle with input blocked, going back hides the settings
                // canvas, returns to the pause menu and unblocks input.
                EscapeMenuHandler.InSettings = true;
                UIScreenInputBlocker.DoBlockInput(true);
                settings.OpenSettingsMenu(2);
                settings.OkGoBack();
                Assert.False(settings.canvasToggle.IsOn);
                Assert.True(escape.InEscapeMenu);
                Assert.False(UIScreenInputBlocker.BlockInput);
                // Closing the pause menu clears its blur and hides its canvas.
                pause.OnClose();
                Assert.False(pause.BlurShown);
                Assert.False(pause.canvasToggle.IsOn);
            }
            finally
            {
                // InSettings is static, so it is reset for later tests.
                EscapeMenuHandler.InSettings = false;
                Clean();
            }
        }

        [Fact]
        public void TheHostGetsTheBugSettingsTabAndAClientDoesNot()
        {
            // The DLC flag and this setting are global, so both are restored in finally.
            var restricted = Modes.RestrictedGameMode;
            try
            {
                TFBGames.Achievements.Bugs._DLC_ACTIVATED = true;
                Modes.RestrictedGameMode = true;
                Plugin.Host(1);
                var settings = Make<SettingsHandler>();
                // As host, the bug tab opens without the centre message, lists the global bug
                // settings and the mode is not restricted; as client, the message shows and the
                // mode is restricted.
                settings.OpenSettingsMenu(SettingsHandler.BugsTab);
                Assert.False(settings.CenterMessageShown);
                Assert.Same(ServiceLocator.GetService<GlobalSettingsHandler>().BugsSettings, settings.GetSettingsForTab(SettingsHandler.BugsTab));
                Assert.False(Modes.IsGameModeRestricted());

                Plugin.Client();
                settings.OpenSettingsMenu(SettingsHandler.BugsTab);
                Assert.True(settings.CenterMessageShown);
                Assert.True(Modes.IsGameModeRestricted());
            }
            finally
            {
                TFBGames.Achievements.Bugs._DLC_ACTIVATED = false;
                Modes.RestrictedGameMode = restricted;
                Clean();
            }
        }

        [Fact]
        public void TheHostKeepsRunningWhileAClientRemainsAndGoesToTheMainMenuAfterTheLastLeaves()
        {
            Room(GameRoomMode.Sandbox, 1, 2);
            var quit = (NetworkQuitController)ServiceLocator.GetService<INetworkQuitController>();
            try
            {
                TABSSceneManager.LoadMap(new MapAsset { MapName = "Map" });
                // Removes the connection before telling the quit controller, then gives it 30
                // frames to react.
                BoltConnection Leave(uint id)
                {
                    var c = BoltNetwork.Connections.First(x => x.ConnectionId == id);
                    BoltStandIn.RemoveConnection(id);
                    quit.Disconnected(c);
                    EngineLoop.Frames(30);
                    return c;
                }
                Leave(1);
                // The host keeps running while client 2 remains; after the last one leaves it
                // shuts down and returns to the main menu.
                Assert.True(BoltNetwork.IsRunning);
                Assert.False(TABSSceneManager.IsInMainMenuScene());
                Leave(2);
                Assert.False(BoltNetwork.IsRunning);
                Assert.True(TABSSceneManager.IsInMainMenuScene());

                // the last client is still listed while the quit handler runs
                UnityEngine.Object.Destroy(quit.gameObject);
                Room(GameRoomMode.Sandbox, 3);
                // Fetched again because the old controller's object was destroyed before the new
                // room was made.
                quit = (NetworkQuitController)ServiceLocator.GetService<INetworkQuitController>();
                TABSSceneManager.LoadMap(new MapAsset { MapName = "Map" });
                quit.Disconnected(BoltNetwork.Connections.Single());
                EngineLoop.Frames(30);
                Assert.False(BoltNetwork.IsRunning);
                Assert.True(TABSSceneManager.IsInMainMenuScene());
            }
            finally { UnityEngine.Object.Destroy(quit.gameObject); }
        }
    }
}
