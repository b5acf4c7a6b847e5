/*
 * Stand-in for Vuplex's web view: the prefab holding a view, the view interface, and PageView, a
 * stand-in page that keeps the scripts it is sent (and logs them to webview.log in Folder) and
 * answers each on a later frame. It answers "ok", except that a script taking one of the page's
 * click or wheel queues answers with what the host's click and wheel commands queued there, and the
 * page-watch script answers with a look that changes only when the game rebuilds its pages (Reload).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Vuplex.WebView;

/// <summary>A web view drawn on a canvas.</summary>
public class CanvasWebViewPrefab
{
    /// <summary>The view; the game stand-in sets it.</summary>
    public IWebView WebView { get; set; }
}

/// <summary>A browser view.</summary>
public interface IWebView
{
    /// <summary>Runs the script in the page and hands its result to the callback later.</summary>
    void ExecuteJavaScript(string javaScript, Il2CppSystem.Action<string> callback);
}

/// <summary>The stand-in page: records each script and answers it on a later frame.</summary>
public sealed class PageView : IWebView
{
    private const string SpeedClicks = "__tcSpeedClicks";
    private const string WaitClicks = "__tcWaitClicks";
    private const string WheelSteps = "__tcWheelSteps";
    private const string WheelOn = "__tcWheelOn";
    private const string WatchRoot = "__tcRoot";

    private readonly List<string> _speedClicks = new();
    private readonly List<string> _waitClicks = new();
    private readonly List<Reply> _replies = new();
    private int _wheelSteps;
    private int _rebuilds;

    /// <summary>A result on its way back, sent in the given frame.</summary>
    private sealed record Reply(int Frame, Il2CppSystem.Action<string> Callback, string Text);

    /// <summary>Where webview.log is written; null writes no log.</summary>
    public static string Folder { get; set; }

    /// <summary>Every script sent, in order.</summary>
    public List<string> Scripts { get; } = new();

    /// <summary>True while the page's wheel listeners count notches, as the last wheel script set.</summary>
    public bool IsWheelOn { get; private set; }

    /// <summary>Records the script and queues its answer for a later frame.</summary>
    public void ExecuteJavaScript(string javaScript, Il2CppSystem.Action<string> callback)
    {
        Scripts.Add(javaScript);
        if (Folder != null)
        {
            Directory.CreateDirectory(Folder);
            File.AppendAllText(Path.Combine(Folder, "webview.log"), $"[frame {Time.frameCount}] {javaScript}\n");
        }
        string text = Run(javaScript);
        if (callback != null) _replies.Add(new Reply(Time.frameCount, callback, text));
    }

    /// <summary>Hands each answer queued before this frame to its callback; the host calls it once per frame.</summary>
    public void DeliverReplies()
    {
        Reply[] due = _replies.Where(r => r.Frame < Time.frameCount).ToArray();
        _replies.RemoveAll(due.Contains);
        foreach (Reply reply in due) reply.Callback.Invoke(reply.Text);
    }

    /// <summary>A click on a speed button of the given level.</summary>
    public void QueueSpeedClick(int level) => _speedClicks.Add(level.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>A click on the wait menu item with the given id.</summary>
    public void QueueWaitClick(string id) => _waitClicks.Add(id);

    /// <summary>Wheel notches over the speed buttons, positive for up; counted only while the wheel is on.</summary>
    public bool QueueWheel(int notches)
    {
        if (!IsWheelOn) return false;
        _wheelSteps += notches;
        return true;
    }

    /// <summary>The game rebuilds its HUD pages: they look new and have lost their wheel listeners.</summary>
    public void Reload()
    {
        _rebuilds++;
        IsWheelOn = false;
    }

    /// <summary>What the page answers the script.</summary>
    private string Run(string script)
    {
        if (script.Contains(WatchRoot)) return "ok:" + _rebuilds.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|";
        if (script.Contains(WheelOn + "=true")) IsWheelOn = true;
        else if (script.Contains(WheelOn + "=false")) IsWheelOn = false;
        if (script.Contains(SpeedClicks)) return Take(_speedClicks);
        if (script.Contains(WaitClicks)) return Take(_waitClicks);
        if (script.Contains(WheelSteps))
        {
            int steps = _wheelSteps;
            _wheelSteps = 0;
            return steps == 0 ? "ok" : "ok:" + steps.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        return "ok";
    }

    /// <summary>Empties the queue into "ok:" and its items joined by commas, or "ok" when empty.</summary>
    private static string Take(List<string> queue)
    {
        string text = queue.Count == 0 ? "ok" : "ok:" + string.Join(",", queue);
        queue.Clear();
        return text;
    }
}
