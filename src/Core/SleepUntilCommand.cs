/*
 * Sleep-until outcomes; None, value 0, is the default.
 */
namespace TimeControl.Core;

//
//     What's here:
//       - None - nothing to do
//       - Wake - wake the sleeper
//       - Pause - pause the game
//
public enum SleepUntilCommand
{
    None,
    Wake,
    Pause,
}
