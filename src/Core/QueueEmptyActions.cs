/*
 * Migrates a retired true/false setting. Only a value parsing as true, ignoring surrounding spaces
 * and case, changes the result, and only while the action is Off, so a choice already made is
 * kept.
 */
namespace TimeControl.Core;

/// <summary>
/// Carries the old on/off queue-empty setting over to <see cref="QueueEmptyAction"/>.
/// </summary>
public static class QueueEmptyActions
{
    /// <summary>
    /// A retired value of <c>true</c> becomes <see cref="QueueEmptyAction.Pause"/> while the
    /// current action is still <see cref="QueueEmptyAction.Off"/>; anything else keeps the
    /// current action.
    /// </summary>
    public static QueueEmptyAction FromRetired(string? retiredValue, QueueEmptyAction current)
    {
        return current == QueueEmptyAction.Off && bool.TryParse(retiredValue?.Trim(), out var wasOn) && wasOn
            ? QueueEmptyAction.Pause
            : current;
    }
}
