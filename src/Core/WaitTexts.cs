/*
 * English and Chinese phrase pairs for the wait menu; WaitMenu chooses one per call with Pick, and
 * numbers are formatted in the invariant culture.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace TimeControl.Core;

/// <summary>
/// “等到”菜单的文案。
/// </summary>
public static class WaitTexts
{
    public static readonly Phrase WaitButton = new("Wait until", "等到");
    public static readonly Phrase AlarmIn = new("Pause in", "定时暂停");

    public static readonly Phrase Morning = new("Morning", "早晨");
    /// <summary>
    /// Used for pause-in items: 4 gives "4h".
    /// </summary>
    public static Phrase Hours(int hours) => new($"{Number(hours)}h", $"{Number(hours)}小时");
    /// <summary>
    /// Used for wait items: 4 gives "+4h".
    /// </summary>
    public static Phrase HoursOn(int hours) => new($"+{Number(hours)}h", $"+{Number(hours)}小时");
    public static readonly Phrase BrewDone = new("Brew done", "酿造完成");
    public static readonly Phrase QueueDone = new("Queue done", "队列完成");

    /// <summary>
    /// The trailing separator is there because GoalLabel's text is appended to this directly.
    /// </summary>
    public static readonly Phrase Waiting = new("Waiting: ", "等待中：");
    /// <summary>
    /// Followed directly by the clock-hour label.
    /// </summary>
    public static readonly Phrase AlarmAt = new("Pause at ", "暂停于 ");
    public static readonly Phrase Alarm = new("Alarm ", "闹钟 ");
    public static readonly Phrase Cancel = new("Cancel", "取消");

    private static string Number(int hours) => hours.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// 全部固定文案。
    /// </summary>
    public static IReadOnlyList<Phrase> All { get; } =
        [WaitButton, AlarmIn, Morning, BrewDone, QueueDone, Waiting, AlarmAt, Alarm, Cancel];
}
