using System;

namespace TimeControl.Core
{
    /// <summary>
    /// The start of the message a hook gives when it could not find the method it
    /// wanted. <see cref="Is"/> tells such a message from others by that start.
    /// </summary>
    public static class HookFailure
    {
        /// <summary>How every message here begins.</summary>
        public const string Prefix = "could not hook";

        /// <summary>Whether a message is a hook's failure to find its method.</summary>
        public static bool Is(string message) =>
            message.StartsWith(Prefix, StringComparison.Ordinal);
    }
}
