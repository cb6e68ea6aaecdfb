// A plain stand-in for the game's own types that BuildMenuQOL names (global namespace, as in the
// game), not the game: each does plainly what the plug-in calls on it, written from those calls.
// GameScene builds the scene that the start (example/) and the tests load the plug-in into.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Skills
{
    public enum SkillType { None, BuildSkill }
}

public class ItemDrop
{
    public class ItemData
    {
        /// <summary>
        /// Only three item kinds exist in this stub, while the game's ItemType has many more, and
        /// its members carry other numbers than these.
        /// </summary>
        public enum ItemType { OneHandedWeapon, Shield, Tool }

        public SharedData m_shared = new SharedData();
        public bool m_equipped;

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
            /// <summary>The pieces a build tool offers; null for any other item.</summary>
            public List<Piece>? m_availablePieces;
            public bool m_hideAdvancedMenu;
        }
    }
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public bool m_repairPiece;
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    public void AddItem(ItemDrop.ItemData item) => m_items.Add(item);

    public void RemoveItem(ItemDrop.ItemData item) => m_items.Remove(item);

    public List<ItemDrop.ItemData> GetAllItemsInGridOrder() => m_items.ToList();

    public bool ContainsItem(ItemDrop.ItemData item) => m_items.Contains(item);
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer = null!;
    /// <summary>Seconds between a queued equip and the item being in hand.</summary>
    public float m_equipDelay = 0.5f;
    private readonly Inventory m_inventory = new Inventory();
    private readonly List<KeyValuePair<ItemDrop.ItemData, float>> m_equipQueue = new List<KeyValuePair<ItemDrop.ItemData, float>>();
    private Piece? m_selectedPiece;

    public ItemDrop.ItemData? RightItem { get; private set; }

    public ItemDrop.ItemData? LeftItem { get; private set; }

    public Inventory GetInventory() => m_inventory;

    /// <summary>Unequips an equipped item at once; queues the equip of any other.</summary>
    public bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (item.m_equipped)
        {
            UnequipItem(item, true);
        }
        else if (!IsEquipActionQueued(item))
        {
            m_equipQueue.Add(new KeyValuePair<ItemDrop.ItemData, float>(item, Time.time + m_equipDelay));
        }

        return true;
    }

    public bool IsEquipActionQueued(ItemDrop.ItemData item) => m_equipQueue.Any(entry => entry.Key == item);

    /// <summary>A weapon or tool goes to the right hand, a shield to the left; a build tool
    /// takes both hands.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (!m_inventory.ContainsItem(item))
        {
            return false;
        }

        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
        {
            UnequipItem(LeftItem, false);
            LeftItem = item;
        }
        else
        {
            UnequipItem(RightItem, false);
            if (item.m_shared.m_availablePieces != null)
            {
                UnequipItem(LeftItem, false);
            }

            RightItem = item;
        }

        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData? item, bool triggerEquipEffects)
    {
        if (item == null)
        {
            return;
        }

        RightItem = RightItem == item ? null : RightItem;
        LeftItem = LeftItem == item ? null : LeftItem;
        item.m_equipped = false;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item.m_equipped;

    public bool InPlaceMode() => RightItem?.m_shared.m_availablePieces != null;

    public List<Piece> GetBuildPieces() => InPlaceMode() ? RightItem!.m_shared.m_availablePieces! : null!;

    public Piece GetSelectedPiece() => InPlaceMode() ? m_selectedPiece! : null!;

    public bool SetSelectedPiece(Piece piece)
    {
        if (!InPlaceMode() || !GetBuildPieces().Contains(piece))
        {
            return false;
        }

        m_selectedPiece = piece;
        return true;
    }

    private bool TakeInput()
    {
        return !InventoryGui.IsVisible() && !(Chat.instance != null && Chat.instance.HasFocus()) && !Console.IsVisible()
            && !UnifiedPopup.IsVisible() && !TextInput.IsVisible() && !Minimap.InTextInput();
    }

    private void Update()
    {
        foreach (KeyValuePair<ItemDrop.ItemData, float> entry in m_equipQueue.Where(entry => entry.Value <= Time.time).ToList())
        {
            m_equipQueue.Remove(entry);
            EquipItem(entry.Key, true);
        }
    }
}

