using System.Collections.Generic;

namespace TimeControl.Core;

/// <summary>The id bags the work bag line watches: orders and benches.</summary>
public readonly record struct MenuWork(IReadOnlyCollection<long> Orders, IReadOnlyCollection<long> CraftingBenches)
{
    /// <summary>Whether either bag holds an id it did not hold before.</summary>
    public static bool HasNew(MenuWork before, MenuWork now) =>
        OrderIds.HasNew(before.Orders, now.Orders) || OrderIds.HasNew(before.CraftingBenches, now.CraftingBenches);
}

/// <summary>A page's cheapest live-look: a hash of its three lines, and the slow one alone.</summary>
public readonly record struct PageLook(int Hash, string SlowText)    ;
