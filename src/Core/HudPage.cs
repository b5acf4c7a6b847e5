/*
 * Two HUD pages; Countdown, value 0, is the default.
 */
namespace TimeControl.Core;

//
//     What's here:
//       - Countdown: countdown overlays · Home: Home page
//
public enum HudPage
{
    Countdown,
    Home,
}
