/*
 * Stand-in for the game's own code (GameCore.Scripts): the stage the world is in.
 */
namespace GameCore.Scripts;

/// <summary>Where the world stands: before the disaster, after it, or out on an expedition.</summary>
public enum WorldStateType
{
    None = 0,
    Prologue = 1,
    Start = 2,
    Expedition = 3,
}
