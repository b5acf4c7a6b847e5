namespace TimeControl.Core
{
    /// <summary>What <see cref="AlertPause.Next"/> gives back: where the watch is now, and, when it has just
    /// noticed something, the <see cref="Alert"/> to pause for (<c>null</c> on every quiet check in between).
    /// <para><see cref="ResumesHeldPause"/> is set when a held pause is let go while the game is still paused;
    /// the owner should resume when it sees it.</para></summary>
    public readonly record struct AlertStep(AlertPause State, Alert? PauseFor, bool ResumesHeldPause = false);
}
