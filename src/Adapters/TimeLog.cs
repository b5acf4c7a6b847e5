/*
 * Sends each message to the BepInEx log, at error level when HookFailure.Is matches it and at info
 * level otherwise, and appends it to a text file. Appends and trimming share one lock, so within
 * one instance a trim never interleaves with an append. File errors are swallowed on both paths,
 * so logging never throws. Trimming runs only when TrimIfLarge is called; Write never triggers it.
 */
using System;
using System.IO;
using BepInEx.Logging;
using TimeControl.Core;

namespace TimeControl.Adapters;

//
//  Logs in the game log and a log file. Hook failures log as errors.
//
//     What's here:
//       - Write: log plus file · WriteFileOnly: file only
//       - TrimIfLarge: cut old lines once the file grows too large
//
internal sealed class TimeLog
{
    /// <summary>
    /// Trimming starts above 1,048,576 bytes and keeps roughly the last 204,800 bytes.
    /// </summary>
    private const long TrimAboveBytes = 1024 * 1024;
    private const int KeepBytes = 200 * 1024;

    private readonly ManualLogSource _bepinex;
    private readonly string _path;
    private readonly object _gate = new();

    public TimeLog(ManualLogSource bepinex, string path)
    {
        _bepinex = bepinex;
        _path = path;
    }

    //     What's here:
    //       - message: the entry line
    //
    public void Write(string message)
    {
        if (HookFailure.Is(message))
        {
            _bepinex.LogError(message);
        }
        else
        {
            _bepinex.LogInfo(message);
        }

        WriteFileOnly(message);
    }

    //  Appends one time-stamped line; file errors are ignored.
    //
    //     What's here: same message Write uses
    //
    public void WriteFileOnly(string message)
    {
        lock (_gate)
        {
            try
            {
                File.AppendAllText(
                    _path,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}"
                );
            }
            catch (Exception)
            {
            }
        }
    }

    //  Keeps the last lines once the file passes the size limit.
    //
    public void TrimIfLarge()
    {
        lock (_gate)
        {
            try
            {
                FileInfo info = new FileInfo(_path);
                if (!info.Exists || info.Length <= TrimAboveBytes)
                {
                    return;
                }

                byte[] bytes = File.ReadAllBytes(_path);
                // Searches forward from the cut point for the first newline, so the kept tail
                // starts on a whole line. For example, a 1,100,000-byte file starts the search at
                // 895,200; a newline at 895,250 keeps 204,749 bytes.
                int newline = Array.IndexOf(bytes, (byte)'\n', bytes.Length - KeepBytes);
                // When the tail has no newline, the search returns -1 and the file is cut at the
                // exact byte offset.
                int start = newline > 0 ? newline + 1 : bytes.Length - KeepBytes;
                File.WriteAllBytes(_path, bytes[start..]);
            }
            catch (Exception)
            {
            }
        }
    }
}
