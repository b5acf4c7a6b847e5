/*
 * Stand-in for the game's own code (GameCore.HotUpdate.ReduxUI): the UI system, the layer holding
 * the game's web view, and the screens (WebUI_* drawn in the web view, UI_* in Unity's UI). The
 * host opens and closes screens; the UI system answers which are open. Every screen here is modal:
 * opening one stops the world's time (BattleLogicWorld.OnPause), closing the last starts it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameCore.HotUpdate.Battle.Logic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Vuplex.WebView;

namespace GameCore.HotUpdate.ReduxUI;

/// <summary>The game's UI: which screens are open, and the web view layer.</summary>
public class ReduxUISystem : BaseSingleton<ReduxUISystem>
{
    private readonly List<Il2CppSystem.Type> _open = new();

    /// <summary>The layer that holds the web view.</summary>
    public WebUILayer WebUILayer { get; set; } = new();

    /// <summary>True while a screen of the type is open.</summary>
    public bool IsUIActive(Il2CppSystem.Type uiType) => _open.Contains(uiType);

    /// <summary>The web view layer.</summary>
    public WebUILayer GetWebUILayer() => WebUILayer;

    /// <summary>The names of the screens open now.</summary>
    public IEnumerable<string> OpenNames => _open.Select(t => t.Managed.Name);

    /// <summary>The screen type with the name (WebUI_/UI_ prefix optional, any case), or null.</summary>
    public static Type ScreenType(string name) => typeof(UIScreen).Assembly.GetTypes()
        .Where(t => t.IsSubclassOf(typeof(UIScreen)))
        .FirstOrDefault(t => new[] { t.Name, t.Name.Replace("WebUI_", ""), t.Name.Replace("UI_", "") }
            .Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)));

    /// <summary>Opens the screen; the world's time stops while it is open.</summary>
    public void Open(Type screen)
    {
        Il2CppSystem.Type type = TypeOf(screen);
        if (!_open.Contains(type)) _open.Add(type);
        if (BattleLogicWorld.IsInstanceCreated) BattleLogicWorld.Instance.OnPause();
    }

    /// <summary>Closes the screen; closing the last one starts the world's time again.</summary>
    public void Close(Type screen)
    {
        if (!_open.Remove(TypeOf(screen)) || _open.Count > 0) return;
        if (BattleLogicWorld.IsInstanceCreated) BattleLogicWorld.Instance.OnResume();
    }

    private static Il2CppSystem.Type TypeOf(Type screen)
        => (Il2CppSystem.Type)typeof(Il2CppType).GetMethod(nameof(Il2CppType.Of)).MakeGenericMethod(screen).Invoke(null, null);
}

/// <summary>The UI layer that holds the game's web view.</summary>
public class WebUILayer : Il2CppObjectBase
{
    /// <summary>The web view's canvas prefab.</summary>
    public CanvasWebViewPrefab canvasWebViewPrefab;
}

/// <summary>A screen of the game's UI.</summary>
public abstract class UIScreen : Il2CppObjectBase
{
}

/// <summary>The Achievement web screen.</summary>
public sealed class WebUI_Achievement : UIScreen { }

/// <summary>The AddFertilizer web screen.</summary>
public sealed class WebUI_AddFertilizer : UIScreen { }

/// <summary>The AidDepot web screen.</summary>
public sealed class WebUI_AidDepot : UIScreen { }

/// <summary>The BackpackUI web screen.</summary>
public sealed class WebUI_BackpackUI : UIScreen { }

/// <summary>The Brew web screen.</summary>
public sealed class WebUI_Brew : UIScreen { }

/// <summary>The BuildShop web screen.</summary>
public sealed class WebUI_BuildShop : UIScreen { }

/// <summary>The Codex web screen.</summary>
public sealed class WebUI_Codex : UIScreen { }

/// <summary>The Compressor web screen.</summary>
public sealed class WebUI_Compressor : UIScreen { }

/// <summary>The Cooking web screen.</summary>
public sealed class WebUI_Cooking : UIScreen { }

/// <summary>The DailySettlement web screen.</summary>
public sealed class WebUI_DailySettlement : UIScreen { }

/// <summary>The DataStatistics web screen.</summary>
public sealed class WebUI_DataStatistics : UIScreen { }

/// <summary>The DossierUI web screen.</summary>
public sealed class WebUI_DossierUI : UIScreen { }

/// <summary>The DroneHub web screen.</summary>
public sealed class WebUI_DroneHub : UIScreen { }

/// <summary>The Dye web screen.</summary>
public sealed class WebUI_Dye : UIScreen { }

/// <summary>The EndingChoice web screen.</summary>
public sealed class WebUI_EndingChoice : UIScreen { }

/// <summary>The EndingShow web screen.</summary>
public sealed class WebUI_EndingShow : UIScreen { }

/// <summary>The EndlessSettlement web screen.</summary>
public sealed class WebUI_EndlessSettlement : UIScreen { }

/// <summary>The EventChoice web screen.</summary>
public sealed class WebUI_EventChoice : UIScreen { }

/// <summary>The ExploreMap web screen.</summary>
public sealed class WebUI_ExploreMap : UIScreen { }

/// <summary>The FuelGenerator web screen.</summary>
public sealed class WebUI_FuelGenerator : UIScreen { }

/// <summary>The GreenhouseBuild web screen.</summary>
public sealed class WebUI_GreenhouseBuild : UIScreen { }

/// <summary>The Heater web screen.</summary>
public sealed class WebUI_Heater : UIScreen { }

/// <summary>The MaterialRack web screen.</summary>
public sealed class WebUI_MaterialRack : UIScreen { }

/// <summary>The OutSetting web screen.</summary>
public sealed class WebUI_OutSetting : UIScreen { }

/// <summary>The PhoneSMS web screen.</summary>
public sealed class WebUI_PhoneSMS : UIScreen { }

/// <summary>The PlanTalent web screen.</summary>
public sealed class WebUI_PlanTalent : UIScreen { }

/// <summary>The PlantPanel web screen.</summary>
public sealed class WebUI_PlantPanel : UIScreen { }

/// <summary>The RatCage web screen.</summary>
public sealed class WebUI_RatCage : UIScreen { }

/// <summary>The RebirthUpgrade web screen.</summary>
public sealed class WebUI_RebirthUpgrade : UIScreen { }

/// <summary>The RewardList web screen.</summary>
public sealed class WebUI_RewardList : UIScreen { }

/// <summary>The RobotPanel web screen.</summary>
public sealed class WebUI_RobotPanel : UIScreen { }

/// <summary>The RogueSelect web screen.</summary>
public sealed class WebUI_RogueSelect : UIScreen { }

/// <summary>The Settlement web screen.</summary>
public sealed class WebUI_Settlement : UIScreen { }

/// <summary>The ShopUI web screen.</summary>
public sealed class WebUI_ShopUI : UIScreen { }

/// <summary>The Shredder web screen.</summary>
public sealed class WebUI_Shredder : UIScreen { }

/// <summary>The SkillLevelUpPopup web screen.</summary>
public sealed class WebUI_SkillLevelUpPopup : UIScreen { }

/// <summary>The SurvivalLogs web screen.</summary>
public sealed class WebUI_SurvivalLogs : UIScreen { }

/// <summary>The ToolTable web screen.</summary>
public sealed class WebUI_ToolTable : UIScreen { }

/// <summary>The TowerWaveReport web screen.</summary>
public sealed class WebUI_TowerWaveReport : UIScreen { }

/// <summary>The TradeUI web screen.</summary>
public sealed class WebUI_TradeUI : UIScreen { }

/// <summary>The TrapPanel web screen.</summary>
public sealed class WebUI_TrapPanel : UIScreen { }

/// <summary>The DynamicEventChose Unity screen.</summary>
public sealed class UI_DynamicEventChose : UIScreen { }

/// <summary>The ExploreReward Unity screen.</summary>
public sealed class UI_ExploreReward : UIScreen { }

/// <summary>The PlanTalent Unity screen.</summary>
public sealed class UI_PlanTalent : UIScreen { }

/// <summary>The SentryFeedback Unity screen.</summary>
public sealed class UI_SentryFeedback : UIScreen { }

/// <summary>The TransitionStory Unity screen.</summary>
public sealed class UI_TransitionStory : UIScreen { }
