/*
 * Runs the plugin through scripted scenes and checks its observable effects. Each class derives
 * from PluginTest, which supplies Run, Scene, Host, Hud and the collected Log. Run takes script
 * lines: key names, combos joined with "+", "set Section/Key = value" config edits, and words such
 * as "menu", "chat", "gamepad" and "wait". Every assertion reads game or UI state after a
 * sequence, so each test documents one rule of the hotkeys, badges or tab switching.
 */
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace BuildMenuQOL.Tests
{
    public class LoadTests : PluginTest
    {
        [Fact]
        public void LoadingPatchesTheFiveMethodsAndDestroyingRemovesThePatches()
        {
            MethodBase[] patched =
            {
                AccessTools.Method(typeof(BuildUi), "UpdateTagButtons"), AccessTools.Method(typeof(BuildUi), "UpdatePieceButtons"),
                AccessTools.Method(typeof(BuildUi), "NavigationUpdate"), AccessTools.Method(typeof(TabHandler), "Update"),
                AccessTools.Method(typeof(InventoryGui), "Update"),
            };
            Assert.Contains("BuildMenuQOL 0.3.0 loaded. Repair hotkey: BackQuote; Filter hotkey: F", Log);
            // GetPatchInfo yields null for a method that was never patched, so falling back to an
            // empty array turns that case into an assertion failure instead of a
            // NullReferenceException.
            Assert.All(patched, method => Assert.Contains(BuildMenuQOLPlugin.PluginGuid, Harmony.GetPatchInfo(method)?.Owners.ToArray() ?? new string[0]));

            // The Harmony patches must come off when the plugin's game object is destroyed, not
            // only when the process ends.
            Object.Destroy(Host.Plugin.gameObject);
            Assert.All(patched, method => Assert.DoesNotContain(BuildMenuQOLPlugin.PluginGuid, Harmony.GetPatchInfo(method)?.Owners.ToArray() ?? new string[0]));
        }
    }

    public class RepairHotkeyTests : PluginTest
    {
        [Fact]
        public void WithTheHammerInHandSelectsRepairAndClosesTheMenuUnlessChatHasFocus()
        {
            Scene.Player.EquipItem(Scene.Hammer);
            Run("menu", "BackQuote");
            Assert.Same(Scene.Repair, Scene.Player.GetSelectedPiece());
            Assert.False(Hud.IsPieceSelectionVisible());

            // Index 1 of the hammer's pieces is the Workbench, as RecentTabTests asserts by name.
            Piece workbench = Scene.Hammer.m_shared.m_availablePieces![1];
            Scene.Player.SetSelectedPiece(workbench);
            // With chat focused, the hotkey must leave both the selected piece and the open menu
            // alone.
            Run("menu", "chat", "BackQuote");
            Assert.Same(workbench, Scene.Player.GetSelectedPiece());
            Assert.True(Hud.IsPieceSelectionVisible());
        }
    }

    public class EquipToggleTests : PluginTest
    {
        [Fact]
        public void EquipsTheHammerThenSelectsRepairAndASecondPressPutsTheGearBack()
        {
            // The first press only queues the hammer equip, and Repair is selected after the equip
            // completes.
            Run("BackQuote");
            Assert.True(Scene.Player.IsEquipActionQueued(Scene.Hammer));
            Run("wait 8");
            Assert.Same(Scene.Hammer, Scene.Player.RightItem);
            Assert.Same(Scene.Repair, Scene.Player.GetSelectedPiece());

            // A second press restores the sword and shield that were held before the hammer.
            Run("BackQuote", "wait 8");
            Assert.Same(Scene.Sword, Scene.Player.RightItem);
            Assert.Same(Scene.Shield, Scene.Player.LeftItem);
        }

        [Fact]
        public void WithEquipToggleOffOrNoPlayerInputNothingIsEquipped()
        {
            Run("set Hotkeys/Equip Toggle = false", "BackQuote", "wait 8");
            Assert.Same(Scene.Sword, Scene.Player.RightItem);

            // Tab opens the inventory here, which counts as no player input, so the hotkey equips
            // nothing.
            Run("set Hotkeys/Equip Toggle = true", "Tab", "BackQuote", "wait 8");
            Assert.True(InventoryGui.IsVisible());
            Assert.Same(Scene.Sword, Scene.Player.RightItem);
        }

        [Fact]
        public void OnlyRememberedGearStillInTheInventoryComesBackAndOnlyWhenReequipIsOn()
        {
            Run("BackQuote", "wait 8");
            // The shield is removed while the hammer is out, so only the sword can be restored and
            // the left hand ends empty.
            Scene.Player.GetInventory().RemoveItem(Scene.Shield);
            Run("BackQuote");
            Assert.False(Scene.Player.IsEquipActionQueued(Scene.Shield));
            Run("wait 8");
            Assert.Same(Scene.Sword, Scene.Player.RightItem);
            Assert.Null(Scene.Player.LeftItem);

            // With re-equip off, a press pair equips the hammer and then unequips it without
            // restoring the sword.
            Run("set Hotkeys/Re-equip Previous Gear = false", "BackQuote", "wait 8", "BackQuote", "wait 8");
            Assert.Null(Scene.Player.RightItem);
        }

        [Fact]
        public void AnEquipThatLeftTheQueueWithoutTheHammerIsGivenUpAfterTheGracePeriod()
        {
            Run("BackQuote");
            // The hammer leaves the inventory while its equip is pending. After the wait, a fresh
            // press must queue it again, which shows the stale pending state was dropped.
            Scene.Player.GetInventory().RemoveItem(Scene.Hammer);
            Run("wait 22");
            Scene.Player.GetInventory().AddItem(Scene.Hammer);
            Run("BackQuote");
            Assert.True(Scene.Player.IsEquipActionQueued(Scene.Hammer));
        }

        [Fact]
        public void AnEquipThatTakesLongerThanTheHardCapSelectsNothing()
        {
            // The long equip delay makes the equip finish past the cap, so the hammer is held but
            // Repair is never selected.
            Scene.Player.m_equipDelay = 95f;
            Run("BackQuote", "wait 960");
            Assert.Same(Scene.Hammer, Scene.Player.RightItem);
            Assert.Null(Scene.Player.GetSelectedPiece());
        }
    }

    public class ControllerComboTests : PluginTest
    {
        [Fact]
        public void AltAndYOnAGamepadSelectRepairWithoutOpeningTheInventory()
        {
            Run("gamepad", "JoyAltKeys+JoyButtonY");
            Assert.False(InventoryGui.IsVisible());
            Run("wait 8");
            Assert.Same(Scene.Repair, Scene.Player.GetSelectedPiece());
        }

        [Fact]
        public void WithoutAltOrAGamepadOrWithTheMenuOpenYOpensTheInventoryInstead()
        {
            // Each case lacks one condition: the Alt modifier with a gamepad, the modifier itself,
            // or a closed menu. The trailing Tab closes the inventory so the next case starts
            // hidden.
            foreach (string[] lines in new[] { new[] { "JoyAltKeys+JoyButtonY" }, new[] { "gamepad", "JoyButtonY" }, new[] { "menu", "JoyAltKeys+JoyButtonY" } })
            {
                Run(lines);
                Assert.True(InventoryGui.IsVisible());
                Assert.False(Scene.Player.IsEquipActionQueued(Scene.Hammer));
                Run("Tab");
            }
        }
    }

    public class FilterHotkeyTests : PluginTest
    {
        [Fact]
        public void TheConfiguredShortcutWithItsModifiersFocusesTheFilterInsteadOfF()
        {
            Run("menu", "F");
            Assert.True(Scene.BuildUi.SearchFieldFocused);

            // After rebinding to Ctrl+G, neither F nor G alone may focus the field.
            Run("Escape", "set Hotkeys/Focus Filter = LeftControl + G", "F", "G");
            Assert.False(Scene.BuildUi.SearchFieldFocused);
            Run("LeftControl+G");
            Assert.True(Scene.BuildUi.SearchFieldFocused);
        }
    }

    public class TabHotkeyTests : PluginTest
    {
        private int ActiveTab => Scene.BuildUi.m_tabHandler.GetActiveTab();

        [Fact]
        public void EAndQMoveToTheNextAndPreviousTab()
        {
            Run("menu", "E", "E", "Q");
            Assert.Equal(1, ActiveTab);
        }

        [Fact]
        public void TheEndsStopTheSwitchUnlessTheHandlerCyclesAndTabsWithoutAButtonAreSkipped()
        {
            // Q on tab 0 and the fourth E on tab 3 do nothing, so the last index is 3.
            Run("menu", "Q", "E", "E", "E", "E");
            Assert.Equal(3, ActiveTab);

            Scene.BuildUi.m_tabHandler.m_cycling = true;
            Scene.BuildUi.m_tabHandler.m_tabs[1].m_button = null!;
            // With cycling on, tab 3 wraps to 0, and the next E skips button-less tab 1 and lands
            // on 2.
            Run("E", "E");
            Assert.Equal(2, ActiveTab);
        }

        [Fact]
        public void PreviousWinsWhenBothHotkeysFire()
        {
            // Both bindings are Q, so one press fires next and previous. Previous wins, taking tab
            // 1 back to 0.
            Run("menu", "E", "set Hotkeys/Next Tab = Q", "Q");
            Assert.Equal(0, ActiveTab);
        }

        [Fact]
        public void AShownBlockingElementOrTheFocusedFilterStopsTheSwitch()
        {
            GameObject blocker = new GameObject("Popup");
            blocker.SetActive(false);
            Scene.BuildUi.m_tabHandler.m_blockingElements.Add(blocker);
            // An inactive blocking element must not block the switch.
            Run("menu", "E");
            Assert.Equal(1, ActiveTab);

            blocker.SetActive(true);
            Run("E");
            blocker.SetActive(false);
            // F focuses the filter, and the following E goes to the field instead of the tabs.
            Run("F", "E");
            Assert.Equal(1, ActiveTab);
            Object.Destroy(blocker);
        }

        [Fact]
        public void OnlyTheConfiguredKeysSwitchTheBuildMenuWhileOtherHandlersKeepTheirOwn()
        {
            // A second handler with two tabs whose buttons call SetActiveTab, standing apart from
            // the build menu's handler.
            TabHandler other = new GameObject("Other").AddComponent<TabHandler>();
            for (int i = 0; i < 2; i++)
            {
                int index = i;
                Button button = new GameObject("OtherTab").AddComponent<Button>();
                button.onClick.AddListener(() => other.SetActiveTab(index));
                other.m_tabs.Add(new TabHandler.Tab { m_button = button });
            }

            // With Next Tab on R, E no longer moves the build menu, yet the other handler still
            // advances on E.
            Run("menu", "set Hotkeys/Next Tab = R", "E");
            Assert.Equal(0, ActiveTab);
            Assert.Equal(1, other.GetActiveTab());
            Run("R");
            Assert.Equal(1, ActiveTab);
            Object.Destroy(other.gameObject);
        }
    }

    public class BadgeTests : PluginTest
    {
        [Fact]
        public void TheBadgesShowTheConfiguredKeysAndTheRepairBadgeSitsAtTheRepairButtonsCorner()
        {
            // Each badge shows its own bound key rather than the default.
            Run("set Hotkeys/Focus Filter = G", "set Hotkeys/Previous Tab = Z", "set Hotkeys/Next Tab = C", "menu", "wait 10");
            Assert.Equal(new[] { "G", "Z", "C" }, new[] { Scene.FilterBadge.text, Scene.PreviousTabText.text, Scene.NextTabText.text });

            // Next Tab is C here, so three presses reach tab 3, where the Repair button lives.
            Run("C", "C", "C");
            Assert.Equal("`", Host.RepairBadge!.text);
            Vector3[] corners = new Vector3[4];
            ((RectTransform)Scene.BuildUi.m_specialPieceButton!.transform).GetWorldCorners(corners);
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners[1]
            // is the top-left. The badge sits 12 units left of it and 12 above.
            Assert.Equal((corners[1].x - 12f, corners[1].y + 12f), (Host.RepairBadge.transform.position.x, Host.RepairBadge.transform.position.y));

            // Rebinding Repair Mode updates the badge text without reopening the menu.
            Run("set Hotkeys/Repair Mode = LeftShift + R");
            Assert.Equal("Shift + R", Host.RepairBadge.text);
        }

        [Fact]
        public void EachBadgeFollowsItsShowSettingAndTheRepairBadgeHidesOnAGamepad()
        {
            // Three E presses reach the Repair tab so the repair badge exists before its setting
            // is turned off.
            Run("menu", "wait 10", "E", "E", "E", "set Hotkeys/Show Repair Hotkey Badge = false");
            Assert.False(Host.RepairBadge!.isActiveAndEnabled);
            // The badge hides on a gamepad even with its setting on, and returns on the mouse.
            Run("set Hotkeys/Show Repair Hotkey Badge = true", "gamepad");
            Assert.False(Host.RepairBadge.isActiveAndEnabled);
            Run("mouse");
            Assert.True(Host.RepairBadge.isActiveAndEnabled);

            Run("set Hotkeys/Show Filter Hotkey Badge = false", "set Hotkeys/Show Tab Switch Hotkey Badges = false");
            Assert.False(Scene.FilterBadge.enabled || Scene.PreviousTabText.enabled || Scene.NextTabText.enabled);
        }
    }

    public class KeyNameTests : PluginTest
    {
        /// <summary>
        /// Both Control keys collapse into a single "Ctrl", and Shift is listed before Ctrl
        /// whatever the order in the shortcut.
        /// </summary>
        [Theory]
        [InlineData("LeftControl + RightControl + F", "Ctrl + F")]
        [InlineData("RightControl + LeftShift + Q", "Shift + Ctrl + Q")]
        [InlineData("Keypad7", "Num 7")]
        [InlineData("Alpha1", "1")]
        [InlineData("Mouse0", "LMB")]
        [InlineData("Mouse3", "Mouse 4")]
        [InlineData("PageUp", "PgUp")]
        [InlineData("BackQuote", "`")]
        public void BadgesNameKeysShortly(string shortcut, string text)
        {
            Run($"set Hotkeys/Focus Filter = {shortcut}", "menu");
            Assert.Equal(text, Scene.FilterBadge.text);
        }

        [Fact]
        public void InAnotherLanguageTheGamesOwnKeyNamesShowWithinASecond()
        {
            // Shift takes the game's localized name while PageUp keeps its short form.
            Run("set Hotkeys/Focus Filter = LeftShift + PageUp", "menu", "language German", "wait 10");
            Assert.Equal("Umschalt links + PgUp", Scene.FilterBadge.text);
        }
    }

    public class RecentTabTests : PluginTest
    {
        /// <summary>
        /// Passing true also finds inactive buttons, so a hidden duplicate would still be counted.
        /// </summary>
        private BuildUiPieceButton[] SpecialButtons => Scene.BuildUi.m_specialButtonsContainer.GetComponentsInChildren<BuildUiPieceButton>(true);

        [Fact]
        public void TheRecentTabGetsTheTagListAndOneRepairButtonMadeFromThePrefab()
        {
            // Tab 3 is the tab that shows the tag list and adds the Repair button.
            Run("menu", "E", "E", "E");
            Assert.True(Scene.BuildUi.m_tagList.activeSelf);
            BuildUiPieceButton button = Assert.Single(SpecialButtons);
            Assert.Same(Scene.Repair, button.m_piece);
            Assert.Contains(button, Scene.BuildUi.m_navigableButtons);

            // Leaving and returning must reuse the same Repair button rather than add another.
            Run("Q", "E");
            Assert.Same(button, Assert.Single(SpecialButtons));
        }

        [Fact]
        public void OtherTabsOnlyGetTheBadgeAndAHiddenAdvancedMenuGetsNothing()
        {
            // A button made from the prefab already holds the Workbench as the special button
            // before the menu opens.
            BuildUiPieceButton own = Object.Instantiate(Scene.BuildUi.m_pieceButtonPrefab, Scene.BuildUi.m_specialButtonsContainer).GetComponent<BuildUiPieceButton>()!;
            own.gameObject.SetActive(true);
            own.Setup(Scene.Hammer.m_shared.m_availablePieces![1], Scene.BuildUi);
            Scene.BuildUi.m_specialPieceButton = own;
            Run("menu");
            Assert.NotNull(Host.RepairBadge);
            // The badge is attached, but the existing piece is kept.
            Assert.Equal("Workbench", own.m_piece!.m_name);

            Scene.BuildUi.m_specialPieceButton = null;
            // With the advanced menu hidden and no special button, tab 3 gets no tag list and no
            // button.
            Scene.Hammer.m_shared.m_hideAdvancedMenu = true;
            Run("E", "E", "E");
            Assert.False(Scene.BuildUi.m_tagList.activeSelf);
            Assert.Null(Scene.BuildUi.m_specialPieceButton);
        }
    }

    public class InputFallbackTests : PluginTest
    {
        [Fact]
        public void AKeyOnlyTheGamesInputSeesStillCountsWithAtMostFiveWarnings()
        {
            // Starting at tab 0, the seven presses go 1, 2, 1, 0, 1, 2, 3. Seven misses are logged
            // only five times, so the warning is capped.
            Run("legacy off", "menu", "E", "E", "Q", "Q", "E", "E", "E");
            Assert.Equal(3, Scene.BuildUi.m_tabHandler.GetActiveTab());
            Assert.Equal(5, Regex.Matches(Log, "Legacy input missed").Count);
        }
    }

    public class VerboseLoggingTests : PluginTest
    {
        /// <summary>
        /// The base constructor takes config text that turns verbose logging on before the plugin
        /// loads.
        /// </summary>
        public VerboseLoggingTests()
            : base("[Debug]\nVerbose Logging = true\n")
        {
        }

        [Fact]
        public void VerboseLoggingTellsThePatchResultsWhyAPressWasIgnoredAndTheTabHintsShape()
        {
            Run("chat", "BackQuote", "chat", "menu", "wait 20");
            Assert.Contains("Installed TabHandler keyboard-navigation interception.", Log);
            Assert.Contains("Repair hotkey ignored: chat is active.", Log);
            Assert.Contains("Tab badge discovery: hint at Hud/BuildHud/TabContainer/InputHelp", Log);
            Assert.Contains("KeyboardHint: RectTransform", Log);

            // Only log output written after verbose logging is turned off is checked for the
            // verbose marker.
            int before = Log.Length;
            Run("set Debug/Verbose Logging = false", "chat", "BackQuote");
            Assert.DoesNotContain("[verbose]", Log.Substring(before));
        }
    }
}
