/*
 * Normalises the game's raw speed numbers into a level and a gear.
 */
using System;

namespace TimeControl.Core;

/// <summary>The speed the game is running at, passed in as the raw numbers of the game.</summary>
public readonly record struct GameSpeed(
  int Level,
  int Gear)
{
  /// <summary>Builds the speed from raw values, pinning the level it can take.</summary>
  public static GameSpeed Of(int level, int gear)
  {
    int running = PauseToggle.RunningLevel(level);
    // The gear is kept, floored at zero, only at running level 3; any other level gets gear 0.
    return new(running, running == PauseToggle.Triple ? Math.Max(gear, 0) : 0);
  }
}
