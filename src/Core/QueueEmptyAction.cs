/*
 * Reaction when nothing is queued; Off, value 0, is the default.
 */
namespace TimeControl.Core;

//
//     What's here:
//       - Off: nothing · Slow: nothing queued held below normal · Pause: nothing queued paused
//
public enum QueueEmptyAction
{
    Off,
    Slow,
    Pause,
}