public class Hud : MonoBehaviour
{
    public static Hud? instance;
    public BuildUi m_buildUi = null!;

    public static bool IsPieceSelectionVisible() => instance != null && instance.m_buildUi.gameObject.activeSelf;

    public static void CloseBuildUi()
    {
        if (instance != null)
        {
            instance.m_buildUi.gameObject.SetActive(false);
            instance.m_buildUi.SearchFieldFocused = false;
        }
    }

    /// <summary>Shows the build menu on its current tab.</summary>
    public void ShowBuildUi()
    {
        m_buildUi.gameObject.SetActive(true);
        m_buildUi.OnTabChanged(m_buildUi.m_tabHandler.GetActiveTab());
    }
}

public class BuildUi : MonoBehaviour
{
    public List<List<Piece>> m_pieceLists = new List<List<Piece>>();
    public List<Piece> m_recentPieceList = new List<Piece>();
    public int m_currentPieceList;
    public ItemDrop.ItemData.SharedData? m_currentBuildTool;
    public BuildUiPieceButton? m_specialPieceButton;
    public RectTransform m_specialButtonsContainer = null!;
    public GameObject m_pieceButtonPrefab = null!;
    public RectTransform m_searchField = null!;
    public TabHandler m_tabHandler = null!;
    public GameObject m_tagList = null!;
    /// <summary>The special buttons that gamepad navigation reaches, set by ConfigureButtonNavigation.</summary>
    public List<BuildUiPieceButton> m_navigableButtons = new List<BuildUiPieceButton>();

    public bool SearchFieldFocused { get; set; }

    private bool OnRecentTab => m_pieceLists[m_currentPieceList] == m_recentPieceList;

    public void OnTabChanged(int index)
    {
        m_currentPieceList = index;
        UpdateTagButtons(true);
        UpdatePieceButtons();
    }

    private void Update() => NavigationUpdate();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void NavigationUpdate()
    {
        if (SearchFieldFocused)
        {
            SearchFieldFocused = !ZInput.GetKeyDown(KeyCode.Return) && !ZInput.GetKeyDown(KeyCode.Escape);
        }
        else if (ZInput.GetKey(KeyCode.F, true))
        {
            SearchFieldFocused = true;
        }
    }

    /// <summary>The Recent tab has no tags.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTagButtons(bool configureNavigation)
    {
        SetTagListActive(!OnRecentTab, configureNavigation);
    }

    private void SetTagListActive(bool active, bool configureNavigation)
    {
        m_tagList.SetActive(active);
        if (configureNavigation)
        {
            ConfigureButtonNavigation();
        }
    }

    /// <summary>Shows the current tab's pieces; the special buttons belong to other tabs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePieceButtons()
    {
        m_specialButtonsContainer.gameObject.SetActive(!OnRecentTab);
        ConfigureButtonNavigation();
    }

    private void ConfigureButtonNavigation()
    {
        m_navigableButtons = m_specialButtonsContainer.gameObject.activeSelf
            ? m_specialButtonsContainer.GetComponentsInChildren<BuildUiPieceButton>(false).ToList()
            : new List<BuildUiPieceButton>();
    }
}

public class BuildUiPieceButton : MonoBehaviour
{
    public Piece? m_piece;

    public void Setup(Piece piece, BuildUi menu)
    {
        m_piece = piece;
        foreach (Text text in GetComponentsInChildren<Text>(true))
        {
            text.text = piece.m_name;
        }
    }
}

public class TabHandler : MonoBehaviour
{
    public List<Tab> m_tabs = new List<Tab>();
    public bool m_cycling;
    public bool m_keybaordInput = true;
    public List<GameObject> m_blockingElements = new List<GameObject>();
    public Action<int>? m_onTabChanged;
    private int m_activeTab;

    public class Tab
    {
        public Button m_button = null!;
    }

    public int GetActiveTab() => m_activeTab;

