/*
 * Two alarm kinds, numbered implicitly: Set is 0, Quick is 1.
 */
namespace TimeControl.Core;

//
//     What's here:
//       - Set: Set-alarm pops
//       - Quick: Quick-alarm pops
//
public enum AlarmRing
{
    Set,
    Quick,
}
