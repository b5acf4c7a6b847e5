/*
 * Reads the game's language setting without letting a read failure escape.
 */
using System;
using GameCore.HotUpdate;

namespace TimeControl.Adapters;

/// <summary>
/// The game's own display language.
/// </summary>
internal static class GameLanguage
{
    /// <summary>
    /// Whether the game is set to Chinese; any failure to read it counts as not.
    /// </summary>
    public static bool IsChinese()
    {
        try
        {
            // The instance is read only after the manager exists; a null instance gives null,
            // which is not equal to true.
            return SettingManager.IsInstanceCreated
                   && SettingManager.Instance?.IsChinese() == true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
