/*
 * Keeps the chosen speed running when the game pauses its world for a player's menu. Each frame
 * Update takes a snapshot of whether the world is paused, whether one of the listed player menus
 * is open, whether one of the held screens is also open, and the elapsed time, and hands it to the
 * MenuFreeze state machine. When the machine's step says to lift, the world is resumed. The menu
 * type lists are built on first use and cached; the state resets whenever the world is gone or a
 * read throws.
 */
using System;
using System.Collections.Generic;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using Il2CppInterop.Runtime;
using TimeControl.Core;
using Type = Il2CppSystem.Type;

namespace TimeControl.Adapters;

internal static class GameFreeze
{
    /// <summary>
    /// Failures beyond this count are still handled but no longer written to the log file.
    /// </summary>
    private const int MaxLoggedFailures = 3;
    private static Type[]? _playerMenus;
    private static Type[]? _heldScreens;
    /// <summary>
    /// Carried between calls; MenuFreeze.Next decides each transition from it and the snapshot.
    /// </summary>
    private static MenuFreeze _state = MenuFreeze.Start;
    private static int _failures;

    /// <summary>
    /// When the game stops time as a player's menu opens, start it again so
    /// the chosen speed keeps running.
    /// </summary>
    public static void Update(float elapsed)
    {
        try
        {
            BattleLogicWorld? world = BattleLogicWorld.IsInstanceCreated
                ? BattleLogicWorld.Instance : null;
            if (world == null)
            {
                // Without a world the machine starts over, so the next world begins from
                // MenuFreeze.Start.
                _state = MenuFreeze.Start;
                return;
            }
            bool isPaused = world.IsPause;
            // The UI is only queried while the world is paused and the state is not
            // MenuFreeze.GamesOwn; otherwise ui stays null and no menu counts as open.
            ReduxUISystem? ui = isPaused && _state is not MenuFreeze.GamesOwn
                                && ReduxUISystem.IsInstanceCreated
                ? ReduxUISystem.Instance : null;
            bool hasPlayerMenu = ui != null
                                 && IsAnyActive(ui, _playerMenus
                                                    ?? (_playerMenus = PlayerMenus()));
            var snapshot = new FreezeSnapshot(
                isPaused, hasPlayerMenu,
                hasPlayerMenu && IsAnyActive(ui!, _heldScreens ?? (_heldScreens = HeldScreens())),
                elapsed);
            FreezeStep step = MenuFreeze.Next(_state, snapshot);
            _state = step.State;
            if (!step.Lifts)
            {
                return;
            }
            // Resumes the world only when the machine's step asks for a lift.
            world.OnResume();
            ClockTicker.LogFileOnly("menu: the game stopped time as a menu opened, lifted it so "
                                    + "the speed stays yours");
        }
        catch (Exception failed)
        {
            // A throw resets the machine so a half-read frame leaves no stale state.
            _state = MenuFreeze.Start;
            if (++_failures > MaxLoggedFailures)
            {
                return;
            }
            ClockTicker.LogFileOnly($"menu: failed reading the game's freeze (logged {_failures} "
                                    + $"of {MaxLoggedFailures}): {failed}");
        }
    }

    /// <summary>
    /// Stops at the first active type; an empty array gives false.
    /// </summary>
    public static bool IsAnyActive(ReduxUISystem ui, Type[] types)
    {
        foreach (Type type in types)
        {
            if (ui.IsUIActive(type))
            {
                return true;
            }
        }
        return false;
    }

    private static Type[] PlayerMenus()
    {
        var menus = new List<Type>
        {
            Il2CppType.Of<WebUI_ToolTable>(),
            Il2CppType.Of<WebUI_BackpackUI>(),
            Il2CppType.Of<WebUI_PhoneSMS>(),
            Il2CppType.Of<WebUI_TradeUI>(),
        };
        // The four core menus come first, then the shared list from OtherMenus.
        menus.AddRange(OtherMenus());
        return [.. menus];
    }

    public static Type[] OtherMenus() =>
    [
        Il2CppType.Of<WebUI_Heater>(),
        Il2CppType.Of<WebUI_Compressor>(),
        Il2CppType.Of<WebUI_Shredder>(),
        Il2CppType.Of<WebUI_Cooking>(),
        Il2CppType.Of<WebUI_Brew>(),
        Il2CppType.Of<WebUI_MaterialRack>(),
        Il2CppType.Of<WebUI_AidDepot>(),
        Il2CppType.Of<WebUI_AddFertilizer>(),
        Il2CppType.Of<WebUI_RatCage>(),
        Il2CppType.Of<WebUI_RobotPanel>(),
        Il2CppType.Of<WebUI_GreenhouseBuild>(),
        Il2CppType.Of<WebUI_DroneHub>(),
        Il2CppType.Of<WebUI_TrapPanel>(),
        Il2CppType.Of<WebUI_Dye>(),
        Il2CppType.Of<WebUI_PlantPanel>(),
        Il2CppType.Of<WebUI_FuelGenerator>(),
        Il2CppType.Of<WebUI_ShopUI>(),
        Il2CppType.Of<WebUI_BuildShop>(),
        Il2CppType.Of<WebUI_Codex>(),
        Il2CppType.Of<WebUI_Achievement>(),
        Il2CppType.Of<WebUI_DataStatistics>(),
        Il2CppType.Of<WebUI_DossierUI>(),
        Il2CppType.Of<WebUI_SurvivalLogs>(),
        Il2CppType.Of<WebUI_ExploreMap>(),
    ];

    /// <summary>
    /// Screens checked only while a player menu is open; the result goes into the snapshot for
    /// MenuFreeze to weigh.
    /// </summary>
    private static Type[] HeldScreens() =>
    [
        Il2CppType.Of<WebUI_OutSetting>(),
        Il2CppType.Of<WebUI_Settlement>(),
        Il2CppType.Of<WebUI_DailySettlement>(),
        Il2CppType.Of<WebUI_EndlessSettlement>(),
        Il2CppType.Of<WebUI_EndingShow>(),
        Il2CppType.Of<WebUI_EndingChoice>(),
        Il2CppType.Of<WebUI_RogueSelect>(),
        Il2CppType.Of<WebUI_RebirthUpgrade>(),
        Il2CppType.Of<WebUI_EventChoice>(),
        Il2CppType.Of<UI_DynamicEventChose>(),
        Il2CppType.Of<WebUI_SkillLevelUpPopup>(),
        Il2CppType.Of<WebUI_TowerWaveReport>(),
        Il2CppType.Of<WebUI_RewardList>(),
        Il2CppType.Of<UI_ExploreReward>(),
        Il2CppType.Of<UI_SentryFeedback>(),
        Il2CppType.Of<WebUI_PlanTalent>(),
        Il2CppType.Of<UI_PlanTalent>(),
        Il2CppType.Of<UI_TransitionStory>(),
    ];
}
