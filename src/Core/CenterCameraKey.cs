namespace TimeControl.Core;

/// <summary>
/// Where the center-camera key goes when the game's default for it is the pause key.
/// </summary>
public static class CenterCameraKey
{
    /// <summary>No key.</summary>
    public const int None = 0;

    /// <summary>
    /// What the key should read as now, or null to leave it be.
    /// </summary>
    public static int? Move(int gameDefault, int pauseKey, int wantedKey) =>
        pauseKey != None && gameDefault == pauseKey && wantedKey != pauseKey ? wantedKey : null;
}
