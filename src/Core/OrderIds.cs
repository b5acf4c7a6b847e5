using System.Collections.Generic;
using System.Linq;

namespace TimeControl.Core;

/// <summary>Which ids the order bags track: only a new arrival counts.</summary>
public static class OrderIds
{
    /// <summary>True when a now bag holds an id the menu did not have before.</summary>
    public static bool HasNew(IReadOnlyCollection<long> before, IReadOnlyCollection<long> now) => now.Any(id => !before.Contains(id));
}
