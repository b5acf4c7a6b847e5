/*
 * How a fast hold started, by prior speed; FromOtherSpeed, value 0, is the default.
 */
namespace TimeControl.Core;

//
//     What's here:
//       - FromOtherSpeed   - Hold start from any other speed
//       - FromPause        - Hold start while paused or frozen
//       - FromFastSpeed    - Hold start while already fastest
//
public enum FastPress
{
    FromOtherSpeed,
    FromPause,
    FromFastSpeed,
}
