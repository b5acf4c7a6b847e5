/*
 * Turns each tick's HoldSnapshot into a HoldStep. Next dispatches on the current state to FromIdle
 * or Hold, which rank the pressed keys with Wanted and pair the new state with a command. The
 * caller must pass the returned State back in on the next tick. Holding keeps the HeldFrom of its
 * first Start, so a later Release or Cancel restores from that point.
 */
using System;
using static TimeControl.Core.HoldCommand;
using static TimeControl.Core.HoldKeys;

namespace TimeControl.Core
{
    /// <summary>
    /// The game-key and <see cref="HoldKind.Slow"/>/<see cref="HoldKind.Fast"/>
    /// keys as a state of their own: idle, holding a kind since a point, or spent
    /// until every key is let go.
    ///
    /// The one rule decides what the world does: the <b>wanted kind</b> is
    /// <b><see cref="HoldKind.Fast"/></b> over
    /// <b><see cref="HoldKind.GameKey"/></b> over <b><see cref="HoldKind.Slow"/></b>.
    /// When it is not the kind held, the wanted kind begins; when there is none, the
    /// hold is released; when others changed the game or it cannot be held, the hold
    /// is cancelled.
    /// </summary>
    public abstract record HoldKeys
    {
        /// <summary>
        /// This keeps the three nested records as the only states Next has to handle.
        /// </summary>
        private HoldKeys() { }

        /// <summary>Nothing for either kind.</summary>
        public static readonly HoldKeys Start = new Idle();
        /// <summary>Waiting for every key to be let go before anything can begin again.</summary>
        private static readonly HoldKeys WaitForKeysUp = new Spent();

        public sealed record Idle : HoldKeys;

        /// <summary>A kind held, played from when it began.</summary>
        public sealed record Holding(HoldKind Kind, HeldFrom From) : HoldKeys;

        /// <summary>
        /// Entered on a cancel, or when keys are pressed while the game cannot be held; it is left
        /// only on a tick with no key down.
        /// </summary>
        public sealed record Spent : HoldKeys;

        /// <summary>
        /// The next state, and the command for the world, for what was just seen.
        /// </summary>
        public static HoldStep Next(HoldKeys state, HoldSnapshot seen) =>
            state switch
            {
                Idle _ => FromIdle(seen),
                Holding held => Hold(held, seen),
                Spent _ => Stay(IsAnyDown(seen) ? state : Start),
                _ => throw new ArgumentOutOfRangeException(nameof(state), state,
                     "a hold keys state Next does not handle"),
            };

        /// <summary>No kind pressed: go when something is.</summary>
        private static HoldStep FromIdle(HoldSnapshot seen)
        {
            if (Wanted(seen) is not { } kind) return Stay(Start);
            // Going to Spent rather than staying Idle means a hold never starts later while the
            // same keys are still pressed.
            if (!seen.CanHold) return Stay(WaitForKeysUp);
            return new HoldStep(new Holding(kind, seen.Now), new Start(kind));
        }

        /// <summary>A kind is being held: end it, keep it, or hand it over.</summary>
        private static HoldStep Hold(Holding holding, HoldSnapshot seen)
        {
            // This is checked before the keys, so a cancel wins even on the tick the keys are let
            // go.
            if (seen.WasChangedByOthers || !seen.CanHold)
                return new HoldStep(WaitForKeysUp, new Cancel(holding.From));
            // Every key has been let go, so the state goes back to Idle and the next press starts
            // afresh.
            if (Wanted(seen) is not { } kind)
                return new HoldStep(Start, new Release(holding.From));
            // The with expression keeps From. Holding Slow and then adding Fast gives
            // Holding(Fast, same From) and Start(Fast), so a release still restores from where
            // Slow began.
            if (kind != holding.Kind)
                return new HoldStep(holding with { Kind = kind }, new Start(kind));
            return Stay(holding);
        }

        /// <summary>
        /// The kind wanted by the keys: <see cref="HoldKind.Fast"/> over
        /// <see cref="HoldKind.GameKey"/> over <see cref="HoldKind.Slow"/>.
        /// </summary>
        private static HoldKind? Wanted(HoldSnapshot seen) =>
            seen.IsFastDown ? HoldKind.Fast
            : seen.IsGameKeyDown ? HoldKind.GameKey
            : seen.IsSlowDown ? HoldKind.Slow
            : null;

        private static bool IsAnyDown(HoldSnapshot seen) =>
            seen.IsFastDown || seen.IsSlowDown || seen.IsGameKeyDown;

        /// <summary>
        /// Returns the given state with no command for the world.
        /// </summary>
        private static HoldStep Stay(HoldKeys state) => new(state, Nothing);
    }
}
