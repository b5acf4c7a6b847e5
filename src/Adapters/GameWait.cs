/*
 * Tracks game time for the mod: a Harmony prefix on GameEntrance.EnterBattle marks that a save is
 * being entered, and TakeEntered hands that mark out once. Read turns the day clock or the opening
 * countdown into a ClockReading. BrewDoneAt finds the earliest brew finish by scanning furniture a
 * slice per call. WakeLeadingRole ends a sleep early and, through the shared BuffHeld and the
 * AE_AddAttackerBuff.Run prefix, can stop the rest buff from being added. Failures in any of these
 * go to Fail, which logs only the first few.
 */
using System;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using HarmonyLib;
using TimeControl.Core;

namespace TimeControl.Adapters
{
    internal static class GameWait
    {
        private const int MaxLoggedFailures = 3;
        private const float BrewReadSeconds = 3f;
        private const int BrewScanSlice = 32;
        private const int BrewDoneMarginSeconds = 60;
        private const int FinishStepEvent = 3;
        private const int TimedRewardEvent = 10;
        private static bool _isEnterHooked;
        private static bool _isEntered;
        private static nint _clockAtEntry;
        /// <summary>
        /// Last complete scan result; BrewDoneAt keeps returning it while a new scan is still in
        /// progress.
        /// </summary>
        private static long? _brewDoneAt;
        private static float _nextBrewReadAt;
        /// <summary>
        /// The list being scanned, or null when no scan is running; _brewScanAt and
        /// _brewScanEarliest are its progress.
        /// </summary>
        private static Il2CppSystem.Collections.Generic.List<Furniture> _brewScan;
        private static int _brewScanAt;
        private static long? _brewScanEarliest;
        private static int _failures;
        private static bool _isBuffHookTried;
        private static bool _isBuffHooked;
        private static Action<string> _log = _ => { };

        /// <summary>
        /// Shared state: WakeLeadingRole holds a sleep's instance id here, BeforeAddBuff takes it,
        /// and BeforeEnterBattle clears it.
        /// </summary>
        internal static readonly BuffHold BuffHeld = new BuffHold();

