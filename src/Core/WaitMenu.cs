/*
 * Builds the HUD's "wait until / timed pause" menu and the JavaScript that injects it and reads
 * clicks back. View turns a WaitMenuInput into rows of items whose integer ids encode the choice.
 * Lines serializes those rows into a JS array literal, which Script embeds in the page. Clicked
 * ids collect in a page global, and take drains them into "ok" or "ok:" plus comma-joined ids.
 * Clicks parses that reply, ChoiceFor turns an id into a choice, and GoalFor turns a choice into a
 * target. IsSameMenu lets a caller skip rebuilding when two inputs would give the same menu.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TimeControl.Core;

/// <summary>
/// HUD 顶部速度栏旁的“等到 / 定时暂停”菜单：生成菜单内容、注入页面的脚本与收集点击的脚本。
/// </summary>
public static class WaitMenu
{
    /// <summary>等到早晨 7:00。</summary>
    public const int Morning = 1;
    /// <summary>等到闹钟时刻。</summary>
    public const int AlarmHour = 2;
    /// <summary>等到酿造完成。</summary>
    public const int Brew = 3;
    /// <summary>等到队列完成。</summary>
    public const int Queue = 4;
    /// <summary>
    /// Cancel ids sit at 30 and 31, above the kinds 1–4 and both hour ranges (11–14, 21–24), so no
    /// two items share an id.
    /// </summary>
    public const int CancelWaitId = 30;
    public const int CancelAlarmId = 31;

    /// <summary>
    /// Hour ids are base plus the 1-based index into HourSteps: steps 1, 2, 4, 8 get 11, 12, 13,
    /// 14, and ChoiceFor reverses this with id - base - 1.
    /// </summary>
    private const int WaitHoursBase = 10;
    /// <summary>
    /// Pause steps use the same scheme from 20, so 1h, 2h, 4h and 8h become 21–24.
    /// </summary>
    private const int AlarmHoursBase = 20;

    /// <summary>
    /// Style's selectors hard-code the same "#tc-wait", so renaming this also needs the stylesheet
    /// changed.
    /// </summary>
    internal const string ElementId = "tc-wait";
    /// <summary>
    /// The script checks for this id before appending the stylesheet, so it is inserted once per
    /// document.
    /// </summary>
    private const string StyleId = "tc-wait-style";

    /// <summary>页面里存放点击的全局数组名。</summary>
    private const string ClicksQueue = "__tcWaitClicks";
    /// <summary>
    /// The reply when the page has no pending clicks.
    /// </summary>
    private const string Ok = "ok";
    /// <summary>
    /// The prefix starts with Ok, so a reply such as "ok:11,30" also passes IsOk.
    /// </summary>
    private const string ClicksPrefix = "ok:";

    /// <summary>注入 head 的样式表。</summary>
    private const string Style =
        "#tc-wait{position:relative;display:flex;align-items:center;}"
        + "#tc-wait .tc-wait-btn{position:relative;width:30px;height:30px;background:transparent;border:1px solid transparent;border-radius:4px;color:rgba(255,255,255,0.6);cursor:pointer;padding:0;display:flex;align-items:center;justify-content:center;outline:none;transition:all 0.2s;}"
        + "#tc-wait .tc-wait-btn:hover{background-color:rgba(255,255,255,0.1);color:white;}"
        + "#tc-wait .tc-wait-btn.active{background-color:rgba(255,193,7,0.15);color:#FFC107;border-color:rgba(255,193,7,0.3);}"
        + "#tc-wait .tc-wait-tip{position:absolute;bottom:130%;left:50%;transform:translateX(-50%);background-color:rgba(20,20,20,0.95);border:1px solid rgba(255,255,255,0.2);border-radius:4px;padding:6px 10px;color:#eee;font-size:12px;white-space:nowrap;pointer-events:none;opacity:0;visibility:hidden;transition:opacity 0.2s ease,visibility 0.2s ease;z-index:200;}"
        + "#tc-wait .tc-wait-btn:hover .tc-wait-tip{opacity:1;visibility:visible;}"
        + "#tc-wait.tc-open .tc-wait-tip{display:none;}"
        + "#tc-wait .tc-wait-menu{display:none;position:absolute;bottom:calc(100% + 8px);right:0;flex-direction:column;gap:5px;background-color:rgba(20,20,20,0.95);border:1px solid rgba(255,255,255,0.2);border-radius:6px;padding:7px;white-space:nowrap;box-shadow:0 4px 12px rgba(0,0,0,0.5);z-index:210;}"
        + "#tc-wait.tc-open .tc-wait-menu{display:flex;}"
        + "#tc-wait.tc-left .tc-wait-menu{right:auto;left:0;}"
        + "#tc-wait .tc-wait-row{display:flex;align-items:center;gap:4px;}"
        + "#tc-wait .tc-wait-text{color:#eee;font-size:12px;margin-right:auto;padding-right:8px;}"
        + "#tc-wait .tc-wait-item{background-color:rgba(255,255,255,0.06);border:1px solid rgba(255,255,255,0.15);border-radius:4px;color:#eee;font-size:12px;padding:3px 8px;cursor:pointer;outline:none;}"
        + "#tc-wait .tc-wait-item:hover{background-color:rgba(255,193,7,0.15);color:#FFC107;border-color:rgba(255,193,7,0.3);}"
        + "#tc-wait .tc-wait-item:disabled{opacity:0.35;cursor:default;background-color:rgba(255,255,255,0.06);color:#eee;border-color:rgba(255,255,255,0.15);}";

    /// <summary>时钟图标。</summary>
    private const string Icon = "<svg viewBox=\"0 0 24 24\" width=\"16\" height=\"16\" fill=\"currentColor\"><path d=\"M12 2a10 10 0 1 0 0 20 10 10 0 0 0 0-20zm0 18a8 8 0 1 1 0-16 8 8 0 0 1 0 16zm1-13h-2v6.4l5.2 3.1 1-1.7-4.2-2.5z\"/></svg>";

    /// <summary>
    /// Returned by the collect script when the speed bar exists but the menu element does not; with
    /// no speed bar at all it returns Ok instead.
    /// </summary>
    public const string NotOnPage = "wait button not on the page";

    /// <summary>
    /// 把输入转成菜单视图。
    /// </summary>
    public static WaitMenuView View(WaitMenuInput input)
    {
        var isChinese = input.IsChinese;
        // One cancel label is shared by the active-wait row and the pending-pause row.
        var cancel = WaitTexts.Cancel.Pick(isChinese);

        // Row order on screen: active wait, pending pause, wait targets, +hours, pause-in.
        var lines = new List<WaitMenuLine>();

        // Shows "Waiting: " plus the goal's label, with a cancel item that is always enabled.
        if (input.Wait is WaitUntil.Waiting waiting)
            lines.Add(new WaitMenuLine(
                WaitTexts.Waiting.Pick(isChinese) + GoalLabel(waiting.Goal, input.Reading, isChinese),
                [new WaitMenuItem(CancelWaitId, cancel, IsEnabled: true)]));

        // The pending pause is shown as the clock hour of SecondOfDayAt for that time.
        if (input.QuickAlarmAt is { } alarm)
            lines.Add(new WaitMenuLine(
                WaitTexts.AlarmAt.Pick(isChinese) + ClockHour.Label(input.Reading.SecondOfDayAt(alarm)),
                [new WaitMenuItem(CancelAlarmId, cancel, IsEnabled: true)]));

        // canWait gates every wait item; brew and queue also need IsBrewing or IsBusy, so they
        // show disabled rather than disappear.
        var canWait = input.CanStartWait;
        var wait = new List<WaitMenuItem>
        {
            new(Morning, WaitTexts.Morning.Pick(isChinese), canWait),
        };
        // The alarm item exists only when an alarm second is set.
        if (input.AlarmSecond is { } alarmSecond)
            wait.Add(new WaitMenuItem(AlarmHour, WaitTexts.Alarm.Pick(isChinese) + ClockHour.Label(alarmSecond), canWait));
        wait.Add(new WaitMenuItem(Brew, WaitTexts.BrewDone.Pick(isChinese), canWait && input.IsBrewing));
        wait.Add(new WaitMenuItem(Queue, WaitTexts.QueueDone.Pick(isChinese), canWait && input.IsBusy));
        lines.Add(new WaitMenuLine(WaitTexts.WaitButton.Pick(isChinese), wait));

        // Empty row text makes the script skip the label span; +4h gets id 10 + Step(4) = 13.
        lines.Add(new WaitMenuLine(
            "",
            HourSteps.Select(hours => new WaitMenuItem(
                WaitHoursBase + Step(hours), WaitTexts.HoursOn(hours).Pick(isChinese), canWait)).ToArray()));
        // Pause-in items are always enabled, unlike the wait items.
        lines.Add(new WaitMenuLine(
            WaitTexts.AlarmIn.Pick(isChinese),
            HourSteps.Select(hours => new WaitMenuItem(
                AlarmHoursBase + Step(hours), WaitTexts.Hours(hours).Pick(isChinese), IsEnabled: true)).ToArray()));

        // IsActive highlights the clock button while a wait runs or a pause is pending.
        return new WaitMenuView(input.Page, input.Wait is WaitUntil.Waiting || input.QuickAlarmAt != null,
            WaitTexts.WaitButton.Pick(isChinese), lines);
    }

    /// <summary>把菜单项 id 转回选项；未知 id 返回 null。</summary>
    public static WaitChoice? ChoiceFor(int id) => id switch
    {
        Morning => new WaitChoice.WaitFor(WaitKind.Morning),
        AlarmHour => new WaitChoice.WaitFor(WaitKind.AlarmHour),
        Brew => new WaitChoice.WaitFor(WaitKind.Brew),
        Queue => new WaitChoice.WaitFor(WaitKind.Queue),
        CancelWaitId => new WaitChoice.CancelWait(),
        CancelAlarmId => new WaitChoice.CancelAlarm(),
        > WaitHoursBase and <= WaitHoursBase + 4 => new WaitChoice.WaitFor(WaitKind.Hours, HourSteps[id - WaitHoursBase - 1]),
        > AlarmHoursBase and <= AlarmHoursBase + 4 => new WaitChoice.AlarmIn(HourSteps[id - AlarmHoursBase - 1]),
        _ => null,
    };

    /// <summary>
    /// 选项→目标。<c>Total</c> 是绝对时刻。
    /// </summary>
    public static WaitGoal? GoalFor(WaitChoice.WaitFor choice, ClockReading reading,
        int? alarmSecond, long? brewDoneAt, bool isBusy)
        => choice.Kind switch
        {
            WaitKind.Morning => new WaitGoal.At(reading.Next(ClockHour.Morning), WaitKind.Morning),
            WaitKind.AlarmHour when alarmSecond is { } second
                => new WaitGoal.At(reading.Next(second), WaitKind.AlarmHour),
            WaitKind.Hours when choice.Hours > 0
                => new WaitGoal.At(reading.Total + choice.Hours * 3600L, WaitKind.Hours),
            WaitKind.Brew when brewDoneAt is { } brew => new WaitGoal.At(brew, WaitKind.Brew),
            WaitKind.Queue when isBusy => new WaitGoal.QueueDone(0f),
            WaitKind.AlarmHour or WaitKind.Hours or WaitKind.Brew or WaitKind.Queue => null,
            _ => throw new ArgumentOutOfRangeException(nameof(choice), choice.Kind, "a wait target GoalFor does not handle"),
        };

    /// <summary>
    /// False for null, for "error: ..." replies and for NotOnPage.
    /// </summary>
    public static bool IsOk(string? reply) =>
        reply == Ok || reply?.StartsWith(ClicksPrefix, StringComparison.Ordinal) == true;

    public static IReadOnlyList<int> Clicks(string? reply)
    {
        // Plain "ok" and error replies carry no clicks.
        if (reply == null || !reply.StartsWith(ClicksPrefix, StringComparison.Ordinal))
            return Array.Empty<int>();
        var ids = new List<int>();
        // NumberStyles.None rejects signs and spaces, and ids ChoiceFor doesn't know are dropped,
        // so "ok:11,99,30" gives [11, 30]; repeated ids are kept in click order.
        foreach (var part in reply[ClicksPrefix.Length..].Split(','))
            if (int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var id) && ChoiceFor(id) != null)
                ids.Add(id);
        return ids;
    }

    // -------- JS --------

    /// <summary>
    /// 把 <paramref name="view"/> 插到当前页面里。返回 <c>ok</c> 或 <c>ok:30,31</c>（自上次以来的点击）；
    /// 出错时返回 <c>error: ...</c>。
    /// </summary>
    public static string Script(WaitMenuView view)
    {
        // Clicks are drained only at the final take(); when there is no speed bar, the queue is
        // emptied and "ok" returned, so those clicks are dropped. The container and toggle button
        // are built once and moved under the speed bar. The active class, left alignment
        // (Countdown page) and tip change only when they differ. Rows are rebuilt only when the
        // JSON key of the data changes, so an open menu is not redrawn on every call. An item
        // click pushes its id and closes the menu through item→row→menu→container.
        return "(function(){try{"
            + HudPages.RemoveFromFrames(ElementId, view.Page)
           + HudPages.FindFrame(view.Page)
            + "var d=w.document,g=d.getElementById('" + ElementId + "');"
           + "if(!g)w.__tcWaitClicks=[];"
           + ClickTake
           + "var a=d.querySelector('.speed-controls');"
           + "if(!a){if(g&&g.parentNode)g.parentNode.removeChild(g);w.__tcWaitClicks=[];return '" + Ok + "';}"
           + "if(!d.getElementById('" + StyleId + "')){"
           + "var st=d.createElement('style');st.id='" + StyleId + "';st.textContent='" + Style + "';(d.head||d.body).appendChild(st);}"
           + $"if(!g){{g=d.createElement('div');g.id='{ElementId}';g.setAttribute('data-interactive','');"
           + $"var nb=d.createElement('button');nb.className='tc-wait-btn';nb.innerHTML='{Icon}<div class=\"tc-wait-tip\"></div>';"
           + "nb.onclick=function(){var o=this.parentNode;if(o)o.classList.toggle('tc-open');};g.appendChild(nb);"
           + "var nm=d.createElement('div');nm.className='tc-wait-menu';nm.setAttribute('data-interactive','');g.appendChild(nm);}"
           + "if(g.parentNode!==a)a.appendChild(g);"
           + "var b=g.querySelector('.tc-wait-btn'),m=g.querySelector('.tc-wait-menu'),tp=g.querySelector('.tc-wait-tip');"
           + $"var on={(view.IsActive ? "true" : "false")};if(b.classList.contains('active')!==on)b.classList.toggle('active',on);"
           + $"var lf={(view.Page == HudPage.Countdown ? "true" : "false")};if(g.classList.contains('tc-left')!==lf)g.classList.toggle('tc-left',lf);"
           + $"var t={PauseBadge.Quote(view.Tip)};if(tp&&tp.textContent!==t)tp.textContent=t;"
           + $"var D={Lines(view.Lines)},K=JSON.stringify(D);"
           + "if(m.getAttribute('data-tc-key')!==K){m.setAttribute('data-tc-key',K);while(m.children.length)m.removeChild(m.children[0]);"
           + "for(var i=0;i<D.length;i++){var r=d.createElement('div');r.className='tc-wait-row';"
           + "if(D[i][0]){var s=d.createElement('span');s.className='tc-wait-text';s.textContent=D[i][0];r.appendChild(s);}"
           + "for(var j=0;j<D[i][1].length;j++){var it=D[i][1][j],x=d.createElement('button');x.className='tc-wait-item';x.setAttribute('data-id',String(it[0]));x.textContent=it[1];x.disabled=!it[2];"
           + "x.onclick=function(){if(this.disabled)return;(w.__tcWaitClicks=w.__tcWaitClicks||[]).push(+this.getAttribute('data-id'));var o=this.parentNode&&this.parentNode.parentNode&&this.parentNode.parentNode.parentNode;if(o)o.classList.toggle('tc-open',false);};"
           + "r.appendChild(x);}m.appendChild(r);}}"
           + "return take();}catch(e){return 'error: '+e;}})()";
    }

    /// <summary>只收集点击、不改菜单的脚本。</summary>
    public static string CollectScript(HudPage page)
        => page == HudPage.Countdown ? CollectOnCountdown : CollectAtHome;

    /// <summary>@see CollectScript</summary>
    private static string BuildCollect(HudPage page)
        => "(function(){try{" + HudPages.FindFrame(page)
         + "var d=w.document;"
         + "if(!d.getElementById('" + ElementId + "')){w.__tcWaitClicks=[];return d.querySelector('.speed-controls')?'" + NotOnPage + "':'" + Ok + "';}"
         + ClickTake
         + "return take();}catch(e){return 'error: '+e;}})()";

    /// <summary>
    /// Needs w from HudPages.FindFrame before it; it swaps the page queue for an empty array and
    /// returns "ok" or "ok:" with the joined ids.
    /// </summary>
    private const string ClickTake =
        "var take=function(){var q=w." + ClicksQueue + "||[];"
        + "w." + ClicksQueue + "=[];return q.length?'" + ClicksPrefix + "'+q.join(','):'" + Ok + "';};";

    /// <summary>
    /// 从所有页面移除菜单。
    /// </summary>
    public static string RemovalScript()
    {
        return Removal;
    }

    /// <summary>
    /// Built once; null is passed as the page to RemoveFromFrames, and the script returns ok unless
    /// it throws.
    /// </summary>
    private static readonly string Removal =
        "(function(){try{" + HudPages.RemoveFromFrames(ElementId, null) + "return '" + Ok + "';}catch(e){return 'error: '+e;}})()";

    /// <summary>
    /// The collect scripts don't depend on the view, so each page's script is built once at type
    /// load.
    /// </summary>
    private static readonly string CollectOnCountdown = BuildCollect(HudPage.Countdown);
    private static readonly string CollectAtHome = BuildCollect(HudPage.Home);

    /// <summary>
    /// 两份输入是否给出同一份菜单：除读数外都相同，且读数的当日秒数相同。
    /// </summary>
    public static bool IsSameMenu(WaitMenuInput a, WaitMenuInput b)
    {
        // Readings are compared only through SecondOfDayAt(0).
        static bool SameSecondOfDay(ClockReading reading, WaitMenuInput other) =>
            reading.SecondOfDayAt(0) == other.Reading.SecondOfDayAt(0);

        // Setting Reading to default lets record equality compare every other field.
        return a with { Reading = default } == b with { Reading = default }
            && SameSecondOfDay(a.Reading, b);
    }

    /// <summary>@see Script</summary>
    private static string Lines(IReadOnlyList<WaitMenuLine> lines)
    {
        // Produces e.g. [['Wait until',[[1,'Morning',true],[3,'Brew done',false]]]], the D array
        // the script walks as D[i][0] text and D[i][1] items.
        var sb = new StringBuilder("[");
        for (var i = 0; i < lines.Count; i++)
        {
            if (i > 0) sb.Append(',');
            // Text and labels go through PauseBadge.Quote before being embedded in script source.
            sb.Append('[').Append(PauseBadge.Quote(lines[i].Text)).Append(",[");
            // Ids use the invariant culture so the JS gets plain integer literals.
            sb.Append(string.Join(",", lines[i].Items.Select(item =>
                $"[{item.Id.ToString(CultureInfo.InvariantCulture)},{PauseBadge.Quote(item.Label)},{(item.IsEnabled ? "true" : "false")}]")));
            sb.Append("]]");
        }
        return sb.Append(']').ToString();
    }

    /// <summary>
    /// “等待中：”后面接的目标文字。
    /// </summary>
   private static string GoalLabel(WaitGoal goal, ClockReading reading, bool isChinese) => goal switch
    {
        WaitGoal.At(_, WaitKind.Morning) => WaitTexts.Morning.Pick(isChinese),
        WaitGoal.At(_, WaitKind.Brew) => WaitTexts.BrewDone.Pick(isChinese),
        WaitGoal.At at => ClockHour.Label(reading.SecondOfDayAt(at.Total)),
        WaitGoal.QueueDone => WaitTexts.QueueDone.Pick(isChinese),
        _ => throw new ArgumentOutOfRangeException(nameof(goal), goal, "a wait goal with no label"),
    };

    /// <summary>
    /// Maps an hour value to its 1-based position: 8 gives 4, and a value not in HourSteps gives 0.
    /// </summary>
    private static int Step(int hours) => Array.IndexOf(HourSteps, hours) + 1;
    /// <summary>
    /// This order fixes the ids, and ChoiceFor's ranges (base + 4) assume exactly four entries.
    /// </summary>
    private static readonly int[] HourSteps = [1, 2, 4, 8];
}

/// <summary>
/// 等待的目标。
/// </summary>
public abstract record WaitGoal
{
    /// <summary>
    /// The private constructor means only the nested At and QueueDone can derive, which GoalLabel's
    /// switch relies on.
    /// </summary>
    private WaitGoal()
    {
    }

    /// <summary>
    /// 一个时间点。<paramref name="Total"/> 是绝对时刻。
    /// </summary>
    public sealed record At(long Total, WaitKind Kind) : WaitGoal;

    /// <summary>
    /// 队列清空。
    /// </summary>
   public sealed record QueueDone(float EmptySeconds) : WaitGoal;
}
