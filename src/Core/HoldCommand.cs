/*
 * The commands that HoldKeys.Next returns alongside each new state. The caller matches on the
 * record type, and for Release and Cancel it uses From to put the game back.
 */
namespace TimeControl.Core
{
    /// <summary>
    /// What the world should do about the hold keys. <see cref="HoldKeys.Next"/>
    /// picks a command; it runs none itself.
    /// </summary>
    public abstract record HoldCommand
    {
        /// <summary>
        /// Only the nested records can derive from this, so a match over them covers every command.
        /// </summary>
        private HoldCommand() { }

        /// <summary>Nothing this tick, or the tick the last keys were let go.</summary>
        public static readonly HoldCommand Nothing = new None();

        /// <summary>
        /// As a field-less record, every None equals Nothing by value.
        /// </summary>
        public sealed record None : HoldCommand;

        /// <summary>Begin Kind, which has just come to be the one wanted.</summary>
        public sealed record Start(HoldKind Kind) : HoldCommand;

        /// <summary>No key is wanted any more: put the game back as it was from From.</summary>
        public sealed record Release(HeldFrom From) : HoldCommand;

        /// <summary>Something else changed the game, or it cannot be held: put it back.</summary>
        public sealed record Cancel(HeldFrom From) : HoldCommand;
    }
}
