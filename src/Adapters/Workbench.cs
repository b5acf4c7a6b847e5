/*
 * Reads workbench state from game singletons. IsOpen asks ReduxUISystem whether the
 * WebUI_ToolTable UI is active. The two crafting queries walk the tool table manager's
 * ToolTableMap and look for entries whose State equals MakingState. IsAnyCrafting reports failure
 * as false, while CraftingBenches returns null on failure, so its caller can tell an unreadable
 * map from an empty set.
 */
using System;
using System.Collections.Generic;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using Il2CppInterop.Runtime;

namespace TimeControl.Adapters;

//
//  Workbench crafting state: UI open and queued jobs.
//
//     What's here:
//       - IsOpen: workbench UI stack · IsAnyCrafting: any queued job · CraftingBenches: job keys
//
internal static class Workbench
{
    private const int MakingState = 1;
    /// <summary>
    /// Filled on the first IsOpen call and reused after that.
    /// </summary>
    private static Il2CppSystem.Type _toolTableUiType;

    //  Missing UI system: false.
    //
    public static bool IsOpen()
    {
        ReduxUISystem ui = BaseSingleton<ReduxUISystem>.IsInstanceCreated
            ? ReduxUISystem.Instance
            : null;
        return ui != null
            && ui.IsUIActive(_toolTableUiType ??= Il2CppType.Of<WebUI_ToolTable>());
    }

    //  Missing world or map, or a throw: false.
    //
    public static bool IsAnyCrafting()
    {
        try
        {
            // Any missing link in this chain gives a null map and an early false.
            Il2CppSystem.Collections.Generic.Dictionary<long, ToolTableData> jobs =
                BaseSingleton<BattleLogicWorld>.IsInstanceCreated
                    ? BaseSingleton<BattleLogicWorld>.Instance?._ToolTableManager?.ToolTableMap
                    : null;
            if (jobs == null)
            {
                return false;
            }

            Il2CppSystem.Collections.Generic.Dictionary<long, ToolTableData>.Enumerator entries =
                jobs.GetEnumerator();
            // Walks the Il2Cpp dictionary with its own enumerator and stops at the first match.
            while (entries.MoveNext())
            {
                ToolTableData job = entries.Current.Value;
                // Null entries are skipped and never count as crafting.
                if (job != null && job.State == MakingState)
                {
                    return true;
                }
            }

            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    //  Keys of the jobs still making. Missing world or map, or a throw: null.
    //
    public static HashSet<long> CraftingBenches()
    {
        try
        {
            Il2CppSystem.Collections.Generic.Dictionary<long, ToolTableData> jobs =
                BaseSingleton<BattleLogicWorld>.IsInstanceCreated
                    ? BaseSingleton<BattleLogicWorld>.Instance?._ToolTableManager?.ToolTableMap
                    : null;
            if (jobs == null)
            {
                return null;
            }

            // An empty set means the map was read and no job is making.
            HashSet<long> uids = new();
            Il2CppSystem.Collections.Generic.Dictionary<long, ToolTableData>.Enumerator entries =
                jobs.GetEnumerator();
            while (entries.MoveNext())
            {
                // The property pattern also rejects null values.
                if (entries.Current.Value is { State: MakingState })
                {
                    uids.Add(entries.Current.Key);
                }
            }

            return uids;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
