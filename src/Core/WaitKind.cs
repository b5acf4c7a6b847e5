/*
 * Names five kinds of wait; with no explicit values they number from 0 (Morning) to 4 (Queue).
 */
namespace TimeControl.Core;

//     What's here:
//       - Morning       - sleep end and morning
//       - AlarmHour     - sleep alarm hour
//       - Hours         - toolbar timer
//       - Brew          - craft timer
//       - Queue         - plan queue step
//
public enum WaitKind
{
    Morning,
    AlarmHour,
    Hours,
    Brew,
    Queue,
}