    public void SetActiveTab(int index)
    {
        m_activeTab = index;
        m_onTabChanged?.Invoke(index);
    }

    /// <summary>The game's own keys: Q for the previous tab, E for the next.</summary>
    private void Update()
    {
        int step = !m_keybaordInput ? 0 : ZInput.GetKeyDown(KeyCode.Q) ? -1 : ZInput.GetKeyDown(KeyCode.E) ? 1 : 0;
        int next = m_activeTab + step;
        if (step != 0 && (m_cycling || (next >= 0 && next < m_tabs.Count)))
        {
            m_tabs[(next + m_tabs.Count) % m_tabs.Count].m_button.onClick.Invoke();
        }
    }
}

public class UIInputHint : MonoBehaviour
{
    public GameObject? m_mouseKeyboardHint;
    public GameObject? m_gamepadHint;
    public GameObject? m_gamepadMouseHint;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui? instance;
    public bool m_visible;

    public static bool IsVisible() => instance != null && instance.m_visible;

    private void Update()
    {
        if (ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("JoyInventory"))
        {
            m_visible = !m_visible;
        }
    }
}

public static class UnifiedPopup
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

/// <summary>
/// The game's Console is a component whose visibility follows its window, while here it is only a
/// flag the host sets.
/// </summary>
public static class Console
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

/// <summary>
/// Chat is a plain class in this stub, and its instance exists from the start, while in the game
/// Chat is a component whose instance is set only once it wakes, so it can be null before then.
/// </summary>
public class Chat
{
    public static Chat? instance = new Chat();
    public bool m_focused;

    public bool HasFocus() => m_focused;
}

public static class TextInput
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public static class Minimap
{
    public static bool m_inTextInput;

    public static bool InTextInput() => m_inTextInput;
}

public class Localization
{
    /// <summary>The game's key names for one language besides English.</summary>
    private static readonly Dictionary<string, string> German = new Dictionary<string, string>
    {
        { "$button_lshift", "Umschalt links" }, { "$button_rshift", "Umschalt rechts" },
        { "$button_lctrl", "Strg links" }, { "$button_rctrl", "Strg rechts" },
        { "$button_lalt", "Alt links" }, { "$button_ralt", "Alt Gr" },
        { "$button_space", "Leertaste" }, { "$button_return", "Eingabe" },
        { "$button_mouse0", "Linke Maustaste" }, { "$button_mouse1", "Rechte Maustaste" }, { "$button_mouse2", "Mittlere Maustaste" },
    };

    /// <summary>
    /// This stub tells only English and German apart and matches whole tokens only, while the game
    /// loads translations for all its languages and also replaces $ tokens inside longer text.
    /// </summary>
    private string m_language = "English";

    public static Localization instance { get; } = new Localization();

    public string GetSelectedLanguage() => m_language;

    public void SetLanguage(string language) => m_language = language;

    /// <summary>The token's text in the selected language, or the token itself.</summary>
    public string Localize(string text) => m_language == "German" && German.TryGetValue(text, out string? localized) ? localized : text;
}

/// <summary>The game's input: the engine's keyboard without the legacy switch, named buttons
/// (a key or a gamepad button), and which device is active.</summary>
public static class ZInput
{
    private static readonly Dictionary<string, string> Bindings = new Dictionary<string, string>
    {
        { "Inventory", "Tab" }, { "JoyInventory", "JoyButtonY" },
    };

    private static readonly Dictionary<string, int> PadHeldFrame = new Dictionary<string, int>();
    private static readonly Dictionary<string, int> PadDownFrame = new Dictionary<string, int>();
    private static readonly Dictionary<string, int> ResetFrame = new Dictionary<string, int>();
    private static bool s_gamepadActive;

    public static void SetGamepadActive(bool active) => s_gamepadActive = active;

    public static bool IsGamepadActive() => s_gamepadActive;

    public static bool IsMouseActive() => !s_gamepadActive;

    /// <summary>Exclusive: only while no Ctrl, Shift or Alt is held.</summary>
    public static bool GetKey(KeyCode key, bool exclusive = false) => Input.KeyboardHeld(key) && (!exclusive || !ModifierHeld());

