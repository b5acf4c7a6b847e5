/*
 * Wake reward outcomes, numbered from Finished at 0 to NothingMore at 3.
 */
namespace TimeControl.Core;

//
//     What's here:
//       - Finished · BuffHeldBack · TimedRewardFired · NothingMore
//
public enum WakeReward
{
    Finished,
    BuffHeldBack,
    TimedRewardFired,
    NothingMore,
}
