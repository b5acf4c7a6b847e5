/*
 * Holds the chip's answer as a value record and SpeedChangeFanOut, which counts distinct time
 * managers reporting a speed change in each frame and keeps the peak count until TakeLargest reads
 * it and resets it to zero.
 */
using System.Collections.Generic;

namespace TimeControl.Core;

/// <summary>The chip's whole answer — which speed button it marks and the tag it shows.</summary>
public readonly record struct SpeedChipView(int Level, string Label);

/// <summary>
/// Counts how many distinct time managers reported a speed change within one frame, and keeps the largest such count
/// until it is taken.
/// </summary>
public sealed class SpeedChangeFanOut
{
    /// <summary>The time managers that reported in the current frame.</summary>
    private readonly HashSet<long> _reachedThisFrame = [];
    private int _largest;
    private int _frame = -1;

    public void Record(int frame, long timeManager)
    {
        // A new frame number starts an empty set, and repeats from one manager in a frame count
        // once. For example, managers 7, 7 and 9 in frame 10 give 2.
        if (frame != _frame)
        {
            _frame = frame;
            _reachedThisFrame.Clear();
        }
        _reachedThisFrame.Add(timeManager);
        if (_reachedThisFrame.Count > _largest)
            _largest = _reachedThisFrame.Count;
    }

    /// <summary>The largest count since the last call, resetting it to zero.</summary>
    public int TakeLargest()
    {
        int largest = _largest;
        _largest = 0;
        return largest;
    }
}
