/*
 * Counts how many times any of five machine start methods has run, using one shared Harmony
 * postfix.
 */
using System;
using GameCore.HotUpdate.Battle.Logic;
using HarmonyLib;

namespace TimeControl.Adapters
{
    /// <summary>
    /// Counts the jobs started at machines.
    /// </summary>
    internal static class MachineJobs
    {
        /// <summary>
        /// Only ever grows, once per start call on any patched machine.
        /// </summary>
        public static int Started { get; private set; }

        public static void Apply(Harmony harmony, Action<string> log)
        {
            Patch(harmony, typeof(CookingComponent), nameof(CookingComponent.StartCooking), "a stove", log);
            Patch(harmony, typeof(BrewComponent), nameof(BrewComponent.BeginBrew), "a barrel", log);
            Patch(harmony, typeof(DyeComponent), nameof(DyeComponent.Begin), "the dye vat", log);
            Patch(harmony, typeof(ShredderComponent), nameof(ShredderComponent.BeginShred), "the shredder", log);
            Patch(harmony, typeof(CompressorComponent), nameof(CompressorComponent.BeginCompress), "the compressor", log);
        }

        /// <summary>
        /// Each method is patched on its own, so a missing method is logged and the rest are still
        /// hooked.
        /// </summary>
        static void Patch(Harmony harmony, Type type, string method, string machine, Action<string> log)
        {
            try
            {
                harmony.Patch(
                    AccessTools.Method(type, method),
                    postfix: new HarmonyMethod(typeof(MachineJobs), nameof(AfterStart)));
            }
            catch (Exception e)
            {
                log($"could not hook {type.Name}.{method}, so a job started at " +
                    $"{machine} stays paused with its menu open: {e.Message}");
            }
        }

        /// <summary>
        /// The postfix takes no arguments, so it counts every call, whatever the machine or its
        /// result.
        /// </summary>
        static void AfterStart()
        {
            Started++;
        }
    }
}
