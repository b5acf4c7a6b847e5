using System.Collections.Generic;

namespace TimeControl.Core;

/// <summary>One answer off a page: what the page now is, and which levels were clicked.</summary>
public readonly record struct ButtonsReply(ButtonsOnPage OnPage, IReadOnlyList<int> Clicks);
