/*
 * Kinds of game timer; Other is 0, so it is the default value.
 */
namespace TimeControl.Core;

//
//     What's here:
//       - Other · DayClock · PrologueCountdown · CountdownOver · Expedition
//
public enum GameTimer
{
    Other,
    DayClock,
    PrologueCountdown,
    CountdownOver,
    Expedition,
}
