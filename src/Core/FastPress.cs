/*
 * How a press of Fastest started, by prior speed; FromOtherSpeed, value 0, is the default.
 */
namespace TimeControl.Core;

//
//     What's here:
//       - FromOtherSpeed   - Press from any other speed
//       - FromPause        - Press while paused or frozen
//       - FromFastSpeed    - Press while already fastest
//
public enum FastPress
{
    FromOtherSpeed,
    FromPause,
    FromFastSpeed,
}
