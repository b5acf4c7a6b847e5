/*
 * Lets each setting be applied either live, by handing it to the optional toolkit to re-run when
 * it changes, or once when the toolkit is absent or too old. Every toolkit call sits in its own
 * non-inlined method inside a try that catches only type-load and missing-member errors. A missing
 * or older toolkit therefore becomes a logged fallback instead of a crash. IsTyping remembers such
 * a failure so that its warning appears once.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils;
using ExiledToolkit;
using System.Runtime.CompilerServices;
using System.IO;

namespace TimeControl.Adapters;

/// <summary>Uses Exiled's Toolkit's live settings when it is installed, so settings can change in game.
/// Toolkit is an optional dependency: the calls into it are separate methods, and the JIT resolves their
/// ExiledToolkit references only when one first runs, so on a game without Toolkit nothing is missing and
/// each setting is read once.</summary>
internal static class OptionalLive
{
    /// <summary>Toolkit's BepInEx GUID.</summary>
    public const string ToolkitGuid = "com.dev.lorrinex.exiledtoolkit";

    public const string MissingNote = "Exiled's Toolkit is not installed, so settings are read once at start. Install Toolkit 0.4.0 or newer to change settings in game without a restart.";

    /// <summary>
    /// Lazy, so the log source is created only when a warning or error is first written.
    /// </summary>
    static readonly Lazy<ManualLogSource> Log = new(() => Logger.CreateLogSource(typeof(OptionalLive).Assembly.GetName().Name ?? "Settings"));

    /// <summary>Set when the installed Toolkit is older than 0.12.0, which has no Typing class to ask if a
    /// text field has the keyboard, so the mod's keys keep working while typing. Logged once, on the first
    /// key press that asks.</summary>
    static bool _isTypingUnavailable;

    /// <summary>True when Exiled's Toolkit is loaded.</summary>
    public static bool IsToolkitInstalled => IL2CPPChainloader.Instance.Plugins.ContainsKey(ToolkitGuid);

    /// <summary>Applies the entry's value now and re-applies it whenever it changes, with Exiled's Toolkit
    /// 0.4.0 or newer; otherwise applies it once, right now.</summary>
    public static void Watch<T>(ConfigEntry<T> entry, Action<T> apply) =>
        Watch(() => apply(entry.Value), entry);

    /// <summary>Like Watch, but for a setting the mod reads at each use instead of keeping in a field:
    /// with Toolkit it also re-arms that read, so a changed value takes effect without a restart.</summary>
    public static void Watch(Action apply, params ConfigEntryBase[] entries)
    {
        // The installed check comes first, so when the plugin is absent WatchWithToolkit never
        // runs and no toolkit type is resolved.
        if (IsToolkitInstalled && TryWatchWithToolkit(apply, entries)) return;
        ApplyOnce(apply);
    }

    /// <summary>Asks Toolkit to watch the entries. Toolkit older than 0.4.0 has no such API; returning false then (and
    /// logging) makes the caller fall back to reading the setting once.</summary>
    static bool TryWatchWithToolkit(Action apply, ConfigEntryBase[] entries)
    {
        try
        {
            WatchWithToolkit(apply, entries);
            return true;
        }
        catch (Exception ex) when (ex is TypeLoadException or MissingMethodException or FileNotFoundException or FileLoadException)
        {
            Log.Value.LogWarning($"Exiled's Toolkit is older than 0.4.0, so settings are read once at start: {ex.Message}");
            return false;
        }
    }

    /// <summary>True while a text field in the game has the keyboard (Exiled's Toolkit 0.12.0 or newer
    /// publishes this; with an older Toolkit or none, false, so the mod's keys work as they would without
    /// Toolkit).</summary>
    public static bool IsTyping()
    {
        // After a first failure, no further toolkit call is tried.
        if (_isTypingUnavailable || !IsToolkitInstalled) return false;
        try
        {
            return ReadTypingWithToolkit();
        }
        catch (Exception ex) when (ex is TypeLoadException or MissingMemberException or FileNotFoundException or FileLoadException)
        {
            _isTypingUnavailable = true;
            Log.Value.LogWarning($"Exiled's Toolkit is older than 0.12.0, so the mod's keys also work while typing in a text box: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Kept out of IsTyping so that the reference to Typing is resolved when this method is
    /// compiled, which happens inside IsTyping's try.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static bool ReadTypingWithToolkit() => Typing.IsActive;

    /// <summary>Applies a setting once, logging instead of throwing if it fails.</summary>
    static void ApplyOnce(Action apply)
    {
        try
        {
            apply();
        }
        catch (Exception ex)
        {
            // Logged rather than thrown, so one failing setting does not stop the settings applied
            // after it.
            Log.Value.LogError($"could not apply a setting: {ex}");
        }
    }

    /// <summary>MethodImplOptions.NoInlining keeps the JIT from inlining this into its caller, so a missing type
    /// is reported inside the caller's try/catch.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void WatchWithToolkit(Action apply, ConfigEntryBase[] entries) =>
        LiveSettings.Watch(apply, entries);
}
