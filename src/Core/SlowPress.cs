/*
 * Same three-member pattern as FastPress; FromOtherSpeed, value 0, is the default.
 */
namespace TimeControl.Core;

//
//     What's here:
//       - FromOtherSpeed · FromPause · FromSlowSpeed
//
public enum SlowPress
{
    FromOtherSpeed,
    FromPause,
    FromSlowSpeed,
}
