/*
 * Adds hotkeys and key badges to the game's build menu: a Repair hotkey that selects the Repair
 * piece and, with Equip Toggle, equips or unequips the hammer; a Filter hotkey; and previous/next
 * tab hotkeys. Game types and members are looked up by name through Harmony's AccessTools and
 * stored once in static fields or delegates, so most absent members switch one feature off instead
 * of failing. Awake binds config, formats the badge text and installs the Harmony patches. Update
 * then handles the keyboard hotkeys and LateUpdate keeps the badges in sync, both working on a
 * BuildUi found by a throttled search or cached by the patch postfixes. The equip-then-repair flow
 * spans several frames through shared static pending and saved-gear fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BuildMenuQOL
{
    /// <summary>
    /// BepInEx loads this component once and uses PluginGuid as its id; the same GUID names the
    /// Harmony instance, so UnpatchSelf removes only the patches installed here.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class BuildMenuQOLPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "CaltaTo.BuildMenuQOL";
        public const string PluginName = "BuildMenuQOL";
        public const string PluginVersion = "0.3.0";
        /// <summary>
        /// Used by TryGetTextProperty so a public or non-public instance 'text' property is found.
        /// </summary>
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Assigned in Awake; the null! initialisers only quiet nullable warnings, so code that
        /// logs must not run before Awake.
        /// </summary>
        internal static ManualLogSource Log = null!;
        /// <summary>
        /// Bound in Awake; the four shortcut entries also rebuild the badge text through
        /// SettingChanged.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> RepairHotkey = null!;
        internal static ConfigEntry<KeyboardShortcut> FilterHotkey = null!;
        internal static ConfigEntry<KeyboardShortcut> PreviousTabHotkey = null!;
        internal static ConfigEntry<KeyboardShortcut> NextTabHotkey = null!;
        internal static ConfigEntry<bool> ShowTabSwitchHotkeyBadges = null!;
        internal static ConfigEntry<bool> ShowRepairHotkeyBadge = null!;
        internal static ConfigEntry<bool> ShowFilterHotkeyBadge = null!;
        internal static ConfigEntry<bool> VerboseLogging = null!;
        internal static ConfigEntry<bool> EquipToggle = null!;
        internal static ConfigEntry<bool> ReequipPreviousGear = null!;
        /// <summary>
        /// Resolved by name once when the class is first used; each lookup below is null when
        /// BuildUi is absent, and uses go through ?. so an absent member skips its step.
        /// </summary>
        private static readonly Type? BuildUiType = AccessTools.TypeByName("BuildUi");
        private static readonly FieldInfo? PieceListsField = BuildUiType == null ? null : AccessTools.Field(BuildUiType, "m_pieceLists");
        private static readonly FieldInfo? RecentPieceListField = BuildUiType == null ? null : AccessTools.Field(BuildUiType, "m_recentPieceList");
        private static readonly FieldInfo? CurrentPieceListField = BuildUiType == null ? null : AccessTools.Field(BuildUiType, "m_currentPieceList");
        private static readonly FieldInfo? CurrentBuildToolField = BuildUiType == null ? null : AccessTools.Field(BuildUiType, "m_currentBuildTool");
        private static readonly FieldInfo? SpecialPieceButtonField = BuildUiType == null ? null : AccessTools.Field(BuildUiType, "m_specialPieceButton");
        private static readonly FieldInfo? SpecialButtonsContainerField = BuildUiType == null ? null : AccessTools.Field(BuildUiType, "m_specialButtonsContainer");
        private static readonly FieldInfo? PieceButtonPrefabField = BuildUiType == null ? null : AccessTools.Field(BuildUiType, "m_pieceButtonPrefab");
        private static readonly FieldInfo? SearchFieldField = BuildUiType == null ? null : AccessTools.Field(BuildUiType, "m_searchField");
        private static readonly FieldInfo? BuildUiTabHandlerField = BuildUiType == null ? null : AccessTools.Field(BuildUiType, "m_tabHandler");
        /// <summary>
        /// UIInputHint type, used by FindTabInputHint and GetHintObject to reach the tab bar's key
        /// badges.
        /// </summary>
        private static readonly Type? InputHintType = AccessTools.TypeByName("UIInputHint");
        private static readonly Type? ZInputType = AccessTools.TypeByName("ZInput");
        /// <summary>
        /// Static ZInput delegates; each is null when the method is absent or has another shape,
        /// and callers test for null before calling.
        /// </summary>
        private static readonly Func<bool>? IsGamepadActive = MakeStaticBoolDelegate(ZInputType, "IsGamepadActive");
        private static readonly Func<bool>? IsMouseActive = MakeStaticBoolDelegate(ZInputType, "IsMouseActive");
        private static readonly Func<KeyCode, bool>? ZInputKeyDown = MakeZInputKeyDelegate(ZInputType, "GetKeyDown");
        private static readonly Func<KeyCode, bool>? ZInputKeyHeld = MakeZInputKeyDelegate(ZInputType, "GetKey");
        private static readonly MethodInfo? SetTagListActiveMethod = BuildUiType == null ? null : AccessTools.Method(BuildUiType, "SetTagListActive", new[] { typeof(bool), typeof(bool) });
        private static readonly MethodInfo? ConfigureButtonNavigationMethod = BuildUiType == null ? null : AccessTools.Method(BuildUiType, "ConfigureButtonNavigation");
        /// <summary>
        /// Badge strings are formatted once by RefreshShortcutText so the per-frame sync only
        /// compares and copies them.
        /// </summary>
        private static string _repairText = "";
        private static string _filterText = "";
        private static string _previousTabText = "";
        private static string _nextTabText = "";
        /// <summary>
        /// Reused buffer for RectTransform.GetWorldCorners, which fills bottom-left, top-left,
        /// top-right, bottom-right in that order; PositionRepairBadge reads index 1.
        /// </summary>
        private static readonly Vector3[] WorldCorners = new Vector3[4];
        /// <summary>
        /// One key per failing call site in LogOnce, so each site logs only its first exception.
        /// </summary>
        private static readonly HashSet<string> LoggedErrors = new HashSet<string>();
        /// <summary>
        /// Player.TakeInput looked up by name; CanTakeInput treats its absence as input allowed.
        /// </summary>
        private static readonly MethodInfo? TakeInputMethod = AccessTools.Method(typeof(Player), "TakeInput");
        /// <summary>
        /// Preferred by RequestEquip; when absent it falls back to Humanoid.EquipItem.
        /// </summary>
        private static readonly MethodInfo? ToggleEquippedMethod = AccessTools.Method(typeof(Player), "ToggleEquipped", new[] { typeof(ItemDrop.ItemData) });
        /// <summary>
        /// Button delegates for the controller combo; InstallPatches installs the InventoryGui
        /// prefix only when all three exist.
        /// </summary>
        private static readonly Func<string, bool>? ZInputButton = MakeZInputButtonDelegate(ZInputType, "GetButton");
        private static readonly Func<string, bool>? ZInputButtonDown = MakeZInputButtonDelegate(ZInputType, "GetButtonDown");
        private static readonly Action<string>? ZInputResetButton = MakeZInputResetDelegate(ZInputType);
        /// <summary>
        /// Localization reflection shared by CurrentLanguage and LocalizeToken.
        /// </summary>
        private static readonly Type? LocalizationType = AccessTools.TypeByName("Localization");
        private static readonly PropertyInfo? LocalizationInstanceProperty = LocalizationType == null ? null : AccessTools.Property(LocalizationType, "instance");
        private static readonly MethodInfo? LocalizeMethod = LocalizationType == null ? null : AccessTools.Method(LocalizationType, "Localize", new[] { typeof(string) });
        private static readonly MethodInfo? GetSelectedLanguageMethod = LocalizationType == null ? null : AccessTools.Method(LocalizationType, "GetSelectedLanguage", Type.EmptyTypes);

        // Game UI strings for the common key names, so the badges follow the
        // game's language.
        private static readonly Dictionary<string, string> KeyLocalizationTokens = new Dictionary<string, string>
        {
            { "Mouse0", "$button_mouse0" }, { "Mouse1", "$button_mouse1" }, { "Mouse2", "$button_mouse2" },
            { "Space", "$button_space" }, { "Return", "$button_return" },
            { "LeftShift", "$button_lshift" }, { "RightShift", "$button_rshift" },
            { "LeftAlt", "$button_lalt" }, { "RightAlt", "$button_ralt" },
            { "LeftControl", "$button_lctrl" }, { "RightControl", "$button_rctrl" },
        };
        /// <summary>
        /// Language the badge strings were last formatted for; SyncBadges compares it once a second
        /// and reformats on a change.
        /// </summary>
        private static string _textLanguage = "";

        /// <summary>
        /// KeyCode names mapped to the character they produce, consulted by FormatKeyName after the
        /// game's translation; e.g. BackQuote shows as a backtick.
        /// </summary>
        private static readonly Dictionary<string, string> KeySymbols = new Dictionary<string, string>
        {
            { "Exclaim", "!" }, { "DoubleQuote", "\"" }, { "Hash", "#" }, { "Dollar", "$" }, { "Percent", "%" },
            { "Ampersand", "&" }, { "Quote", "'" }, { "LeftParen", "(" }, { "RightParen", ")" }, { "Asterisk", "*" },
            { "Plus", "+" }, { "Comma", "," }, { "Minus", "-" }, { "Period", "." }, { "Slash", "/" },
            { "Colon", ":" }, { "Semicolon", ";" }, { "Less", "<" }, { "Equals", "=" }, { "Greater", ">" },
            { "Question", "?" }, { "At", "@" }, { "LeftBracket", "[" }, { "Backslash", "\\" }, { "RightBracket", "]" },
            { "Caret", "^" }, { "Underscore", "_" }, { "BackQuote", "`" }, { "LeftCurlyBracket", "{" }, { "Pipe", "|" },
            { "RightCurlyBracket", "}" }, { "Tilde", "~" }
        };

        /// <summary>
        /// Shorter labels for long KeyCode names, consulted after KeySymbols; e.g. PageDown shows
        /// as PgDn and LeftArrow as an arrow glyph.
        /// </summary>
        private static readonly Dictionary<string, string> KeyShortNames = new Dictionary<string, string>
        {
            { "Return", "Enter" }, { "Escape", "Esc" }, { "Delete", "Del" }, { "Insert", "Ins" }, { "Backspace", "Bksp" },
            { "PageUp", "PgUp" }, { "PageDown", "PgDn" }, { "CapsLock", "Caps" }, { "LeftArrow", "←" },
            { "RightArrow", "→" }, { "UpArrow", "↑" }, { "DownArrow", "↓" },
            { "LeftShift", "LShift" }, { "RightShift", "RShift" }, { "LeftControl", "LCtrl" }, { "RightControl", "RCtrl" },
            { "LeftAlt", "LAlt" }, { "RightAlt", "RAlt" }
        };

        /// <summary>
        /// Build menu instance set only by CacheBuildUi, from either the throttled search or a
        /// patch postfix; _tabHandler is read from it at the same time.
        /// </summary>
        private static BuildUi? _buildUi;
        private static TabHandler? _tabHandler;
        /// <summary>
        /// Unscaled time before which GetActiveBuildUi will not search again.
        /// </summary>
        private static float _nextBuildUiLookup;
        private static float _nextTabBadgeSearch;
        /// <summary>
        /// The search field the filter badge was taken from; a different field instance makes
        /// EnsureFilterBadge look again.
        /// </summary>
        private static Component? _filterField;
        private static BadgeVisuals? _filterBadge;
        /// <summary>
        /// Cloned badge and the repair button it sits on; CreateRepairHotkeyBadge always sets or
        /// clears the two together.
        /// </summary>
        private static BadgeVisuals? _repairBadge;
        private static Transform? _repairButtonTransform;
        /// <summary>
        /// Vanilla tab-bar badges, not clones; CacheTabHotkeyBadges looks for them at most
        /// MaxTabBadgeAttempts times per BuildUi.
        /// </summary>
        private static BadgeVisuals? _previousTabBadge;
        private static BadgeVisuals? _nextTabBadge;
        private static int _tabBadgeAttempts;
        private const int MaxTabBadgeAttempts = 3;
        /// <summary>
        /// Kept so OnDestroy can unsubscribe the very delegate instance Awake subscribed.
        /// </summary>
        private EventHandler? _shortcutChangedHandler;

        /// <summary>
        /// Snapshot of a badge's text components and its text/Image behaviours, taken once at
        /// construction, so children added later are not seen. ApplyBadge writes Texts and toggles
        /// Visuals.
        /// </summary>
        private sealed class BadgeVisuals
        {
            public readonly GameObject Root;
            public readonly List<KeyValuePair<Component, PropertyInfo>> Texts = new List<KeyValuePair<Component, PropertyInfo>>();
            public readonly List<Behaviour> Visuals = new List<Behaviour>();

            public BadgeVisuals(GameObject root)
            {
                Root = root;
                // The true argument includes inactive children, and the root's own components are
                // included too.
                foreach (Component component in root.GetComponentsInChildren<Component>(true))
                {
                    if (component == null)
                    {
                        continue;
                    }

                    Type type = component.GetType();
                    // Any component with a readable and writable string 'text' property counts as
                    // text, without referencing a concrete text type.
                    bool isText = TryGetTextProperty(type, out PropertyInfo? property);
                    if (isText)
                    {
                        Texts.Add(new KeyValuePair<Component, PropertyInfo>(component, property!));
                    }

                    // Image is matched by full type name; only text and Image behaviours are
                    // toggled, so layout and other components stay enabled while a badge is
                    // hidden.
                    bool isImage = type.FullName == "UnityEngine.UI.Image";
                    if (component is Behaviour behaviour && (isText || isImage))
                    {
                        Visuals.Add(behaviour);
                    }
                }
            }
        }

        private HarmonyLib.Harmony? _harmony;
        /// <summary>
        /// Grace period ContinuePendingRepair allows once the equip is no longer queued;
        /// PendingHardCapSeconds bounds the whole wait from the request.
        /// </summary>
        private const float PendingGraceSeconds = 1.5f;
        private const float PendingHardCapSeconds = 90f;
        /// <summary>
        /// Non-null from a successful equip request until Repair is selected or the wait is
        /// abandoned; _pendingGraceUntil is 0 while no grace period is running.
        /// </summary>
        private static ItemDrop.ItemData? _pendingHammer;
        private static float _pendingStarted;
        private static float _pendingGraceUntil;
        /// <summary>
        /// Gear held when the Repair hotkey equipped the hammer; it is restored only if the hammer
        /// later unequipped is this same _savedHammer object.
        /// </summary>
        private static ItemDrop.ItemData? _savedHammer;
        private static ItemDrop.ItemData? _savedRight;
        private static ItemDrop.ItemData? _savedLeft;
        /// <summary>
        /// Counts fallback warnings in ShortcutDown; capped at 5 so a key the legacy Input never
        /// sees doesn't flood the log.
        /// </summary>
        private static int _fallbackWarnings;
        /// <summary>
        /// Verbose heartbeat schedule and the frame count it reports.
        /// </summary>
        private static float _nextHeartbeat;
        private static long _updateFrames;
        /// <summary>
        /// Unscaled time of the next language poll in SyncBadges.
        /// </summary>
        private static float _nextLanguageCheck;
        /// <summary>
        /// Binds config, prepares badge text, subscribes to shortcut changes and installs patches;
        /// if patching throws, every patch already installed is removed so no partial set stays
        /// active.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            RepairHotkey = Config.Bind("Hotkeys", "Repair Mode", new KeyboardShortcut(KeyCode.BackQuote),
                "Repair hotkey. Requires the hammer to be equipped unless 'EquipToggle' is enabled. Works with the build menu open or closed. #See the readme or mod description page for keycode references if editing the config file manually");
            FilterHotkey = Config.Bind("Hotkeys", "Focus Filter", new KeyboardShortcut(KeyCode.F),
                "Filter hotkey. Focuses the Filter field while the hammer is equipped and the build menu is open. #See the readme or mod description page for keycode references if editing the config file manually");
            PreviousTabHotkey = Config.Bind("Hotkeys", "Previous Tab", new KeyboardShortcut(KeyCode.Q),
                "Previous build menu tab hotkey. #See the readme or mod description page for keycode references if editing the config file manually");
            NextTabHotkey = Config.Bind("Hotkeys", "Next Tab", new KeyboardShortcut(KeyCode.E),
                "Next build menu tab hotkey. #See the readme or mod description page for keycode references if editing the config file manually");
            ShowTabSwitchHotkeyBadges = Config.Bind("Hotkeys", "Show Tab Switch Hotkey Badges", true,
                "Show or hide both the Previous Tab and Next Tab hotkey badges in the build menu. #Only applies when using keyboard/mouse, hotkey badges are always shown when using controller");
            ShowFilterHotkeyBadge = Config.Bind("Hotkeys", "Show Filter Hotkey Badge", true, "Show the Filter hotkey icon/badge in the build menu. #Only applies when using keyboard/mouse, hotkey badges are always shown when using controller");
            ShowRepairHotkeyBadge = Config.Bind("Hotkeys", "Show Repair Hotkey Badge", true,
                "Show the Repair hotkey icon/badge in the build menu. #Only applies when using keyboard/mouse, hotkey badges are always shown when using controller");
            EquipToggle = Config.Bind("Hotkeys", "Equip Toggle", true,
                "If true, the Repair hotkey equips your hammer first if it isn't equipped (it must be in your inventory), then switches to Repair; pressing it again while already in Repair mode unequips the hammer.");
            ReequipPreviousGear = Config.Bind("Hotkeys", "Re-equip Previous Gear", true,
                "Re-equips previous gear when unequipping the hammer with the repair hotkey. Only has an effect if Equip Toggle is enabled.");
            VerboseLogging = Config.Bind("Debug", "Verbose Logging", false, "Write extra diagnostic information to the BepInEx log (patch results, badge discovery, tab-switch timings). Leave off unless you're troubleshooting.");
            // Runs before the subscriptions so the badge strings exist from the first frame, not
            // only after a setting changes.
            RefreshShortcutText();
            _shortcutChangedHandler = (_, _) => RefreshShortcutText();
            RepairHotkey.SettingChanged += _shortcutChangedHandler;
            FilterHotkey.SettingChanged += _shortcutChangedHandler;
            PreviousTabHotkey.SettingChanged += _shortcutChangedHandler;
            NextTabHotkey.SettingChanged += _shortcutChangedHandler;
            try
            {
                _harmony = new HarmonyLib.Harmony(PluginGuid);
                InstallPatches();
                Log.LogInfo($"{PluginName} {PluginVersion} loaded. Repair hotkey: {RepairHotkey.Value}; Filter hotkey: {FilterHotkey.Value}");
            }
            catch (Exception ex)
            {
                Log.LogError($"Could not install patches: {ex}");
                // Rolls back whatever patches went in before the failure; Update and LateUpdate
                // still run afterwards with whatever BuildUi the search finds.
                _harmony?.UnpatchSelf();
                _harmony = null;
            }
        }

        /// <summary>
        /// Unity stops calling Update and LateUpdate while the component is disabled; this only
        /// records that in the verbose log.
        /// </summary>
        private void OnDisable()
        {
            Dbg("Plugin component disabled; hotkeys and badge syncing are not running.");
        }

        /// <summary>
        /// Unsubscribes the shared handler from all four shortcut entries and removes this plugin's
        /// patches.
        /// </summary>
        private void OnDestroy()
        {
            Dbg("Plugin component destroyed; unpatching.");
            if (_shortcutChangedHandler != null)
            {
                RepairHotkey.SettingChanged -= _shortcutChangedHandler;
                FilterHotkey.SettingChanged -= _shortcutChangedHandler;
                PreviousTabHotkey.SettingChanged -= _shortcutChangedHandler;
                NextTabHotkey.SettingChanged -= _shortcutChangedHandler;
                _shortcutChangedHandler = null;
            }
            _harmony?.UnpatchSelf();
            _harmony = null;
        }

        // ------------------------------------------------------------ diagnostics

        internal static void Dbg(string message)
        {
            // The null check lets Dbg be called before Awake has bound the config entry.
            if (VerboseLogging != null && VerboseLogging.Value)
            {
                Log.LogInfo($"[verbose] {message}");
            }
        }

        /// <summary>
        /// Logs the first exception for each 'where' key and drops later ones, so a step failing
        /// every frame logs once.
        /// </summary>
        private static void LogOnce(string where, Exception ex)
        {
            if (LoggedErrors.Add(where))
            {
                Log.LogError($"{where} failed (further errors from it suppressed): {ex}");
            }
        }

        private static void RefreshShortcutText()
        {
            // The language is recorded first so SyncBadges compares against the language these
            // strings were formatted in.
            _textLanguage = CurrentLanguage();
            _repairText = FormatShortcut(RepairHotkey.Value);
            _filterText = FormatShortcut(FilterHotkey.Value);
            _previousTabText = FormatShortcut(PreviousTabHotkey.Value);
            _nextTabText = FormatShortcut(NextTabHotkey.Value);
            Dbg($"Badge text: repair '{_repairText}', filter '{_filterText}', previous tab '{_previousTabText}', next tab '{_nextTabText}'");
        }

        // ------------------------------------------------------------ hotkeys

        private void Update()
        {
            _updateFrames++;
            if (VerboseLogging.Value && Time.unscaledTime >= _nextHeartbeat)
            {
                // Unscaled time keeps the 60-second heartbeat running while the game is paused at
                // time scale 0.
                _nextHeartbeat = Time.unscaledTime + 60f;
                Dbg($"heartbeat: frames={_updateFrames}, enabled={enabled}, buildUiCached={(_buildUi != null)}, " +
                    $"legacyAnyKey={Input.anyKey}, gameKeyApi={ZInputKeyDown != null}, timeScale={Time.timeScale}");
            }

            BuildUi? ui = null;
            try { ui = GetActiveBuildUi(); } catch (Exception ex) { LogOnce("Build menu lookup", ex); }
            if (ui != null)
            {
                try { HandleTabSwitchHotkeys(ui); } catch (Exception ex) { LogOnce("Tab hotkeys", ex); }
            }

            try { HandleRepairHotkey(ui); } catch (Exception ex) { LogOnce("Repair hotkey", ex); }
        }

        /// <summary>
        /// Runs after every Update of the frame, so the vanilla UI has already refreshed before
        /// badge text and visibility are written over it.
        /// </summary>
        private void LateUpdate()
        {
            try
            {
                BuildUi? ui = GetActiveBuildUi();
                if (ui != null)
                {
                    SyncBadges(ui);
                }
            }
            catch (Exception ex)
            {
                LogOnce("Badge sync", ex);
            }
        }

        /// <summary>
        /// Returns the cached BuildUi, searching for one at most every 2 s while a local player
        /// exists, and null while the menu's GameObject is inactive. An inactive menu keeps its
        /// cache, so closing the menu doesn't start a new search.
        /// </summary>
        private static BuildUi? GetActiveBuildUi()
        {
            BuildUi? ui = _buildUi;
            // Unity's overloaded == makes a destroyed cached BuildUi compare equal to null, which
            // leads to a new search.
            if (ui == null)
            {
                // Resources.FindObjectsOfTypeAll is expensive; only search while a player exists.
                if (Player.m_localPlayer == null || Time.unscaledTime < _nextBuildUiLookup)
                {
                    return null;
                }

                _nextBuildUiLookup = Time.unscaledTime + 2f;
                // FindObjectsOfTypeAll also returns prefabs and other assets; the scene.IsValid
                // check keeps only instances in a loaded scene, and the first such one is cached.
                foreach (BuildUi candidate in Resources.FindObjectsOfTypeAll<BuildUi>())
                {
                    if (candidate != null && candidate.gameObject.scene.IsValid())
                    {
                        CacheBuildUi(candidate);
                        ui = candidate;
                        break;
                    }
                }

                if (ui == null)
                {
                    return null;
                }
            }

            return ui.gameObject.activeInHierarchy ? ui : null;
        }

        /// <summary>
        /// Takes object because the patch postfixes pass __instance untyped. Work is skipped only
        /// when the same BuildUi already has its TabHandler; a different BuildUi clears the tab
        /// badges and their attempt count so they are searched for again.
        /// </summary>
        private static void CacheBuildUi(object instance)
        {
            if (instance is not BuildUi ui)
            {
                return;
            }

            if (_buildUi == ui && _tabHandler != null)
            {
                return;
            }

            if (_buildUi != ui)
            {
                _previousTabBadge = null;
                _nextTabBadge = null;
                _tabBadgeAttempts = 0;
            }

            _buildUi = ui;
            _tabHandler = BuildUiTabHandlerField?.GetValue(ui) as TabHandler;
        }

        /// <summary>
        /// Binds a static ZInput method taking a string and returning bool; null when it is absent,
        /// not static or returns another type, so CreateDelegate never meets a mismatched method.
        /// </summary>
        private static Func<string, bool>? MakeZInputButtonDelegate(Type? type, string methodName)
        {
            if (type == null)
            {
                return null;
            }

            MethodInfo? method = AccessTools.Method(type, methodName, new[] { typeof(string) });
            if (method == null || !method.IsStatic || method.ReturnType != typeof(bool))
            {
                return null;
            }

            return (Func<string, bool>)Delegate.CreateDelegate(typeof(Func<string, bool>), method);
        }

        /// <summary>
        /// Same checks for ResetButtonStatus(string), which must be static and return void.
        /// </summary>
        private static Action<string>? MakeZInputResetDelegate(Type? type)
        {
            if (type == null)
            {
                return null;
            }

            MethodInfo? method = AccessTools.Method(type, "ResetButtonStatus", new[] { typeof(string) });
            if (method == null || !method.IsStatic || method.ReturnType != typeof(void))
            {
                return null;
            }

            return (Action<string>)Delegate.CreateDelegate(typeof(Action<string>), method);
        }

        /// <summary>Binds ZInput's static key check (KeyCode, or KeyCode plus bool) as a
        /// delegate; null when the game doesn't offer it.</summary>
        private static Func<KeyCode, bool>? MakeZInputKeyDelegate(Type? type, string methodName)
        {
            if (type == null)
            {
                return null;
            }

            // First shape: a static GetKey-style method taking only a KeyCode.
            MethodInfo? method = AccessTools.Method(type, methodName, new[] { typeof(KeyCode) });
            if (method != null && method.IsStatic && method.ReturnType == typeof(bool))
            {
                return (Func<KeyCode, bool>)Delegate.CreateDelegate(typeof(Func<KeyCode, bool>), method);
            }

            // Second shape: the overload with an extra bool, wrapped so callers pass just the key;
            // the bool is always passed as false.
            MethodInfo? overload = AccessTools.Method(type, methodName, new[] { typeof(KeyCode), typeof(bool) });
            if (overload != null && overload.IsStatic && overload.ReturnType == typeof(bool))
            {
                Func<KeyCode, bool, bool> inner = (Func<KeyCode, bool, bool>)Delegate.CreateDelegate(
                    typeof(Func<KeyCode, bool, bool>), overload);
                return key => inner(key, false);
            }

            return null;
        }

        /// <summary>
        /// Binds a static parameterless bool method such as IsGamepadActive; null on any shape
        /// mismatch.
        /// </summary>
        private static Func<bool>? MakeStaticBoolDelegate(Type? type, string methodName)
        {
            if (type == null)
            {
                return null;
            }

            MethodInfo? method = AccessTools.Method(type, methodName, Type.EmptyTypes);
            if (method == null || !method.IsStatic || method.ReturnType != typeof(bool))
            {
                return null;
            }

            return (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), method);
        }

        /// <summary>
        /// True only when each modifier is held according to the game's input; an empty modifier
        /// set gives true. Callers must have checked ZInputKeyHeld for null first.
        /// </summary>
        private static bool ModifiersHeldViaGame(KeyboardShortcut shortcut)
        {
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (!ZInputKeyHeld!(modifier))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Tries BepInEx's own IsDown first; if that misses, accepts the press when the game's
        /// key-down check sees the main key and every modifier is held, logging the first 5 such
        /// fallbacks as warnings.
        /// </summary>
        internal static bool ShortcutDown(KeyboardShortcut shortcut)
        {
            if (shortcut.IsDown())
            {
                return true;
            }

            // Fallback for keys the legacy Input class misses.
            if (ZInputKeyDown == null || ZInputKeyHeld == null || shortcut.MainKey == KeyCode.None)
            {
                return false;
            }

            try
            {
                if (!ZInputKeyDown(shortcut.MainKey) || !ModifiersHeldViaGame(shortcut))
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            if (_fallbackWarnings < 5)
            {
                _fallbackWarnings++;
                Log.LogWarning($"Legacy input missed '{shortcut}' but the game's input saw it; using the game's input (warning {_fallbackWarnings}/5).");
            }

            return true;
        }

        /// <summary>
        /// Held-state counterpart of ShortcutDown, used by the rewritten filter key check; same
        /// fallback to the game's input but without warnings.
        /// </summary>
        internal static bool ShortcutPressed(KeyboardShortcut shortcut)
        {
            if (shortcut.IsPressed())
            {
                return true;
            }

            if (ZInputKeyHeld == null || shortcut.MainKey == KeyCode.None)
            {
                return false;
            }

            try
            {
                return ZInputKeyHeld(shortcut.MainKey) && ModifiersHeldViaGame(shortcut);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs every frame with the menu open or closed: first advances a pending equip, then
        /// forgets saved gear once the hammer was unequipped some other way, and only then tests
        /// the hotkey.
        /// </summary>
        private static void HandleRepairHotkey(BuildUi? ui)
        {
            if (_pendingHammer != null)
            {
                ContinuePendingRepair(Player.m_localPlayer);
            }

            // Clearing here keeps a later hotkey unequip from restoring gear remembered before a
            // manual unequip of the same hammer.
            if (_savedHammer != null && _pendingHammer == null && !_savedHammer.m_equipped)
            {
                ClearSavedGear("the hammer is no longer equipped");
            }

            if (!ShortcutDown(RepairHotkey.Value))
            {
                return;
            }

            Dbg("Repair hotkey press detected.");
            PerformRepairAction(ui);
        }

        /// <summary>Re-equips a remembered item after the hammer is unequipped.</summary>
        private static void ReequipSaved(Player player, ItemDrop.ItemData item, string hand)
        {
            Inventory? inventory = player.GetInventory();
            if (inventory == null || !inventory.ContainsItem(item))
            {
                Dbg($"Equip toggle: previous {hand} item is no longer in the inventory; not re-equipping.");
                return;
            }

            if (player.IsItemEquiped(item))
            {
                return;
            }

            bool requested = RequestEquip(player, item);
            Dbg($"Equip toggle: re-equipping '{item.m_shared.m_name}' ({hand}): {(requested ? "requested" : "refused")}.");
        }

        /// <summary>
        /// Always clears all three fields; the reason only matters for the verbose log, and only
        /// when there was gear to forget.
        /// </summary>
        private static void ClearSavedGear(string? reason)
        {
            if (reason != null && (_savedRight != null || _savedLeft != null))
            {
                Dbg($"Equip toggle: forgetting remembered gear ({reason}).");
            }

            _savedHammer = null;
            _savedRight = null;
            _savedLeft = null;
        }

        /// <summary>Gamepad version of the repair hotkey: Alt + Y (JoyAltKeys + JoyButtonY)
        /// while a gamepad is the active input.</summary>
        private static bool ControllerRepairComboPressed()
        {
            if (ZInputButtonDown == null || ZInputButton == null || IsGamepadActive == null)
            {
                return false;
            }

            try
            {
                // Y must go down this frame while Alt is held and a gamepad is the active input;
                // each delegate was null-checked above and any exception counts as not pressed.
                return ZInputButtonDown("JoyButtonY") && ZInputButton("JoyAltKeys") && IsGamepadActive();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Harmony prefix on InventoryGui.Update, installed only when the button delegates exist.
        /// It runs before the inventory's own input handling, so when the combo triggers a repair
        /// action the buttons are reset before the inventory reads them.
        /// </summary>
        private static void InventoryGuiUpdatePrefix()
        {
            try
            {
                if (!ControllerRepairComboPressed())
                {
                    return;
                }

                // Leave the combo to the build menu while it is open.
                if (Hud.IsPieceSelectionVisible())
                {
                    return;
                }

                Player? player = Player.m_localPlayer;
                if (player == null || !CanTakeInput(player))
                {
                    return;
                }

                Dbg("Controller Alt + Y press detected.");
                // The buttons are left untouched when the action was not handled, so the combo
                // keeps its vanilla effect then.
                if (!PerformRepairAction(null))
                {
                    return;
                }

                // Reset the buttons so no other binding (Inventory, ...) reacts to the combo.
                ZInputResetButton?.Invoke("JoyButtonY");
                ZInputResetButton?.Invoke("Inventory");
                ZInputResetButton?.Invoke("JoyInventory");
            }
            catch (Exception ex)
            {
                LogOnce("Controller repair combo", ex);
            }
        }

        /// <summary>
        /// Decides what one press does and returns whether it was handled: refused while text input
        /// is active or there is no player; equips the hammer when none is equipped (Equip Toggle
        /// only); unequips it when Repair is selected and no menu is open (Equip Toggle only);
        /// otherwise selects Repair.
        /// </summary>
        private static bool PerformRepairAction(BuildUi? ui)
        {
            string? blocker = GetTextInputBlocker(ui);
            if (blocker != null)
            {
                Dbg($"Repair hotkey ignored: {blocker} is active.");
                return false;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Dbg("Repair hotkey ignored: no local player.");
                return false;
            }

            if (_pendingHammer != null)
            {
                Dbg("Repair hotkey ignored: still waiting for the hammer to finish equipping.");
                // A press during a pending equip counts as handled, so the controller combo still
                // consumes its buttons.
                return true;
            }

            bool equipToggle = EquipToggle.Value;
            if (!HasEquippedCraftingHammer(player))
            {
                if (!equipToggle)
                {
                    Dbg("Repair hotkey ignored: no hammer equipped (EquipToggle is off).");
                    return false;
                }

                if (!CanTakeInput(player))
                {
                    Dbg("Repair hotkey ignored: the game isn't taking player input (inventory, map or a menu is open).");
                    return false;
                }

                return BeginEquipHammer(player);
            }

            // With the build menu open a press always goes on to select Repair instead of putting
            // the hammer away.
            bool hasMenuContext = ui != null || Hud.IsPieceSelectionVisible();
            if (equipToggle && !hasMenuContext && IsRepairSelected(player))
            {
                if (!CanTakeInput(player))
                {
                    Dbg("Repair hotkey ignored: the game isn't taking player input (inventory, map or a menu is open).");
                    return false;
                }

                UnequipHammer(player);
                return true;
            }

            // Reached with the menu open, with Repair not yet selected, or with Equip Toggle off.
            return SelectRepairPiece(player);
        }

        private static bool IsRepairSelected(Player player)
        {
            // True only when a piece is selected and it is flagged as the Repair piece.
            Piece? selected = player.GetSelectedPiece();
            return selected != null && selected.m_repairPiece;
        }

        /// <summary>
        /// Searches only the player's current build pieces, so it fails when the active category
        /// holds no Repair piece; on success it also closes the build menu.
        /// </summary>
        private static bool SelectRepairPiece(Player player)
        {
            List<Piece> pieces = player.GetBuildPieces();
            if (pieces == null)
            {
                return false;
            }

            Piece? repair = pieces.FirstOrDefault(piece => piece != null && piece.m_repairPiece);
            if (repair == null)
            {
                Dbg("Repair hotkey pressed, but no vanilla Repair piece was found in the current build category.");
                return false;
            }

            if (player.SetSelectedPiece(repair))
            {
                Dbg("Selected the vanilla Repair piece.");
                Hud.CloseBuildUi();
                return true;
            }

            return false;
        }

        /// <summary>False while the game isn't taking player input (inventory, map, a menu
        /// or chat is open).</summary>
        private static bool CanTakeInput(Player player)
        {
            if (TakeInputMethod == null)
            {
                return true; // unknown Valheim version: attempt the equip anyway
            }

            try
            {
                object? result = TakeInputMethod.Invoke(player, null);
                return result is not bool takesInput || takesInput;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// A hammer here is a Tool using the build skill whose shared m_name contains 'hammer',
        /// ignoring case; items without shared data never match.
        /// </summary>
        private static bool IsCraftingHammer(ItemDrop.ItemData item)
        {
            return item.m_shared != null
                && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool
                && item.m_shared.m_skillType == Skills.SkillType.BuildSkill
                && item.m_shared.m_name.IndexOf("hammer", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Prefers the equipped hammer; otherwise the first hammer in grid order.</summary>
        private static ItemDrop.ItemData? FindCraftingHammer(Player player)
        {
            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                return null;
            }

            ItemDrop.ItemData? firstInGrid = null;
            foreach (ItemDrop.ItemData? item in inventory.GetAllItemsInGridOrder())
            {
                if (item == null || !IsCraftingHammer(item))
                {
                    continue;
                }

                // An equipped hammer wins even when an unequipped one comes earlier in grid order.
                if (item.m_equipped)
                {
                    return item;
                }

                firstInGrid ??= item;
            }

            return firstInGrid;
        }

        /// <summary>Equips through Player.ToggleEquipped when the game has it, otherwise
        /// through Humanoid.EquipItem(item, true).</summary>
        private static bool RequestEquip(Player player, ItemDrop.ItemData item)
        {
            try
            {
                if (ToggleEquippedMethod != null)
                {
                    object? result = ToggleEquippedMethod.Invoke(player, new object[] { item });
                    // A null or non-bool result counts as refused.
                    return result is bool accepted && accepted;
                }

                return player.EquipItem(item, true);
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps the TargetInvocationException that the reflective
                // Invoke wraps around the game's exception.
                Log.LogWarning($"Could not equip '{item.m_shared.m_name}': {ex.GetBaseException().Message}");
                return false;
            }
        }

        /// <summary>Remembers the current right/left gear, then asks the game to equip the
        /// hammer. The Repair piece is selected once the hammer is actually in place.</summary>
        private static bool BeginEquipHammer(Player player)
        {
            ItemDrop.ItemData? hammer = FindCraftingHammer(player);
            if (hammer == null)
            {
                Dbg("Repair hotkey ignored: no hammer in the inventory.");
                return false;
            }

            // An already queued equip counts as handled; no gear is recorded and no pending wait
            // starts for this press.
            if (player.IsEquipActionQueued(hammer))
            {
                Dbg("Repair hotkey ignored: the hammer's equip is already queued.");
                return true;
            }

            // Gear is recorded before the request, while RightItem and LeftItem still hold the
            // previous items; a refusal clears it again.
            _savedHammer = hammer;
            _savedRight = player.RightItem;
            _savedLeft = player.LeftItem;

            if (!RequestEquip(player, hammer))
            {
                Dbg("Equip toggle: the game refused to equip the hammer.");
                ClearSavedGear(null);
                return false;
            }

            // Pending wait starts now; a _pendingGraceUntil of 0 means no grace timer is running
            // yet.
            _pendingHammer = hammer;
            _pendingStarted = Time.time;
            _pendingGraceUntil = 0f;
            Dbg($"Equip toggle: equipping '{hammer.m_shared.m_name}' (remembered right: {_savedRight?.m_shared.m_name ?? "none"}, left: {_savedLeft?.m_shared.m_name ?? "none"}).");
            ContinuePendingRepair(player); // catches an already-complete equip within the same keypress
            return true;
        }

        /// <summary>Selects Repair once the pending hammer is equipped and placement mode is
        /// on; gives up after a grace period once the equip is no longer queued, or after the
        /// hard cap.</summary>
        private static void ContinuePendingRepair(Player player)
        {
            ItemDrop.ItemData? pending = _pendingHammer;
            if (pending == null)
            {
                return;
            }

            // Time.time is scaled time, so the 90-second cap does not advance while the time scale
            // is 0.
            if (player == null || Time.time - _pendingStarted > PendingHardCapSeconds)
            {
                Dbg("Equip toggle: gave up waiting for the hammer to equip.");
                _pendingHammer = null;
                ClearSavedGear(null);
                return;
            }

            // Waits for place mode as well as the equipped flag before selecting Repair.
            if (pending.m_equipped && player.InPlaceMode())
            {
                _pendingHammer = null;
                Dbg("Equip toggle: the hammer is equipped; selecting Repair.");
                SelectRepairPiece(player);
                return;
            }

            if (player.IsEquipActionQueued(pending))
            {
                _pendingGraceUntil = 0f; // the delayed equip is still coming
                return;
            }

            // Example: the equip stops being queued at t = 10 without the hammer equipped; grace
            // is set to 11.5, and if it still isn't equipped once Time.time passes 11.5 the wait
            // ends and saved gear is cleared.
            if (_pendingGraceUntil <= 0f)
            {
                _pendingGraceUntil = Time.time + PendingGraceSeconds;
            }

            if (Time.time > _pendingGraceUntil)
            {
                Dbg("Equip toggle: the hammer is no longer queued and isn't equipped; giving up.");
                _pendingHammer = null;
                ClearSavedGear(null);
            }
        }

        /// <summary>Unequips the hammer, closes the build menu and, if enabled, re-equips the
        /// gear remembered when the hammer was equipped.</summary>
        private static void UnequipHammer(Player player)
        {
            ItemDrop.ItemData? hammer = FindCraftingHammer(player);
            if (hammer == null || !hammer.m_equipped)
            {
                return;
            }

            ItemDrop.ItemData? rightToRestore = null;
            ItemDrop.ItemData? leftToRestore = null;
            // Gear is restored only when this exact hammer object was equipped by the hotkey and
            // re-equipping is enabled; otherwise nothing is re-equipped.
            if (ReequipPreviousGear.Value && ReferenceEquals(_savedHammer, hammer))
            {
                rightToRestore = _savedRight;
                leftToRestore = _savedLeft;
            }

            // Cleared before unequipping, so the saved gear is used at most once even if a later
            // step fails.
            ClearSavedGear(null);

            player.UnequipItem(hammer, true);
            Dbg("Equip toggle: unequipped the hammer.");
            if (Hud.IsPieceSelectionVisible()) { Hud.CloseBuildUi(); }

            // The right-hand item is restored before the left-hand item.
            if (rightToRestore != null) { ReequipSaved(player, rightToRestore, "right hand"); }
            if (leftToRestore != null) { ReequipSaved(player, leftToRestore, "left hand"); }
        }

        /// <summary>
        /// Handles one tab step per frame, with Previous winning when both keys go down. It refuses
        /// while text input or a blocking element is active, walks from the active tab in the
        /// chosen direction skipping tabs without a button, and switches by invoking that tab
        /// button's onClick.
        /// </summary>
        private static void HandleTabSwitchHotkeys(BuildUi ui)
        {
            // Both keys are read before any early return, so each ShortcutDown call sees this
            // frame's press.
            bool previousDown = ShortcutDown(PreviousTabHotkey.Value);
            bool nextDown = ShortcutDown(NextTabHotkey.Value);
            if (!previousDown && !nextDown)
            {
                return;
            }

            Dbg($"Tab hotkey press detected (previous: {previousDown}, next: {nextDown}).");

            string? blocker = GetTextInputBlocker(ui);
            if (blocker != null)
            {
                Dbg($"Tab hotkey ignored: {blocker} is active.");
                return;
            }

            TabHandler? tabHandler = _tabHandler;
            if (tabHandler == null || !tabHandler.isActiveAndEnabled)
            {
                Dbg("Tab hotkey ignored: the build menu's tab handler is missing or disabled.");
                return;
            }

            // Any active blocking element listed by the handler stops the switch, as long as it is
            // set active itself.
            foreach (GameObject? blockingElement in tabHandler.m_blockingElements)
            {
                if (blockingElement != null && blockingElement.activeSelf)
                {
                    Dbg($"Tab hotkey ignored: blocking element '{blockingElement.name}' is visible.");
                    return;
                }
            }

            List<TabHandler.Tab> tabs = tabHandler.m_tabs;
            int count = tabs.Count;
            // With fewer than two tabs there is nothing to switch to.
            if (count < 2)
            {
                return;
            }

            int step = previousDown ? -1 : 1;
            int activeTab = tabHandler.GetActiveTab();
            int tabIndex = activeTab;
            // Example: 4 tabs, active tab 3, step +1, cycling on: next = 4 wraps to (4 + 4) % 4 =
            // 0; if tab 0 has no button the loop tries 1, stopping after at most 4 attempts. With
            // cycling off a press at either end is ignored.
            for (int attempt = 0; attempt < count; attempt++)
            {
                int next = tabIndex + step;
                if (next < 0 || next >= count)
                {
                    if (!tabHandler.m_cycling)
                    {
                        return;
                    }

                    next = (next + count) % count;
                }

                tabIndex = next;
                if (tabs[tabIndex].m_button != null)
                {
                    break;
                }
            }

            // Also reached when every other tab lacks a button and the walk came back round to the
            // active tab.
            if (tabIndex == activeTab || tabs[tabIndex].m_button == null)
            {
                return;
            }

            try
            {
                // The click is timed only with verbose logging on; Stopwatch ticks are converted
                // to milliseconds through Stopwatch.Frequency.
                long started = VerboseLogging.Value ? Stopwatch.GetTimestamp() : 0;
                tabs[tabIndex].m_button.onClick.Invoke();
                if (VerboseLogging.Value)
                {
                    double ms = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
                    Dbg($"Tab {activeTab} -> {tabIndex}: tab click took {ms:F2} ms");
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning($"Could not switch build-menu tab: {ex.GetBaseException().Message}");
            }
        }

        /// <summary>
        /// Names the first active text-entry surface, or null when none is; the filter field is
        /// checked only when a BuildUi is passed, so with the menu closed it is not consulted.
        /// </summary>
        private static string? GetTextInputBlocker(BuildUi? ui)
        {
            if (UnifiedPopup.IsVisible())
            {
                return "a popup";
            }

            if (global::Console.IsVisible())
            {
                return "the console";
            }

            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return "chat";
            }

            if (TextInput.IsVisible())
            {
                return "a text input window";
            }

            if (Minimap.InTextInput())
            {
                return "map text input";
            }

            if (ui != null && ui.SearchFieldFocused)
            {
                return "the build menu filter field";
            }

            return null;
        }

        /// <summary>
        /// Scans every inventory item for one that is equipped and passes IsCraftingHammer.
        /// </summary>
        private static bool HasEquippedCraftingHammer(Player player)
        {
            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                return false;
            }

            foreach (ItemDrop.ItemData? item in inventory.GetAllItemsInGridOrder())
            {
                if (item != null && item.m_equipped && IsCraftingHammer(item))
                {
                    return true;
                }
            }

            return false;
        }

        // ------------------------------------------------------------ patches

        private void InstallPatches()
        {
            if (BuildUiType == null)
            {
                throw new MissingMemberException("Could not find game type BuildUi.");
            }

            MethodInfo updateTagButtons = AccessTools.Method(BuildUiType, "UpdateTagButtons", new[] { typeof(bool) })
                ?? throw new MissingMethodException("BuildUi.UpdateTagButtons not found.");
            MethodInfo updatePieceButtons = AccessTools.Method(BuildUiType, "UpdatePieceButtons")
                ?? throw new MissingMethodException("BuildUi.UpdatePieceButtons not found.");
            MethodInfo navigationUpdate = AccessTools.Method(BuildUiType, "NavigationUpdate")
                ?? throw new MissingMethodException("BuildUi.NavigationUpdate not found.");

            _harmony!.Patch(
                updateTagButtons,
                postfix: new HarmonyMethod(typeof(BuildMenuQOLPlugin), nameof(UpdateTagButtonsPostfix)));
            _harmony.Patch(
                updatePieceButtons,
                postfix: new HarmonyMethod(typeof(BuildMenuQOLPlugin), nameof(UpdatePieceButtonsPostfix)));
            // The transpiler swaps NavigationUpdate's hard-coded F key check for the configured
            // Filter hotkey.
            _harmony.Patch(
                navigationUpdate,
                transpiler: new HarmonyMethod(typeof(BuildMenuQOLPlugin), nameof(NavigationUpdateTranspiler)));

            MethodInfo? tabHandlerUpdate = AccessTools.Method(typeof(TabHandler), "Update");
            if (tabHandlerUpdate != null)
            {
                _harmony.Patch(
                    tabHandlerUpdate,
                    prefix: new HarmonyMethod(typeof(BuildMenuQOLPlugin), nameof(TabHandlerUpdatePrefix)),
                    postfix: new HarmonyMethod(typeof(BuildMenuQOLPlugin), nameof(TabHandlerUpdatePostfix)));
                Dbg("Installed TabHandler keyboard-navigation interception.");
            }
            else
            {
                Log.LogWarning("Could not find TabHandler.Update; vanilla tab-key interception was not installed.");
            }

            MethodInfo? inventoryGuiUpdate = AccessTools.Method(typeof(InventoryGui), "Update");
            // The prefix calls all three button delegates, so it is installed only when each of
            // them exists.
            if (inventoryGuiUpdate != null && ZInputButton != null && ZInputButtonDown != null && ZInputResetButton != null)
            {
                _harmony.Patch(
                    inventoryGuiUpdate,
                    prefix: new HarmonyMethod(typeof(BuildMenuQOLPlugin), nameof(InventoryGuiUpdatePrefix)));
                Dbg("Installed the controller repair combo (Alt + Y).");
            }
            else
            {
                Log.LogWarning("Could not hook InventoryGui.Update or the ZInput button API; the controller repair combo was not installed.");
            }
        }

        /// <summary>Turns off the build menu TabHandler's own keyboard input for the duration
        /// of its Update, so only the configured tab hotkeys switch its tabs; the postfix
        /// restores the setting.</summary>
        private static void TabHandlerUpdatePrefix(TabHandler __instance, ref bool __state)
        {
            __state = false;
            // Other TabHandler instances are left alone; __state stays false so the postfix
            // restores nothing for them.
            if (!ReferenceEquals(__instance, _tabHandler))
            {
                return;
            }

            if (__instance.m_keybaordInput)
            {
                __instance.m_keybaordInput = false;
                __state = true;
            }
        }

        /// <summary>
        /// Restores m_keybaordInput only when the prefix turned it off, as carried in Harmony's
        /// __state.
        /// </summary>
        private static void TabHandlerUpdatePostfix(TabHandler __instance, bool __state)
        {
            if (__state)
            {
                __instance.m_keybaordInput = true;
            }
        }

        /// <summary>
        /// Runs after the vanilla tag buttons refresh: caches the BuildUi and, on the recent-pieces
        /// tab when the build tool doesn't hide the advanced menu, calls SetTagListActive(true,
        /// true).
        /// </summary>
        private static void UpdateTagButtonsPostfix(object __instance)
        {
            CacheBuildUi(__instance);
            if (!IsRecentTab(__instance))
            {
                return;
            }

            object? buildTool = CurrentBuildToolField?.GetValue(__instance);
            if (buildTool == null || IsAdvancedMenuHidden(buildTool))
            {
                return;
            }

            SetTagListActiveMethod?.Invoke(__instance, new object[] { true, true });
        }

        /// <summary>
        /// Runs after each piece-button refresh. It keeps the filter badge current, and outside the
        /// recent tab only re-attaches the repair badge to an existing special button. On the
        /// recent tab it puts a Repair piece on the special button, creating that button from the
        /// piece-button prefab when none exists.
        /// </summary>
        private static void UpdatePieceButtonsPostfix(object __instance)
        {
            CacheBuildUi(__instance);
            Component? searchField = SearchFieldField?.GetValue(__instance) as Component;
            if (searchField != null)
            {
                EnsureFilterBadge(searchField);
            }

            if (!IsRecentTab(__instance))
            {
                if (searchField != null &&
                    SpecialPieceButtonField?.GetValue(__instance) is Component hintedSpecialButton)
                {
                    CreateRepairHotkeyBadge(hintedSpecialButton.gameObject, searchField);
                }

                return;
            }

            object? buildTool = CurrentBuildToolField?.GetValue(__instance);
            if (buildTool == null || IsAdvancedMenuHidden(buildTool))
            {
                return;
            }

            // m_availablePieces is read from the build tool's runtime type because
            // CurrentBuildToolField yields an untyped object.
            IEnumerable<Piece>? availablePieces = AccessTools.Field(buildTool.GetType(), "m_availablePieces")?.GetValue(buildTool) as IEnumerable<Piece>;
            if (availablePieces == null)
            {
                return;
            }

            Piece? repair = availablePieces.FirstOrDefault(piece => piece != null && piece.m_repairPiece);
            // When the build tool's list has no Repair piece, the player's current build pieces
            // are searched as well.
            if (repair == null && Player.m_localPlayer != null)
            {
                repair = Player.m_localPlayer.GetBuildPieces()?.FirstOrDefault(piece => piece != null && piece.m_repairPiece);
            }

            if (repair == null)
            {
                return;
            }

            // Reuse path: an existing special button is set up with the Repair piece, shown, and
            // its container shown too.
            if (SpecialPieceButtonField?.GetValue(__instance) is BuildUiPieceButton existingButton)
            {
                existingButton.Setup(repair, (BuildUi)__instance);
                existingButton.gameObject.SetActive(true);

                if (SpecialButtonsContainerField?.GetValue(__instance) is Transform existingContainer)
                {
                    existingContainer.gameObject.SetActive(true);
                }

                CreateRepairHotkeyBadge(existingButton.gameObject, searchField);
                ConfigureButtonNavigationMethod?.Invoke(__instance, null);
                return;
            }

            // Both the prefab and the container must be present before a new button can be made.
            if (PieceButtonPrefabField?.GetValue(__instance) is not GameObject prefab ||
                SpecialButtonsContainerField?.GetValue(__instance) is not Transform container)
            {
                Log.LogWarning("Couldn't access the vanilla special-button prefab/container.");
                return;
            }

            GameObject buttonObject = Instantiate(prefab, container);
            // First sibling places the new button at the start of the container's order.
            buttonObject.transform.SetAsFirstSibling();
            BuildUiPieceButton? button = buttonObject.GetComponent<BuildUiPieceButton>();
            if (button == null)
            {
                // The clone is destroyed when it lacks the button component, so no half-set-up
                // copy stays in the container.
                Destroy(buttonObject);
                Log.LogWarning("Vanilla special-button prefab has no BuildUiPieceButton.");
                return;
            }

            button.Setup(repair, (BuildUi)__instance);
            buttonObject.SetActive(true);
            container.gameObject.SetActive(true);
            // Stored back into the BuildUi, so the next refresh takes the reuse path above instead
            // of instantiating again.
            SpecialPieceButtonField?.SetValue(__instance, button);
            CreateRepairHotkeyBadge(buttonObject, searchField);
            ConfigureButtonNavigationMethod?.Invoke(__instance, null);
        }

        /// <summary>Runs every LateUpdate while the build menu is up: keeps the badges' text,
        /// visibility and position in sync, and refreshes the key names when the game's
        /// language changes. Text and visibility changes are compare-guarded.</summary>
        private static void SyncBadges(BuildUi ui)
        {
            if (Time.unscaledTime >= _nextLanguageCheck)
            {
                // Polled once a second in unscaled time, so a language change reaches the badges
                // within about a second even while paused.
                _nextLanguageCheck = Time.unscaledTime + 1f;
                if (!string.Equals(CurrentLanguage(), _textLanguage, StringComparison.Ordinal))
                {
                    RefreshShortcutText();
                }
            }

            // Filter and tab badges are vanilla objects, so only their text and Image behaviours
            // are toggled; the repair badge is a clone, so its root is switched too and it also
            // hides while keyboard hints are inactive.
            ApplyBadge(_filterBadge, _filterText, ShowFilterHotkeyBadge.Value, toggleRoot: false);

            if (_repairBadge != null && _repairBadge.Root != null)
            {
                if (_repairButtonTransform != null)
                {
                    PositionRepairBadge(_repairButtonTransform.gameObject);
                }

                ApplyBadge(_repairBadge, _repairText, ShowRepairHotkeyBadge.Value && KeyboardHintsActive(), toggleRoot: true);
            }

            EnsureTabBadges(ui);
            bool tabBadgesVisible = ShowTabSwitchHotkeyBadges.Value;
            ApplyBadge(_previousTabBadge, _previousTabText, tabBadgesVisible, toggleRoot: false);
            ApplyBadge(_nextTabBadge, _nextTabText, tabBadgesVisible, toggleRoot: false);
        }

        /// <summary>
        /// Sets visibility first, then text; text is written only while visible and only when it
        /// differs, and an exception from one text setter is ignored for that component only.
        /// </summary>
        private static void ApplyBadge(BadgeVisuals? badge, string text, bool visible, bool toggleRoot)
        {
            if (badge == null || badge.Root == null)
            {
                return;
            }

            // Root toggling is limited to the cloned repair badge; vanilla badge roots stay under
            // the game's control.
            if (toggleRoot && badge.Root.activeSelf != visible)
            {
                badge.Root.SetActive(visible);
            }

            foreach (Behaviour visual in badge.Visuals)
            {
                if (visual != null && visual.enabled != visible)
                {
                    visual.enabled = visible;
                }
            }

            // A hidden badge keeps its old text; it is brought up to date on the next visible
            // frame.
            if (!visible)
            {
                return;
            }

            foreach (KeyValuePair<Component, PropertyInfo> textEntry in badge.Texts)
            {
                if (textEntry.Key == null)
                {
                    continue;
                }

                try
                {
                    if (textEntry.Value.GetValue(textEntry.Key) as string != text)
                    {
                        textEntry.Value.SetValue(textEntry.Key, text);
                    }
                }
                catch
                {
                }
            }
        }

        // ------------------------------------------------------------ hotkey badges

        private static void EnsureFilterBadge(Component searchField)
        {
            if (ReferenceEquals(_filterField, searchField) && _filterBadge != null && _filterBadge.Root != null)
            {
                return;
            }

            _filterField = searchField;
            Transform? template = FindChildByName(searchField.transform, "Mouse");
            _filterBadge = template != null ? new BadgeVisuals(template.gameObject) : null;
        }

        /// <summary>
        /// Clones the filter field's 'Mouse' badge as a sibling of the repair button so it matches
        /// the vanilla style. An existing clone for the same button and parent is only
        /// repositioned; otherwise the old clone is destroyed and a new one built.
        /// </summary>
        private static void CreateRepairHotkeyBadge(GameObject repairButton, Component? searchField)
        {
            if (searchField == null || repairButton == null)
            {
                return;
            }

            Transform? parent = repairButton.transform.parent;
            if (parent == null)
            {
                return;
            }

            if (_repairBadge != null && _repairBadge.Root != null
                && ReferenceEquals(_repairButtonTransform, repairButton.transform)
                && _repairBadge.Root.transform.parent == parent)
            {
                PositionRepairBadge(repairButton);
                return;
            }

            if (_repairBadge != null && _repairBadge.Root != null)
            {
                Destroy(_repairBadge.Root);
            }

            _repairBadge = null;
            _repairButtonTransform = null;

            Transform? template = FindChildByName(searchField.transform, "Mouse");
            if (template == null)
            {
                Log.LogWarning("Couldn't find the Filter field's keyboard badge to copy its style.");
                return;
            }

            GameObject badge = Instantiate(template.gameObject, parent, false);
            badge.name = "BuildMenuQOLRepairHotkeyBadge";
            badge.SetActive(true);
            // Every object in the clone is forced active, whatever state the template's parts were
            // in.
            foreach (Transform child in badge.GetComponentsInChildren<Transform>(true))
            {
                child.gameObject.SetActive(true);
            }

            // UIInputHint behaviours copied from the template are disabled, matched by type name;
            // the clone's visibility is then set by ApplyBadge.
            foreach (Behaviour behaviour in badge.GetComponentsInChildren<Behaviour>(true))
            {
                if (behaviour.GetType().Name.Contains("UIInputHint"))
                {
                    behaviour.enabled = false;
                }
            }

            // Copies the template's size and resets scale to 1, so the clone keeps the template's
            // size under its new parent.
            if (badge.transform is RectTransform badgeRect)
            {
                if (template is RectTransform templateRect)
                {
                    badgeRect.sizeDelta = templateRect.sizeDelta;
                }

                badgeRect.localScale = Vector3.one;
            }

            _repairBadge = new BadgeVisuals(badge);
            _repairButtonTransform = repairButton.transform;
            PositionRepairBadge(repairButton);
            // Later siblings draw over earlier ones in Unity UI, so this keeps the badge above the
            // button.
            badge.transform.SetAsLastSibling();
            ApplyBadge(_repairBadge, _repairText, ShowRepairHotkeyBadge.Value && KeyboardHintsActive(), toggleRoot: true);
            Dbg("Created the Repair hotkey badge.");
        }

        /// <summary>
        /// Places the badge 12 units left of and 12 above the button's top-left corner in world
        /// space; e.g. a corner at (100, 200, 0) puts it at (88, 212, 0). Moving it to the last
        /// sibling keeps it drawn over the button.
        /// </summary>
        private static void PositionRepairBadge(GameObject repairButton)
        {
            if (_repairBadge == null || _repairBadge.Root == null
                || _repairBadge.Root.transform is not RectTransform badgeRect
                || repairButton.transform is not RectTransform buttonRect)
            {
                return;
            }

            buttonRect.GetWorldCorners(WorldCorners);
            badgeRect.position = WorldCorners[1] + new Vector3(-12f, 12f, 0f);
            badgeRect.SetAsLastSibling();
        }

        /// <summary>
        /// Retries discovery at most once a second and at most three times per BuildUi, warning
        /// only on the third try if a badge is still absent; CacheBuildUi resets the count for a
        /// new BuildUi.
        /// </summary>
        private static void EnsureTabBadges(BuildUi ui)
        {
            if (_previousTabBadge != null && _previousTabBadge.Root != null
                && _nextTabBadge != null && _nextTabBadge.Root != null)
            {
                return;
            }

            if (_tabBadgeAttempts >= MaxTabBadgeAttempts || Time.unscaledTime < _nextTabBadgeSearch)
            {
                return;
            }

            _nextTabBadgeSearch = Time.unscaledTime + 1f;
            _tabBadgeAttempts++;
            CacheTabHotkeyBadges(ui);

            if (_tabBadgeAttempts >= MaxTabBadgeAttempts &&
                (_previousTabBadge == null || _nextTabBadge == null))
            {
                Log.LogWarning("Could not locate the tab-switch hotkey badges; they will keep showing the vanilla keys. Enable VerboseLogging for details.");
            }
        }

        /// <summary>
        /// Finds the tab bar's UIInputHint and collects text components under its keyboard/mouse
        /// hint (or the hint itself), skipping any under the two gamepad hints. The leftmost and
        /// rightmost labels are climbed to their own badge roots; when both reach the same node
        /// nothing is cached and a later attempt may retry.
        /// </summary>
        private static void CacheTabHotkeyBadges(BuildUi ui)
        {
            Component? hint = FindTabInputHint(ui);
            if (hint == null)
            {
                Dbg("Tab badge discovery: no UIInputHint found for the tab bar.");
                return;
            }

            GameObject? mouseKeyboardHint = GetHintObject(hint, "m_mouseKeyboardHint");
            GameObject? gamepadHint = GetHintObject(hint, "m_gamepadHint");
            GameObject? gamepadMouseHint = GetHintObject(hint, "m_gamepadMouseHint");
            Transform scope = mouseKeyboardHint != null ? mouseKeyboardHint.transform : hint.transform;

            if (VerboseLogging.Value)
            {
                string where = mouseKeyboardHint != null ? mouseKeyboardHint.name : "none";
                Dbg($"Tab badge discovery: hint at {GetPath(hint.transform)}; keyboard hint object: {where}");
                DumpHierarchy(scope);
            }

            List<Component> texts = new List<Component>();
            foreach (Component component in scope.GetComponentsInChildren<Component>(true))
            {
                if (component == null || !TryGetTextProperty(component.GetType(), out PropertyInfo? _))
                {
                    continue;
                }

                Transform? node = component.transform;
                if (gamepadHint != null && node.IsChildOf(gamepadHint.transform))
                {
                    continue;
                }

                if (gamepadMouseHint != null && node.IsChildOf(gamepadMouseHint.transform))
                {
                    continue;
                }

                texts.Add(component);
            }

            if (texts.Count < 2)
            {
                Dbg($"Tab badge discovery found {texts.Count} text element(s) under the tab hint; expected at least 2.");
                return;
            }

            // Sorted by world x, so the previous badge comes from the leftmost label and the next
            // badge from the rightmost; with three or more labels the middle ones are ignored.
            texts.Sort((a, b) => a.transform.position.x.CompareTo(b.transform.position.x));
            Transform leftText = texts[0].transform;
            Transform rightText = texts[texts.Count - 1].transform;

            Transform previousBadge = ClimbToBadgeRoot(leftText, rightText, scope);
            Transform nextBadge = ClimbToBadgeRoot(rightText, leftText, scope);
            if (ReferenceEquals(previousBadge, nextBadge))
            {
                Dbg("Tab badge discovery could not separate the previous and next badges.");
                return;
            }

            _previousTabBadge = new BadgeVisuals(previousBadge.gameObject);
            _nextTabBadge = new BadgeVisuals(nextBadge.gameObject);
            Dbg($"Cached tab badges. Previous: {GetPath(previousBadge)}; Next: {GetPath(nextBadge)}");
        }

        /// <summary>
        /// Returns the first UIInputHint in the BuildUi's hierarchy, inactive ones included, that
        /// is named InputHelp or sits under an ancestor named TabContainer.
        /// </summary>
        private static Component? FindTabInputHint(BuildUi ui)
        {
            if (InputHintType == null)
            {
                return null;
            }

            foreach (Component hint in ui.GetComponentsInChildren(InputHintType, true))
            {
                if (hint == null)
                {
                    continue;
                }

                if (hint.name == "InputHelp" || IsUnder(hint.transform, "TabContainer"))
                {
                    return hint;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads a GameObject field of the UIInputHint by name; null when the type, the field or a
        /// GameObject value is absent.
        /// </summary>
        private static GameObject? GetHintObject(Component hint, string fieldName)
        {
            return InputHintType == null ? null : AccessTools.Field(InputHintType, fieldName)?.GetValue(hint) as GameObject;
        }

        /// <summary>
        /// Checks ancestors only; a node named ancestorName itself does not count.
        /// </summary>
        private static bool IsUnder(Transform node, string ancestorName)
        {
            for (Transform? parent = node.parent; parent != null; parent = parent.parent)
            {
                if (parent.name == ancestorName)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Walks up while the parent still contains none of the other badge's text;
        /// the first parent that does is the other badge's subtree, so the node below it is
        /// this badge's root.</summary>
        private static Transform ClimbToBadgeRoot(Transform text, Transform other, Transform limit)
        {
            Transform node = text;
            // Example: label L under BadgeL under Bar and label R under BadgeR under Bar; climbing
            // from L stops at BadgeL because Bar contains R. It also stops just below limit, so
            // the result never leaves scope.
            while (node.parent != null && node.parent != limit && !other.IsChildOf(node.parent))
            {
                node = node.parent;
            }

            return node;
        }

        /// <summary>True when the gamepad isn't active and the mouse is; when the API can't
        /// answer, keyboard badges stay visible.</summary>
        private static bool KeyboardHintsActive()
        {
            if (IsGamepadActive == null || IsMouseActive == null)
            {
                return true;
            }

            return !IsGamepadActive() && IsMouseActive();
        }

        /// <summary>
        /// GetProperty throws AmbiguousMatchException when more than one 'text' property matches,
        /// e.g. one hiding another, and such types are skipped. Only a non-indexed string property
        /// that can be both read and written is accepted.
        /// </summary>
        private static bool TryGetTextProperty(Type type, out PropertyInfo? property)
        {
            property = null;

            PropertyInfo? candidate;
            try
            {
                candidate = type.GetProperty("text", AnyInstance);
            }
            catch (AmbiguousMatchException)
            {
                return false;
            }

            if (candidate == null || candidate.PropertyType != typeof(string) || candidate.GetIndexParameters().Length != 0
                || !candidate.CanRead || !candidate.CanWrite)
            {
                return false;
            }

            property = candidate;
            return true;
        }

        /// <summary>
        /// Used only by DumpHierarchy; returns null for non-text components and when the getter
        /// throws.
        /// </summary>
        private static string? ReadText(Component component)
        {
            if (!TryGetTextProperty(component.GetType(), out PropertyInfo? property))
            {
                return null;
            }

            try
            {
                return property!.GetValue(component) as string;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Verbose-only recursive log of a subtree listing each component, with its text when it
        /// has one; recursion stops past depth 8 to bound the output.
        /// </summary>
        private static void DumpHierarchy(Transform node, int depth = 0)
        {
            if (!VerboseLogging.Value || depth > 8)
            {
                return;
            }

            List<string> parts = new List<string>();
            foreach (Component component in node.GetComponents<Component>())
            {
                if (component == null)
                {
                    continue;
                }

                string name = component.GetType().Name;
                string? text = ReadText(component);
                if (text != null)
                {
                    name += $"(\"{text}\")";
                }

                parts.Add(name);
            }

            string active = node.gameObject.activeSelf ? string.Empty : " [inactive]";
            Dbg($"  {new string(' ', depth * 2)}{node.name}{active}: {string.Join(", ", parts)}");
            foreach (Transform child in node)
            {
                DumpHierarchy(child, depth + 1);
            }
        }

        /// <summary>
        /// Builds a root-first, slash-separated path by walking up the parents and reversing the
        /// list.
        /// </summary>
        private static string GetPath(Transform transform)
        {
            List<string> parts = new List<string>();
            for (Transform? node = transform; node != null; node = node.parent)
            {
                parts.Add(node.name);
            }

            parts.Reverse();
            return string.Join("/", parts);
        }

        /// <summary>
        /// The root itself is checked too; the first match in GetComponentsInChildren order wins,
        /// inactive objects included.
        /// </summary>
        private static Transform? FindChildByName(Transform root, string name)
        {
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
            {
                if (child.name == name)
                {
                    return child;
                }
            }

            return null;
        }

        /// <summary>The game's currently selected UI language (empty if unavailable).</summary>
        private static string CurrentLanguage()
        {
            try
            {
                // Localization.instance is read as a static property; any failure gives an empty
                // string.
                object? instance = LocalizationInstanceProperty?.GetValue(null);
                return instance == null || GetSelectedLanguageMethod == null
                    ? ""
                    : GetSelectedLanguageMethod.Invoke(instance, null) as string ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>The game's string for a key (by localization token), or null when unknown.</summary>
        private static string? LocalizedKeyName(KeyCode key)
        {
            // Only keys listed in KeyLocalizationTokens are looked up; others fall through to
            // FormatKeyName's own names.
            if (!KeyLocalizationTokens.TryGetValue(key.ToString(), out string? token))
            {
                return null;
            }

            return LocalizeToken(token);
        }

        /// <summary>
        /// Returns null for English or an unknown language, so callers use their own short English
        /// names instead. A result that is empty, starts with '[' or still contains '$' counts as
        /// untranslated.
        /// </summary>
        private static string? LocalizeToken(string token)
        {
            string language = CurrentLanguage();
            if (language.Length == 0 || language.Equals("English", StringComparison.OrdinalIgnoreCase))
            {
                return null; // nothing to localize for
            }

            try
            {
                object? instance = LocalizationInstanceProperty?.GetValue(null);
                if (instance == null || LocalizeMethod == null)
                {
                    return null;
                }

                string? localized = LocalizeMethod.Invoke(instance, new object[] { token }) as string;
                if (string.IsNullOrEmpty(localized) || localized!.StartsWith("[", StringComparison.Ordinal) || localized.IndexOf('$') >= 0)
                {
                    return null; // returned the key itself: no entry for this language
                }

                return localized;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds 'modifiers + key' text: modifiers are sorted by KeyCode name, left/right variants
        /// share one name and duplicates are dropped, and the main key goes last. Example in
        /// English: LeftControl and RightControl with F give 'Ctrl + F'.
        /// </summary>
        private static string FormatShortcut(KeyboardShortcut shortcut)
        {
            List<string> parts = new List<string>();
            foreach (KeyCode modifier in shortcut.Modifiers.OrderBy(key => key.ToString()))
            {
                // Prefer the game's own name; fall back to a short locale-independent
                // name when there is none.
                string name = LocalizedKeyName(modifier) ?? modifier switch
                {
                    KeyCode.LeftControl or KeyCode.RightControl => "Ctrl",
                    KeyCode.LeftShift or KeyCode.RightShift => "Shift",
                    KeyCode.LeftAlt or KeyCode.RightAlt => "Alt",
                    _ => modifier.ToString()
                };

                if (!parts.Contains(name))
                {
                    parts.Add(name);
                }
            }

            parts.Add(FormatKeyName(shortcut.MainKey));
            return string.Join(" + ", parts);
        }

        /// <summary>
        /// Tries, in order, the game's translation, a symbol, a short name, the Alpha and Keypad
        /// prefixes, then mouse buttons, else the raw KeyCode name. Examples: Alpha1 gives '1',
        /// KeypadPlus gives 'Num +', Keypad5 gives 'Num 5'.
        /// </summary>
        private static string FormatKeyName(KeyCode key)
        {
            string? localized = LocalizedKeyName(key);
            if (localized != null)
            {
                return localized;
            }

            string raw = key.ToString();
            if (KeySymbols.TryGetValue(raw, out string? symbol))
            {
                return symbol;
            }

            if (KeyShortNames.TryGetValue(raw, out string? shortName))
            {
                return shortName;
            }

            if (raw.StartsWith("Alpha", StringComparison.Ordinal))
            {
                return raw.Substring(5); // "Alpha1" reads as just "1"
            }

            if (raw.StartsWith("Keypad", StringComparison.Ordinal))
            {
                string inner = raw.Substring(6);
                string digitOrSymbol = inner switch
                {
                    "Period" => ".",
                    "Divide" => "/",
                    "Multiply" => "*",
                    "Minus" => "-",
                    "Plus" => "+",
                    "Equals" => "=",
                    _ => inner
                };
                return "Num " + digitOrSymbol;
            }

            // Mouse0 to Mouse2 get button names; higher indices are shown one-based, so Mouse3
            // reads 'Mouse 4'.
            if (raw.StartsWith("Mouse", StringComparison.Ordinal) && int.TryParse(raw.Substring(5), out int index))
            {
                return index switch { 0 => "LMB", 1 => "RMB", 2 => "MMB", _ => $"Mouse {index + 1}" };
            }

            return raw;
        }

        /// <summary>
        /// True when the current piece-list index is in range and that list is the same object as
        /// the recent list; any field absent or of another type gives false.
        /// </summary>
        private static bool IsRecentTab(object buildUi)
        {
            if (PieceListsField?.GetValue(buildUi) is not IList pieceLists ||
                CurrentPieceListField?.GetValue(buildUi) is not int currentIndex ||
                RecentPieceListField?.GetValue(buildUi) is not object recentList)
            {
                return false;
            }

            return currentIndex >= 0 && currentIndex < pieceLists.Count && ReferenceEquals(pieceLists[currentIndex], recentList);
        }

        /// <summary>
        /// Reads the build tool's m_hideAdvancedMenu by name; an absent or non-bool field counts as
        /// not hidden.
        /// </summary>
        private static bool IsAdvancedMenuHidden(object buildTool)
        {
            return AccessTools.Field(buildTool.GetType(), "m_hideAdvancedMenu")?.GetValue(buildTool) is bool hideAdvancedMenu && hideAdvancedMenu;
        }

        /// <summary>
        /// Rewrites NavigationUpdate's calls of ZInput.GetKey(KeyCode.F, true) to
        /// IsConfiguredFilterShortcutPressed, which takes the same parameters, so the pushed
        /// arguments are consumed and ignored. Only the pattern key constant F, ldc.i4.1, call
        /// GetKey matches; other GetKey calls stay as they are.
        /// </summary>
        private static IEnumerable<CodeInstruction> NavigationUpdateTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo? getKey = ZInputType == null ? null :
                AccessTools.Method(ZInputType, "GetKey", new[] { typeof(KeyCode), typeof(bool) });
            MethodInfo? shortcutPressed = AccessTools.Method(
                typeof(BuildMenuQOLPlugin), nameof(IsConfiguredFilterShortcutPressed));

            if (getKey == null)
            {
                Log.LogWarning("Could not find ZInput.GetKey(KeyCode, bool); Filter hotkey remains vanilla.");
                return instructions;
            }

            List<CodeInstruction> code = instructions.ToList();
            int replaced = 0;
            // Starts at 2 so code[i - 2] and code[i - 1] are valid indices.
            for (int i = 2; i < code.Count; i++)
            {
                // BuildUi.NavigationUpdate: ZInput.GetKey(KeyCode.F, exclusive: true)
                if (code[i - 1].opcode != OpCodes.Ldc_I4_1 || code[i].operand is not MethodInfo method)
                {
                    continue;
                }

                if (method != getKey || !IsKeyCodeConstant(code[i - 2], KeyCode.F))
                {
                    continue;
                }

                // Only the call target changes; the opcode and the argument loads before it stay
                // as they were.
                code[i].operand = shortcutPressed;
                replaced++;
            }

            Dbg($"Filter shortcut transpiler replaced {replaced} key check(s).");
            if (replaced == 0)
            {
                Log.LogWarning("Filter shortcut transpiler found no key check to replace; Filter hotkey remains vanilla.");
            }

            return code;
        }

        /// <summary>
        /// Matches every ldc.i4 form that can load the key's integer value; for Ldc_I4_S the
        /// operand is accepted as sbyte, byte or int.
        /// </summary>
        private static bool IsKeyCodeConstant(CodeInstruction instruction, KeyCode key)
        {
            int expected = (int)key;

            // The C# compiler prefers the short forms for 0..8 and sbyte operands.
            if (instruction.opcode == OpCodes.Ldc_I4_S)
            {
                if (instruction.operand is sbyte s) return s == expected;
                if (instruction.operand is byte b) return b == expected;
                if (instruction.operand is int i) return i == expected;
            }

            if (instruction.opcode == OpCodes.Ldc_I4 && instruction.operand is int value)
            {
                return value == expected;
            }

            if (instruction.opcode == OpCodes.Ldc_I4_M1) return expected == -1;
            if (instruction.opcode == OpCodes.Ldc_I4_0) return expected == 0;
            if (instruction.opcode == OpCodes.Ldc_I4_1) return expected == 1;
            if (instruction.opcode == OpCodes.Ldc_I4_2) return expected == 2;
            if (instruction.opcode == OpCodes.Ldc_I4_3) return expected == 3;
            if (instruction.opcode == OpCodes.Ldc_I4_4) return expected == 4;
            if (instruction.opcode == OpCodes.Ldc_I4_5) return expected == 5;
            if (instruction.opcode == OpCodes.Ldc_I4_6) return expected == 6;
            if (instruction.opcode == OpCodes.Ldc_I4_7) return expected == 7;
            if (instruction.opcode == OpCodes.Ldc_I4_8) return expected == 8;
            return false;
        }

        /// <summary>
        /// Mirrors GetKey's parameters so it can replace that call directly; both are ignored and
        /// only the configured Filter hotkey's held state counts, with the null check covering
        /// calls before Awake binds it.
        /// </summary>
        private static bool IsConfiguredFilterShortcutPressed(KeyCode _, bool __)
            => FilterHotkey != null && ShortcutPressed(FilterHotkey.Value);
    }
}
