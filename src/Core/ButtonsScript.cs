/*
 * Selects an overlay script action; None, value 0, is the default.
 */
namespace TimeControl.Core;

//
//     What's here:
//       - None: match · Draw: paint · Collect: take queued clicks · Remove: drop the bar
//
public enum ButtonsScript
{
    None,
    Draw,
    Collect,
    Remove,
}
