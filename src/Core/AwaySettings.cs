/*
 * Settings that decide whether the player counts as away, and why.
 */
namespace TimeControl.Core;

public readonly record struct AwaySettings(bool IsFocusLossOn, bool IsBagOn, bool IsWorkbenchOn, bool IsPhoneOn,
                                           bool IsTradeOn, bool IsOtherMenusOn) {
    public bool IsAnyOn => IsFocusLossOn || IsAnyMenuOn;

    public bool IsAnyMenuOn => IsBagOn || IsWorkbenchOn || IsPhoneOn || IsTradeOn || IsOtherMenusOn;

    /// <summary>
    /// Background wins when focus loss is on; Menu depends only on the passed flag, not on the menu
    /// settings here.
    /// </summary>
    public AwayReason? Reason(bool isInBackground, bool isWatchedMenuOpen) =>
        IsFocusLossOn && isInBackground ? AwayReason.Background
      : !isWatchedMenuOpen              ? null
      :                                   AwayReason.Menu;
}
