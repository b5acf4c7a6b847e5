/*
 * Stand-in for the game's own code (GameCore.HotUpdate.Battle.Logic): its key bindings and the
 * manager that reads the keyboard each frame. At home (after the disaster) the speed keys 1, 2, 3,
 * ` (slow), 4 (pause) and the hold-to-speed-up key (LeftShift) work; camera follow (Space) works
 * everywhere. No key works while a menu holds time, input is off, a text field has the keyboard
 * or a key is being rebound.
 */
using System.Runtime.CompilerServices;
using GameCore.Scripts;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace GameCore.HotUpdate.Battle.Logic;

/// <summary>What a game key does.</summary>
public enum HotKeyAction
{
    None = 0,
    Pause,
    SpeedUp5to1,
    SpeedUp5to2,
    SpeedUp5to3,
    SpeedUp5to4,
    CenterCameraOnSelf,
    HoldSpeedUp,
}

/// <summary>The kind of run being played.</summary>
public enum GameMode
{
    Normal = 0,
    Endless,
}

/// <summary>The game's default key for each action.</summary>
public static class HotKeyBinding
{
    /// <summary>Action to key; the player's bindings start from these.</summary>
    public static Il2CppSystem.Collections.Generic.Dictionary<HotKeyAction, KeyCode> Defaults = NewDefaults();

    /// <summary>The game's stock bindings.</summary>
    public static Il2CppSystem.Collections.Generic.Dictionary<HotKeyAction, KeyCode> NewDefaults()
    {
        var keys = new Il2CppSystem.Collections.Generic.Dictionary<HotKeyAction, KeyCode>();
        keys[HotKeyAction.SpeedUp5to1] = KeyCode.BackQuote;
        keys[HotKeyAction.SpeedUp5to2] = KeyCode.Alpha1;
        keys[HotKeyAction.SpeedUp5to3] = KeyCode.Alpha2;
        keys[HotKeyAction.SpeedUp5to4] = KeyCode.Alpha3;
        keys[HotKeyAction.Pause] = KeyCode.Alpha4;
        keys[HotKeyAction.CenterCameraOnSelf] = KeyCode.Space;
        keys[HotKeyAction.HoldSpeedUp] = KeyCode.LeftShift;
        return keys;
    }
}

/// <summary>Reads the keyboard each frame and runs the bound actions.</summary>
public class HotKeyManager : BaseSingleton<HotKeyManager>
{
    /// <summary>True while the game takes no key input at all.</summary>
    public bool _isInputDisabled;

    /// <summary>True while a text field of the web UI has the focus.</summary>
    public bool _isTextInputActive;

    /// <summary>True while a menu holds time (the world is stopped).</summary>
    public bool _isTimePaused;

    /// <summary>The kind of run being played.</summary>
    public GameMode _gameMode;

    /// <summary>The world's stage, as last told to the key manager.</summary>
    public WorldStateType _worldStateType;

    /// <summary>The action waiting for a new key while the player rebinds one, or none.</summary>
    public HotKeyAction? _listeningAction;

    private bool _isBoostKeyDown;

    /// <summary>True while a Unity UI input field has the focus.</summary>
    public static bool IsUGUIInputFocused() => IsUGUIFocused;

    /// <summary>Set by the host while a Unity UI input field has the focus.</summary>
    public static bool IsUGUIFocused { get; set; }

    /// <summary>The key bound to the action, or None.</summary>
    public static KeyCode Bind(HotKeyAction action)
        => HotKeyBinding.Defaults != null && HotKeyBinding.Defaults.TryGetValue(action, out KeyCode key) ? key : KeyCode.None;

    /// <summary>True when some action other than the given one is bound to the key.</summary>
    public static bool IsKeyTakenByOtherAction(KeyCode key, HotKeyAction except)
    {
        if (key == KeyCode.None || HotKeyBinding.Defaults == null) return false;
        var entries = HotKeyBinding.Defaults.GetEnumerator();
        while (entries.MoveNext())
        {
            if (entries.Current.Key != except && entries.Current.Value == key) return true;
        }
        return false;
    }

    /// <summary>Actions run by key presses so far, in order.</summary>
    public System.Collections.Generic.List<HotKeyAction> Ran { get; } = new();

    /// <summary>Called by Unity each frame: runs the actions whose keys went down.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        BattleLogicWorld world = BattleLogicWorld.IsInstanceCreated ? BattleLogicWorld.Instance : null;
        GameTimeManager time = world?._GameTimeManager;
        _isTimePaused = world?.IsPause == true;
        if (time != null) _worldStateType = time.WorldStateType;
        if (time == null || _isInputDisabled || _isTextInputActive || IsUGUIFocused || _isTimePaused || _listeningAction.HasValue) return;
        bool isHome = _worldStateType == WorldStateType.Start;
        if (Input.GetKeyDown(Bind(HotKeyAction.CenterCameraOnSelf))) Ran.Add(HotKeyAction.CenterCameraOnSelf);
        if (!isHome) return;
        foreach ((HotKeyAction action, int level) in SpeedKeys)
        {
            if (!Input.GetKeyDown(Bind(action))) continue;
            Ran.Add(action);
            time.ChangeGameSpeed(level);
            break;
        }
        bool isBoostDown = Input.GetKey(Bind(HotKeyAction.HoldSpeedUp));
        if (isBoostDown == _isBoostKeyDown) return;
        _isBoostKeyDown = isBoostDown;
        time.OnHoldSpeedBoost(isBoostDown);
    }

    private static readonly (HotKeyAction Action, int Level)[] SpeedKeys =
    {
        (HotKeyAction.SpeedUp5to1, 4),
        (HotKeyAction.SpeedUp5to2, 1),
        (HotKeyAction.SpeedUp5to3, 2),
        (HotKeyAction.SpeedUp5to4, 3),
        (HotKeyAction.Pause, 0),
    };
}
