namespace TimeControl.Core;

/// <summary>
/// Everything the speed buttons on screen are showing — which page, which one is
/// in hand, the label under the slow one, and whether the labels are Chinese.
/// One ordered value, so there is nothing left to mismatch.
/// </summary>
public readonly record struct SpeedButtonsView(HudPage Page, int ActiveLevel, string SlowLabel, bool IsChinese = false);
