/*
 * Stand-in for the game's own code (GameCore.HotUpdate.Battle.Logic): its key bindings and the
 * manager that reads the keyboard each frame.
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
        keys[HotKeyAction.Pause] = KeyCode.Space;
        keys[HotKeyAction.SpeedUp5to1] = KeyCode.BackQuote;
        keys[HotKeyAction.SpeedUp5to2] = KeyCode.Alpha1;
        keys[HotKeyAction.SpeedUp5to3] = KeyCode.Alpha2;
        keys[HotKeyAction.SpeedUp5to4] = KeyCode.Alpha3;
        keys[HotKeyAction.CenterCameraOnSelf] = KeyCode.F;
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

    /// <summary>True while the game's own pause holds time.</summary>
    public bool _isTimePaused;

    /// <summary>The kind of run being played.</summary>
    public GameMode _gameMode;

    /// <summary>The world's stage, as last told to the key manager.</summary>
    public WorldStateType _worldStateType;

    /// <summary>The action waiting for a new key while the player rebinds one, or none.</summary>
    public HotKeyAction? _listeningAction;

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
        if (_isInputDisabled || _isTextInputActive || IsUGUIFocused) return;
        foreach (HotKeyAction action in System.Enum.GetValues<HotKeyAction>())
        {
            KeyCode key = Bind(action);
            if (action != HotKeyAction.None && key != KeyCode.None && Input.GetKeyDown(key)) Ran.Add(action);
        }
    }
}
