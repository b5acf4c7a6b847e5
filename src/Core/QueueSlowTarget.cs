/*
 * Three speed targets, ordered Slow 0, Normal 1, Fast 2.
 */
namespace TimeControl.Core;

//
//     What's here:
//       - Slow · Normal · Fast
//
public enum QueueSlowTarget
{
    Slow,
    Normal,
    Fast,
}
