/*
 * Closed set of sleep commands; each case carries only the gear or speed it needs.
 */
namespace TimeControl.Core {
    public abstract record SleepCommand {
        /// <summary>
        /// Private constructor lets only the nested records derive.
        /// </summary>
        private SleepCommand() { }

        public sealed record None : SleepCommand;
        public sealed record FastForward(int Gear) : SleepCommand;
        public sealed record PauseOnWake(GameSpeed ResumeAt) : SleepCommand;
        public sealed record Resume(GameSpeed At) : SleepCommand;
        public sealed record Restore(GameSpeed To) : SleepCommand;
        public sealed record LetRun : SleepCommand;

        /// <summary>
        /// Shared instances; records compare by value anyway.
        /// </summary>
        public static readonly SleepCommand Nothing = new None();
        public static readonly SleepCommand LetTimeRun = new LetRun();
    }
}
