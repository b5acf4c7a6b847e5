/*
 * Runs a watch over game checks that decides when to pause for an alert and when a held pause can
 * end. Each check, the caller passes the last returned state, a snapshot of what it saw and the
 * settings to Next, then keeps the returned AlertStep's State for the next call. Unseen counts the
 * first SettleChecks checks, then becomes Watching. Watching moves to Holding when Raised picks an
 * alert and pausing is possible. Holding returns to Watching with ResumesHeldPause set, or after
 * the pause ends or the speed is changed by hand. The wave flag and queue tracking are carried
 * through every state, so they are never reset.
 */
using System;
using System.Linq;

namespace TimeControl.Core
{
    /// <summary>The pausing watch for a time speed that plays on its own, as a state machine over what the game
    /// does rather than the game itself, so it can be tested without one. The state is kept and returned by every
    /// step.</summary>
    public abstract record AlertPause
    {
        /// <summary>How long an emptying queue has to stay empty before it is raised.</summary>
        public const float QueueSettleSeconds = 0.3f;

        /// <summary>How many checks the pausing watch reads before it settles.</summary>
        public const int SettleChecks = 10;

        /// <summary>Nothing seen yet.</summary>
        public static readonly AlertPause Start = new Unseen(ChecksSeen: 0);

        /// <summary>
        /// Private, so the nested records here are the states Next is written for; any other state
        /// reaches its throwing default arm.
        /// </summary>
        private AlertPause()
        {
        }

        /// <summary>The first checks, before the watch has settled: nothing is raised while
        /// <see cref="ChecksSeen"/> counts up to <see cref="SettleChecks"/>. <see cref="Start"/> is one of these.</summary>
        public sealed record Unseen(int ChecksSeen) : AlertPause;

        /// <summary>Watching for something to pause for. WasWaveActive is whether a wave was active on the last
        /// check, so only a wave starting is raised; QueueEmptySeconds is the queue tracking kept from check to
        /// check.</summary>
        public sealed record Watching(bool WasWaveActive, float? QueueEmptySeconds) : AlertPause;

        /// <summary>Holding the speed, the alert behind the pause kept to be counted.</summary>
        public sealed record Holding(Alert Reason, bool WasWaveActive, float? QueueEmptySeconds) : AlertPause;

        /// <summary>Whether the timer can be paused at all: it is running and nothing else is using it.</summary>
        public static bool CanPause(GameTimer timer, bool isFastForwarding, bool isLeavingExpedition,
            bool isHoldingSpeedUp = false)
            => GameTimers.IsPausable(timer) && !isFastForwarding && !isLeavingExpedition && !isHoldingSpeedUp;

        /// <summary>Where the watch goes now, and an alert to raise when it noticed one.</summary>
        public static AlertStep Next(AlertPause state, AlertSnapshot seen, AlertSettings settings)
            => state switch
            {
                Unseen u => Settle(u, seen),
                Holding h when seen.IsPaused && !seen.WasSpeedChangedByHand && !seen.IsUnderPausableTimer
                                                => new AlertStep(new Watching(seen.IsWaveActive,
                                                    TrackQueue(h.QueueEmptySeconds, seen).queueEmptySeconds),
                                                    null, ResumesHeldPause: true),
                Holding h when seen.IsPaused && !seen.WasSpeedChangedByHand => Stay(Hold(h, seen)),
                //  Holding with the pause gone or the speed changed by hand: back to watching.
                Holding h => Watch(h.WasWaveActive, h.QueueEmptySeconds, seen, settings),
                Watching w => Watch(w.WasWaveActive, w.QueueEmptySeconds, seen, settings),
                _ => throw new ArgumentOutOfRangeException(nameof(state), state, "an alert pause state Next does not handle")
            };

        /// <summary>Counts the check; once <see cref="SettleChecks"/> have been counted, remembers what was seen
        /// and starts watching.</summary>
        private static AlertStep Settle(Unseen unseen, AlertSnapshot seen)
        {
            // From Start (0), checks one to nine give Unseen(1) through Unseen(9), and the tenth
            // check moves to Watching.
            var checkNumber = unseen.ChecksSeen + 1;
            // The tenth check only records the wave and queue through Remember; like every
            // settling check, it raises nothing.
            AlertPause next = checkNumber >= SettleChecks ? Remember(seen) : new Unseen(checkNumber);
            // Stay leaves PauseFor null, so nothing seen while settling is ever raised.
            return Stay(next);
        }

