/*
 * Why the player is away; Background, value 0, is the default.
 */
namespace TimeControl.Core;

//
//     What's here:
//       - Background: Alt-Tab while the game still runs · Menu: a watched game menu is open
//
public enum AwayReason
{
    Background,
    Menu,
}