    public static bool GetKeyDown(KeyCode key, bool exclusive = false) => Input.KeyboardDown(key) && (!exclusive || !ModifierHeld());

    /// <summary>During the next frame: the held buttons are held and the button goes down.</summary>
    public static void PressButton(string button, params string[] holding)
    {
        foreach (string held in holding.Append(button))
        {
            PadHeldFrame[held] = Time.frameCount + 1;
        }

        PadDownFrame[button] = Time.frameCount + 1;
    }

    public static bool GetButton(string name) => !IsReset(name) && Read(name, PadHeldFrame, Input.KeyboardHeld);

    public static bool GetButtonDown(string name) => !IsReset(name) && Read(name, PadDownFrame, Input.KeyboardDown);

    /// <summary>The button reads as up for the rest of this frame.</summary>
    public static void ResetButtonStatus(string name) => ResetFrame[name] = Time.frameCount;

    private static bool IsReset(string name) => ResetFrame.TryGetValue(name, out int frame) && frame == Time.frameCount;

    private static bool Read(string name, Dictionary<string, int> padFrames, Func<KeyCode, bool> keyboard)
    {
        string input = Bindings.TryGetValue(name, out string? bound) ? bound : name;
        return Enum.TryParse(input, out KeyCode key) ? keyboard(key) : padFrames.TryGetValue(input, out int frame) && frame == Time.frameCount;
    }

    private static bool ModifierHeld() => new[] { KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftAlt, KeyCode.RightAlt }.Any(Input.KeyboardHeld);
}

/// <summary>The scene the plug-in runs in: the local player with sword, shield and hammer, the
/// Hud with the closed build menu, and the inventory. Built by the start and the tests alike.</summary>
public sealed class GameScene
{
    private readonly List<GameObject> m_roots = new List<GameObject>();