        /// <summary>Stays holding for the same reason, taking the wave and the queue tracking from this check.</summary>
        private static AlertPause.Holding Hold(Holding holding, AlertSnapshot seen)
            => holding with
            {
                WasWaveActive = seen.IsWaveActive,
                QueueEmptySeconds = TrackQueue(holding.QueueEmptySeconds, seen).queueEmptySeconds
            };

        /// <summary>Which alert to raise this check, the first one that this check saw and that the settings
        /// include, or <c>null</c>: wave, then emergency, then drone, then queue, then the others that are on.</summary>
        private static Alert? Raised(bool wasWaveActive, bool hasQueueRunOut, AlertSnapshot seen,
            AlertSettings settings)
        {
            // Only a change counts: a previous check with no wave and this check with a wave
            // raises; two wave checks in a row do not.
            if (settings.IsWaveOn && seen.IsWaveActive && !wasWaveActive)
                return Alert.Wave;
            // Any positive count on this check's snapshot raises, however many fired.
            if (settings.IsEmergencyOn && seen.EmergenciesFired > 0)
                return Alert.Emergency;
            // Any positive count of landed drones on this check raises.
            if (settings.IsDroneArrivalOn && seen.DronesLanded > 0)
                return Alert.DroneArrival;
            // hasQueueRunOut comes from this check's TrackQueue result, passed in by Watch.
            if (settings.IsQueueEmptyOn && hasQueueRunOut)
                return Alert.QueueEmpty;
            // Reached only when none of the four named alerts applies, so they always take
            // precedence over the others.
            return settings.MoreOn.Within(seen.MoreRaised).First();
        }

        /// <summary>What a read while there is no pause held gives back: the alert to pause for when there is one
        /// and the game can be paused, plus where the watch goes after.</summary>
        private static AlertStep Watch(bool wasWaveActive, float? queueEmptySeconds, AlertSnapshot seen,
            AlertSettings settings)
        {
            // Computed once so that Raised and whichever next state is built share the same queue
            // tracking.
            var tracked = TrackQueue(queueEmptySeconds, seen);
            // An alert is skipped while the speed-up is held, unless the settings say to pause for
            // it even then.
            bool IsSkippedWhileHolding(Alert alert)
                => seen.IsHoldingSpeedUp && !settings.PausesWhileHolding(alert);

            // The alert is dropped rather than kept for later, because the wave flag still
            // advances. A wave starting while the game is already paused is therefore never raised
            // on a later check.
            if (Raised(wasWaveActive, tracked.hasQueueRunOut, seen, settings) is not { } reason ||
                seen.IsPaused || !seen.CanPause || IsSkippedWhileHolding(reason))
                return Stay(new Watching(seen.IsWaveActive, tracked.queueEmptySeconds));
            // Holding keeps the reason so the pause can be counted. PauseFor tells the owner to
            // pause now.
            return new AlertStep(new Holding(reason, seen.IsWaveActive, tracked.queueEmptySeconds),
                ResumesHeldPause: false, PauseFor: reason);
        }

        /// <summary>The queue tracking for this check, and whether the queue has run out.</summary>
        private static (float? queueEmptySeconds, bool hasQueueRunOut) TrackQueue(float? emptySeconds, AlertSnapshot seen)
            => QueueRunOut.Track(emptySeconds, seen.IsBusy, seen.ElapsedSeconds);

        /// <summary>What watching starts from once settled: the wave as it is now, so a wave already going is not
        /// raised, and the queue tracking started afresh.</summary>
        private static Watching Remember(AlertSnapshot seen)
            => new(seen.IsWaveActive, QueueEmptySeconds: seen.IsBusy ? 0f : null);

        /// <summary>Stays where the watch is, with nothing new to tell of.</summary>
        private static AlertStep Stay(AlertPause state) => new(state, null);
    }
}
