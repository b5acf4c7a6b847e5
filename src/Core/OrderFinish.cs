/*
 * Formats the simulated clock time when an order finishes and wraps it in a page script through
 * ClockNotes.
 */
namespace TimeControl.Core;

/// <summary>The bag's "done at" line: HH:MM (simulated clock day) from now plus left.</summary>
public static class OrderFinish
{
    public const string ElementId = "tc-order-finish";
    const int SecondsPerDay = ClockHour.Day;

    public static string Label(long clockSeconds, long secondsLeft, bool isChinese)
    {
        if (secondsLeft <= 0 || clockSeconds < 0) return "";
        // Wraps past midnight: clock 82800 with 7200 left gives 3600, shown as 01:00.
        long at = (clockSeconds + secondsLeft) % SecondsPerDay;
        return $"{KeysTexts.OrderDoneAt.Pick(isChinese)} {at / ClockHour.Hour:00}:{at % ClockHour.Hour / 60:00}";
    }

    public static string Script(string label) => ClockNotes.Script(ElementId, label, Countdowns.ElementId);
}
