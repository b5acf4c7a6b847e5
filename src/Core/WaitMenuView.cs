using System.Collections.Generic;

namespace TimeControl.Core;

// One choice on the wait timer menu.
public readonly record struct WaitMenuItem(int Id, string Label, bool IsEnabled = true);

// One line in the wait menu, with its text and the choices it offers.
public sealed record WaitMenuLine(string Text, IReadOnlyList<WaitMenuItem> Items);

// The wait menu in the time HUD: the page it sits on, whether it is active,
// a tip line and the menu lines.
public sealed record WaitMenuView(HudPage Page, bool IsActive, string Tip, IReadOnlyList<WaitMenuLine> Lines);
