// The host's part, and no more: builds the scene, loads the plug-in as the mod loader does,
// turns typed lines into input and engine frames, and prints the game's state after each frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace BuildMenuQOL.Example
{
    public sealed class Host
    {
        private readonly GameObject _loader;

        public Host()
        {
            Scene = new GameScene();
            // As the mod loader does: a new GameObject with the plug-in added, so Awake runs.
            _loader = new GameObject("BepInEx_Manager");
            Plugin = _loader.AddComponent<BuildMenuQOLPlugin>();
        }

        public GameScene Scene { get; }

        public BuildMenuQOLPlugin Plugin { get; }

        /// <summary>The plug-in's copy of the filter badge at the Repair button, once it is made.</summary>
        public Text? RepairBadge => Resources.FindObjectsOfTypeAll<Text>().FirstOrDefault(text => text.name == "BuildMenuQOLRepairHotkeyBadge");

        public void Run(params string[] lines)
        {
            foreach (string line in lines)
            {
                Line(line);
            }
        }

        /// <summary>Runs one line: a key or button press (modifiers first, joined by '+'),
        /// or one of the words wait N, menu, gamepad, mouse, chat, language NAME,
        /// legacy on|off, set SECTION/KEY = VALUE. An unknown line is reported and skipped.</summary>
        public void Line(string line)
        {
            string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string rest = words.Length > 1 ? words[1].Trim() : "";
            try
            {
                switch (words.Length == 0 ? "" : words[0])
                {
                    case "":
                        break;
                    case "wait":
                        for (int i = 1, frames = int.Parse(rest); i < frames; i++)
                        {
                            Frame();
                        }

                        break;
                    case "menu":
                        if (Hud.IsPieceSelectionVisible())
                        {
                            Hud.CloseBuildUi();
                        }
                        else
                        {
                            Hud.instance!.ShowBuildUi();
                        }

                        break;
                    case "gamepad":
                    case "mouse":
                        ZInput.SetGamepadActive(words[0] == "gamepad");
                        break;
                    case "chat":
                        Chat.instance!.m_focused = !Chat.instance.m_focused;
                        break;
                    case "language":
                        Localization.instance.SetLanguage(rest);
                        break;
                    case "legacy":
                        Input.legacyEnabled = rest != "off";
                        break;
                    case "set":
                        string[] setting = rest.Split('=', 2);
                        Plugin.Config[setting[0].Trim()].SetSerializedValue(setting[1].Trim());
                        break;
                    default:
                        Press(line.Trim());
                        break;
                }
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException or KeyNotFoundException or IndexOutOfRangeException)
            {
                System.Console.WriteLine($"unknown: '{line.Trim()}' ({ex.Message}); skipped");
                return;
            }

            Frame();
        }

        public void Unload()
        {
            UnityEngine.Object.Destroy(_loader);
            Scene.Unload();
        }

        /// <summary>The state after the last frame, as one line.</summary>
        public string State()
        {
            Player player = Scene.Player;
            BuildUi menu = Scene.BuildUi;
            string queued = string.Join(",", player.GetInventory().GetAllItemsInGridOrder().Where(player.IsEquipActionQueued).Select(item => item.m_shared.m_name));
            return $"frame {Time.frameCount}: right={Name(player.RightItem)} left={Name(player.LeftItem)} queued={Or(queued)} " +
                $"piece={Or(player.GetSelectedPiece()?.m_name)} menu={(Hud.IsPieceSelectionVisible() ? "open" : "closed")} " +
                $"tab={menu.m_tabHandler.m_tabs[menu.m_tabHandler.GetActiveTab()].m_button.name} " +
                $"filter={(menu.SearchFieldFocused ? "focused" : "unfocused")} inventory={(InventoryGui.IsVisible() ? "open" : "closed")} " +
                $"special={Or(menu.m_specialPieceButton?.m_piece?.m_name)} | badges: filter {Badge(Scene.FilterBadge)}, " +
                $"repair {Badge(RepairBadge)}, previous {Badge(Scene.PreviousTabText)}, next {Badge(Scene.NextTabText)}";
        }

        private void Frame()
        {
            EngineLoop.RunFrame();
            System.Console.WriteLine(State());
        }

        private static void Press(string combo)
        {
            string[] keys = combo.Split('+').Select(key => key.Trim()).ToArray();
            if (keys.All(key => key.StartsWith("Joy", StringComparison.Ordinal)))
            {
                ZInput.PressButton(keys[^1], keys[..^1]);
                return;
            }

            KeyCode[] codes = keys.Select(key => Enum.TryParse(key, out KeyCode code) && Enum.IsDefined(code)
                ? code : throw new ArgumentException($"no key or word '{key}'")).ToArray();
            Input.Press(codes[^1], codes[..^1]);
        }

        private static string Name(ItemDrop.ItemData? item) => item?.m_shared.m_name ?? "-";

        private static string Or(string? text) => string.IsNullOrEmpty(text) ? "-" : text;

        private static string Badge(Text? text) => text == null ? "none" : $"\"{text.text}\" {(text.isActiveAndEnabled ? "shown" : "hidden")}";
    }
}