        public static void HookEnter(Harmony harmony, Action<string> log)
        {
            // The logger is replaced on every call, even when the hook is already in place.
            _log = log;
            if (_isEnterHooked)
            {
                return;
            }
            // Set before patching, so a failed patch is never retried.
            _isEnterHooked = true;
            try
            {
                harmony.Patch(
                    AccessTools.Method(typeof(GameEntrance), "EnterBattle"),
                    prefix: new HarmonyMethod(typeof(GameWait), nameof(BeforeEnterBattle)));
                log("entering a save watched");
            }
            catch (Exception ex)
            {
                log("could not hook GameEntrance.EnterBattle, StartPaused will do nothing: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true once per entry, and only when the given pointer differs from the one
        /// recorded just before EnterBattle ran; while the recorded object is still passed in, the
        /// mark stays pending.
        /// </summary>
        public static bool TakeEntered(nint clock)
        {
            if (!_isEntered || clock == _clockAtEntry)
            {
                return false;
            }
            _isEntered = false;
            return true;
        }

        public static ClockReading? Read(GameTimeManager time, GameTimer timer)
        {
            try
            {
                switch (timer)
                {
                    case GameTimer.DayClock:
                        // The day clock gives total seconds plus the current second, which goes
                        // through ClockHour.Wrap.
                        return new ClockReading(time.GetTotalSeconds(), ClockHour.Wrap(time.GetSecond()));
                    case GameTimer.PrologueCountdown:
                        return ReadCountdown(time);
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                Fail("reading the clock", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns null and drops any scan in progress unless the day clock is active and the value
        /// is wanted. Otherwise a new scan starts only when none is running and the 3-second wait
        /// is over, each call reads up to 32 furnitures, and the wait restarts when a scan
        /// completes. Example: 100 furnitures take four calls (32, 32, 32, 4), and the fourth call
        /// publishes the result.
        /// </summary>
        public static long? BrewDoneAt(GameTimer timer, float now, bool isWanted)
        {
            if (timer != GameTimer.DayClock || !isWanted)
            {
                _brewDoneAt = null;
                _brewScan = null;
                _nextBrewReadAt = 0f;
                return null;
            }
            if (_brewScan == null && now >= _nextBrewReadAt)
            {
                StartBrewScan();
            }
            if (_brewScan != null && ScanBrews())
            {
                _nextBrewReadAt = now + BrewReadSeconds;
            }
            return _brewDoneAt;
        }

        public static bool IsWakeableSleep()
        {
            try
            {
                BattleLogicWorld world = LiveWorld();
                LeadingRole role = world?._AgentManager?.GetLeadingRole();
                if (world == null || role == null || !BaseSingleton<ConfigManager>.IsInstanceCreated)
                {
                    return false;
                }
                // A null anywhere on the path to the current action means there is no action to
                // check, so the answer is false.
                int? actionId = world._ActionManager?.GetActionSource(role.InstanceId)?.CurrentAction?.ActionId;
                if (!actionId.HasValue)
                {
                    return false;
                }
                ConfigManager config = BaseSingleton<ConfigManager>.Instance;
                return config != null && config.Get_Config_Action(actionId.Value)?.IsFast == true;
            }
            catch (Exception ex)
            {
                Fail("reading whether the sleep can be cut short", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns a message describing how the sleep ended, or null when there is no sleep tree to
        /// end or something failed.
        /// </summary>
        public static string WakeLeadingRole()
        {
            try
            {
                BattleLogicWorld world = LiveWorld();
                ActionManager actions = world?._ActionManager;
                BTEffectManager trees = world?._BTEffectManager;
                LeadingRole role = world?._AgentManager?.GetLeadingRole();
                if (actions == null || trees == null || role == null)
                {
                    return null;
                }
                // A task tree id of 0 means there is no tree, so the lookup is skipped.
                long treeId = actions.GetActionSource(role.InstanceId)?.CurrentTaskBt ?? 0L;
                EffectBtArgs sleep = treeId > 0L ? trees.GetBtArgsById(treeId) : null;
                if (sleep == null || trees.IsBtEnding(treeId))
                {
                    return null;
                }
                // The time already slept is the full life minus what is left.
                float slept = sleep.MaxLifeDuration - sleep.CurLifeDuration;
                float threeHours = Toolset.GetGameTime_Float(10800f);
                // Scales the slept time against the converted three-hour span. Example: slept
                // equal to threeHours gives 3.0; half of it gives 1.5. A span of zero or less
                // gives 0 instead of dividing.
                float hours = threeHours > 0f ? slept / threeHours * SleepRest.MinHours : 0f;
                WakeReward reward = SleepRest.Plan(SleepRest.EarnsBuff(slept, threeHours), HasFinishStep(trees, sleep), IsRewardPending(sleep));
                // Clearing first drops a hold left over from an earlier wake, so at most this
                // sleep's id is held.
                BuffHeld.Clear();
                if (reward == WakeReward.BuffHeldBack)
                {
                    BuffHeld.Hold(sleep.InstanceId);
                }
                if (reward == WakeReward.TimedRewardFired)
                {
                    trees.AddCacheEvent(sleep, TimedRewardEvent);
                }
                // The hold and the queued reward event are set before the action completes, so
                // whatever runs during completion already sees them.
                actions.CompleteCurrentAction(role.InstanceId);
                switch (reward)
                {
                    case WakeReward.Finished:
                        return $"ended the sleep after {hours:0.0} h as a finished sleep";
                    case WakeReward.TimedRewardFired:
                        return $"ended the sleep after {hours:0.0} h and gave this bed's 6 h reward";
                    case WakeReward.NothingMore:
                        return $"ended the sleep after {hours:0.0} h, this bed gives nothing more";
                    default:
                        // The held-back message depends on whether the buff prefix was actually
                        // installed.
                        return _isBuffHooked
                            ? $"ended the sleep after {hours:0.0} h, under {SleepRest.MinHours:0} h so Vim and Vigor held back"
                            : $"ended the sleep after {hours:0.0} h, under {SleepRest.MinHours:0} h, but Vim and Vigor could not be held back";
                }
            }
            catch (Exception ex)
            {
                Fail("waking the character", ex);
                return null;
            }
        }

        public static void HookSleepBuff(Harmony harmony, Action<string> log)
        {
            if (_isBuffHookTried)
            {
                return;
            }
            // Marked as tried before patching, so a failure is not retried; _isBuffHooked is set
            // only on success.
            _isBuffHookTried = true;
            try
            {
                harmony.Patch(
                    AccessTools.Method(typeof(AE_AddAttackerBuff), "Run"),
                    prefix: new HarmonyMethod(typeof(GameWait), nameof(BeforeAddBuff)));
                _isBuffHooked = true;
                log("sleep buff watched");
            }
            catch (Exception ex)
            {
                log("could not hook AE_AddAttackerBuff.Run, a sleep woken early keeps Vim and Vigor: " + ex.Message);
            }
        }

        private static ClockReading? ReadCountdown(GameTimeManager time)
        {
            // Null when the game's timer is not a CountDownTimer, for example while the day clock
            // is running.
            CountDownTimer countdown = time.Timer?.TryCast<CountDownTimer>();
            if (countdown == null)
            {
                return null;
            }
            int left = countdown.GetTime();
            // The second value is the countdown's start time plus the time left, wrapped.
            return new ClockReading(left, ClockHour.Wrap((long)countdown.StartTime + left));
        }

        private static void StartBrewScan()
        {
            _brewScanAt = 0;
            _brewScanEarliest = null;
            try
            {
                _brewScan = LiveWorld()?._AgentManager?.GetAllFurnitures();
            }
            catch (Exception ex)
            {
                _brewScan = null;
                Fail("reading the brewing barrels", ex);
            }
            if (_brewScan == null)
            {
                // With no list there is no scan, so the published result is dropped as well.
                _brewDoneAt = null;
            }
        }

        // Reads a slice of the furniture per call; true once the whole list has been read.
        private static bool ScanBrews()
        {
            try
            {
                Il2CppSystem.Collections.Generic.List<Furniture> furnitures = _brewScan;
                int end = Math.Min(furnitures.Count, _brewScanAt + BrewScanSlice);
                for (int i = _brewScanAt; i < end; i++)
                {
                    Furniture furniture = furnitures[i];
                    BrewComponent brew = furniture == null || furniture.IsDead
                        ? null
                        : AgentTools.GetAgentComponent<BrewComponent>(furniture);
                    if (brew == null || !brew.IsBrewing())
                    {
                        continue;
                    }
                    // Finish time in seconds: the end hour times 3600, plus the 60-second margin.
                    // Example: StartHour 100 and TotalHours 8 give 108 × 3600 + 60 = 388860.
                    long doneAt = ((long)brew.StartHour + brew.TotalHours) * ClockHour.Hour + BrewDoneMarginSeconds;
                    if (_brewScanEarliest.HasValue && doneAt >= _brewScanEarliest.Value)
                    {
                        continue;
                    }
                    _brewScanEarliest = doneAt;
                }
                _brewScanAt = end;
                // More slices remain, so the earliest value is kept in _brewScanEarliest until the
                // last slice.
                if (end < furnitures.Count)
                {
                    return false;
                }
                // Null here means no barrel is brewing.
                _brewDoneAt = _brewScanEarliest;
            }
            catch (Exception ex)
            {
                _brewDoneAt = null;
                Fail("reading the brewing barrels", ex);
            }
            // Reached both on completion and after an exception, so a failed scan also counts as
            // done and the next one waits the usual 3 seconds.
            _brewScan = null;
            return true;
        }

        private static void BeforeEnterBattle()
        {
            try
            {
                _isEntered = true;
                BuffHeld.Clear();
                GameTimeManager clock = GameClock.Find();
                // Records the clock object that exists before entry; TakeEntered waits for a
                // different one. Zero is stored when no clock is found.
                _clockAtEntry = clock == null ? IntPtr.Zero : clock.Pointer;
            }
            catch (Exception ex)
            {
                _clockAtEntry = IntPtr.Zero;
                Fail("marking a save being entered", ex);
            }
        }

        /// <summary>
        /// Returns false only when the sleep's config is found and has an event map that lacks
        /// FinishStepEvent; a missing name, config or map counts as having the step.
        /// </summary>
        private static bool HasFinishStep(BTEffectManager trees, EffectBtArgs sleep)
        {
            string name = sleep.ConfigName;
            if (name == null || trees.ConfigDict == null || !trees.ConfigDict.TryGetValue(name, out BtConfig config))
            {
                return true;
            }
            if (config == null)
            {
                return true;
            }
            return config.SearchEventMap?.ContainsKey(FinishStepEvent) != false;
        }

        /// <summary>
        /// True when any delayed event on the sleep carries TimedRewardEvent.
        /// </summary>
        private static bool IsRewardPending(EffectBtArgs sleep)
        {
            Il2CppSystem.Collections.Generic.List<DelayArgs> delays = sleep.DelayArgsList;
            if (delays == null)
            {
                return false;
            }
            for (int i = 0; i < delays.Count; i++)
            {
                if (delays[i]?.EventMsg == TimedRewardEvent)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Harmony prefix: returning true lets Run go ahead. Returning false skips Run, and setting
        /// __result to true makes the skipped call report success.
        /// </summary>
        private static bool BeforeAddBuff(EffectBtArgs args, ref bool __result)
        {
            // Fast exit for the usual case where nothing is held.
            if (!BuffHeld.IsAny)
            {
                return true;
            }
            try
            {
                if (args == null || !BuffHeld.Take(args.InstanceId))
                {
                    return true;
                }
                __result = true;
                return false;
            }
            catch (Exception ex)
            {
                // On error the hold is dropped and the buff is added normally.
                BuffHeld.Clear();
                Fail("holding back the sleep buff", ex);
                return true;
            }
        }

        private static BattleLogicWorld LiveWorld()
        {
            // Gives null instead of reading Instance when no world singleton has been created yet.
            if (!BaseSingleton<BattleLogicWorld>.IsInstanceCreated)
            {
                return null;
            }
            return BaseSingleton<BattleLogicWorld>.Instance;
        }

        private static void Fail(string doing, Exception ex)
        {
            // The counter is shared by every operation and keeps growing; with the limit of 3, the
            // fourth and later failures are counted but not logged.
            _failures++;
            if (_failures <= MaxLoggedFailures)
            {
                _log($"failed {doing} (logged {_failures} of {MaxLoggedFailures}): {ex}");
            }
        }
    }
}
