/*
 * Finds the game's web view at most once per frame through the ReduxUISystem web UI layer and runs
 * JavaScript on it. Lookup and send failures are reported into the caller's PageReply instead of
 * being thrown. A failed send invalidates the frame cache so the next View call looks the view up
 * again.
 */
using System;
using GameCore.HotUpdate;
using GameCore.HotUpdate.ReduxUI;
using Il2CppInterop.Runtime;
using TimeControl.Core;
using UnityEngine;
using Vuplex.WebView;

namespace TimeControl.Adapters;

//
//  Game web view access, one grab per frame.
//
//     What's here:
//       - View: game web view this frame · Send: run snippet, report throws


internal static class WebUi
{
    private static int _frame = -1;
    private static IWebView _view;

    //  Returns null while the UI system or its web layer is missing.
    //
    public static IWebView View(PageReply reply)
    {
        int frame = Time.frameCount;
        // Repeat calls within one frame get the cached result, even when it is null.
        if (frame == _frame)
        {
            return _view;
        }

        _frame = frame;
        // Cleared first so that a throw leaves null cached for this frame.
        _view = null;
        try
        {
            ReduxUISystem ui = BaseSingleton<ReduxUISystem>.IsInstanceCreated
                ? ReduxUISystem.Instance
                : null;
            _view = ui?.GetWebUILayer()?.canvasWebViewPrefab?.WebView;
        }
        catch (Exception e)
        {
            reply.Take("could not reach the web view: " + e.Message);
        }

        return _view;
    }

    //  A throw forces a fresh view lookup next time.
    //
    public static bool Send(IWebView view, string script, Il2CppSystem.Action<string> onReply, PageReply reply)
    {
        try
        {
            view.ExecuteJavaScript(script, onReply);
            return true;
        }
        catch (Exception e)
        {
            reply.Take("could not run script: " + e.Message);
            // Time.frameCount is never negative, so -1 never matches and forces a new lookup.
            _frame = -1;
            return false;
        }
    }
}