    public GameScene()
    {
        Sword = NewItem("Sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.None);
        Shield = NewItem("Shield", ItemDrop.ItemData.ItemType.Shield, Skills.SkillType.None);
        Hammer = NewItem("Hammer", ItemDrop.ItemData.ItemType.Tool, Skills.SkillType.BuildSkill);
        GameObject pieces = Root("Pieces");
        pieces.SetActive(false);
        Piece NewPiece(string name) { Piece piece = Child(name, pieces.transform).AddComponent<Piece>(); piece.m_name = name; return piece; }
        Repair = NewPiece("Repair");
        Repair.m_repairPiece = true;
        List<Piece> misc = new List<Piece> { Repair, NewPiece("Workbench") };
        List<Piece> crafting = new List<Piece> { NewPiece("Forge") };
        List<Piece> building = new List<Piece> { NewPiece("Wood wall"), NewPiece("Wood floor") };
        Hammer.m_shared.m_availablePieces = misc.Concat(crafting).Concat(building).ToList();

        Player = Root("Player").AddComponent<Player>();
        Player.m_localPlayer = Player;
        foreach (ItemDrop.ItemData item in new[] { Sword, Shield, Hammer })
        {
            Player.GetInventory().AddItem(item);
        }

        Player.EquipItem(Sword);
        Player.EquipItem(Shield);

        Hud.instance = Root("Hud").AddComponent<Hud>();
        BuildUi = Child("BuildHud", Hud.instance.transform).AddComponent<BuildUi>();
        Hud.instance.m_buildUi = BuildUi;
        BuildUi.gameObject.SetActive(false);
        BuildUi.m_pieceLists = new List<List<Piece>> { misc, crafting, building, BuildUi.m_recentPieceList };
        BuildUi.m_currentBuildTool = Hammer.m_shared;
        BuildUi.m_tagList = Child("TagList", BuildUi.transform);

        GameObject tabBar = Child("TabContainer", BuildUi.transform, 0f, 300f);
        TabHandler tabs = tabBar.AddComponent<TabHandler>();
        BuildUi.m_tabHandler = tabs;
        tabs.m_onTabChanged = BuildUi.OnTabChanged;
        string[] tabNames = { "Misc", "Crafting", "Building", "Recent" };
        for (int i = 0; i < tabNames.Length; i++)
        {
            int index = i;
            Button button = Child(tabNames[i], tabBar.transform, -150f + 100f * i, 0f, 90f, 30f).AddComponent<Button>();
            button.onClick.AddListener(() => tabs.SetActiveTab(index));
            tabs.m_tabs.Add(new TabHandler.Tab { m_button = button });
        }

        UIInputHint hint = Child("InputHelp", tabBar.transform).AddComponent<UIInputHint>();
        hint.m_mouseKeyboardHint = Child("KeyboardHint", hint.transform);
        hint.m_gamepadHint = Child("GamepadHint", hint.transform);
        hint.m_gamepadHint.SetActive(false);
        PreviousTabText = NewText("Previous", hint.m_mouseKeyboardHint.transform, -220f, "Q");
        NextTabText = NewText("Next", hint.m_mouseKeyboardHint.transform, 220f, "E");
        NewText("Previous", hint.m_gamepadHint.transform, -220f, "LB");
        NewText("Next", hint.m_gamepadHint.transform, 220f, "RB");

        BuildUi.m_searchField = (RectTransform)Child("SearchField", BuildUi.transform, 0f, 250f, 200f, 30f).transform;
        FilterBadge = NewText("Mouse", BuildUi.m_searchField, 110f, "F");
        FilterBadge.gameObject.AddComponent<Image>();
        ((RectTransform)FilterBadge.transform).sizeDelta = new Vector2(24f, 24f);
        BuildUi.m_specialButtonsContainer = (RectTransform)Child("SpecialButtons", BuildUi.transform, -300f, 0f, 80f, 400f).transform;

        GameObject prefab = Child("PieceButton", Root("Prefabs").transform, 0f, 0f, 64f, 64f);
        prefab.AddComponent<BuildUiPieceButton>();
        prefab.AddComponent<Image>();
        NewText("Name", prefab.transform, 0f, "");
        prefab.transform.parent!.gameObject.SetActive(false);
        BuildUi.m_pieceButtonPrefab = prefab;

        InventoryGui.instance = Root("InventoryGui").AddComponent<InventoryGui>();
    }

    public Player Player { get; }

    public ItemDrop.ItemData Sword { get; }

    public ItemDrop.ItemData Shield { get; }

    public ItemDrop.ItemData Hammer { get; }

    public Piece Repair { get; }

    public BuildUi BuildUi { get; }

    public Text FilterBadge { get; }

    public Text PreviousTabText { get; }

    public Text NextTabText { get; }

    /// <summary>Destroys the scene and puts the game's shared state back.</summary>
    public void Unload()
    {
        m_roots.ForEach(UnityEngine.Object.Destroy);
        Player.m_localPlayer = null!;
        Hud.instance = null;
        InventoryGui.instance = null;
        Chat.instance!.m_focused = false;
        UnifiedPopup.m_visible = Console.m_visible = TextInput.m_visible = Minimap.m_inTextInput = false;
        Localization.instance.SetLanguage("English");
        ZInput.SetGamepadActive(false);
        Input.legacyEnabled = true;
    }

    private static ItemDrop.ItemData NewItem(string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill)
    {
        ItemDrop.ItemData item = new ItemDrop.ItemData();
        item.m_shared.m_name = name;
        item.m_shared.m_itemType = type;
        item.m_shared.m_skillType = skill;
        return item;
    }

    private GameObject Root(string name)
    {
        GameObject root = new GameObject(name);
        m_roots.Add(root);
        return root;
    }

    private static GameObject Child(string name, Transform parent, float x = 0f, float y = 0f, float width = 0f, float height = 0f)
    {
        GameObject child = new GameObject(name);
        RectTransform rect = child.AddComponent<RectTransform>();
        rect.parent = parent;
        rect.localPosition = new Vector3(x, y, 0f);
        rect.sizeDelta = new Vector2(width, height);
        return child;
    }

    private static Text NewText(string name, Transform parent, float x, string text)
    {
        Text label = Child(name, parent, x, 0f, 24f, 24f).AddComponent<Text>();
        label.text = text;
        return label;
    }
}
