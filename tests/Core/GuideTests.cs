/*
 * Tests target resolution, the guide's progress tracking, and progress prompts. TargetResolver
 * maps an element id or an image box onto the screen, in physical pixels, or reports why it can't.
 * GuideTracker decides which screen changes start an automatic turn, spots repeated asks, and caps
 * automatic turns until the user writes. ProgressPrompt builds the automatic message in the user's
 * language.
 */
using FensaRia.Core.Geometry;
using FensaRia.Core.Guide;
using FensaRia.Core.Screen;
using FensaRia.Core.Text;

namespace FensaRia.Tests.Core;

public class GuideTests
{
    /// <summary>
    /// Physical size 1000x800 with a work area 760 tall. At 96 DPI, one DIP is one pixel.
    /// </summary>
    static readonly MonitorInfo Monitor = new(new(0, 0, 1000, 800), new(0, 0, 1000, 760), 96);
    /// <summary>
    /// Physical bounds (100,100) with size 200x100.
    /// </summary>
    static readonly UiElement Save = new("e1", "Button", "Save", new(100, 100, 200, 100), true, "window");

    // The screenshot is half size: image pixels double to physical ones.
    static readonly ScreenContext Screen = new(new ImageFrame(new(0, 0, 1000, 800), 500, 400), [],
        [Save, new("e2", "Window", "App", new(0, 0, 1000, 800), true, "window")], Monitor, null, null, [], DateTimeOffset.Now);

    /// <summary>
    /// Traced at a factor of 2: the box (55,50,100,50) becomes (110,100,200,100) and snaps to Save.
    /// (480,380,40,40) becomes (960,760,80,80), with its centre at the monitor's corner.
    /// (450,350,90,90) becomes (900,700,180,180), of which only 100x100 lies on the monitor.
    /// (10,10,1,1) becomes 2x2, under 4 DIPs. (0,0,450,380) becomes 900x760.
    /// </summary>
    [Theory]
    [InlineData("e1", -1, 0, 0, 0, "UiAutomation")]
    [InlineData("e2", -1, 0, 0, 0, "UiAutomation")]            // a big element is still a real one
    [InlineData(null, 55, 50, 100, 50, "VisionSnappedToElement")]
    [InlineData("e9", 300, 200, 50, 25, "Vision")]              // gone id: the box; overlaps nothing enough
    [InlineData("e9", -1, 0, 0, 0, "UnknownElement")]
    [InlineData(null, -1, 0, 0, 0, "NoTarget")]                 // neither an id nor a box
    [InlineData(null, 480, 380, 40, 40, "OffScreen")]           // centre off the monitor
    [InlineData(null, 450, 350, 90, 90, "OffScreen")]           // under half on it
    [InlineData(null, 10, 10, 1, 1, "Implausible")]             // smaller than 4 DIPs
    [InlineData(null, 0, 0, 450, 380, "Implausible")]           // most of the monitor
    public void Targets_resolve_or_say_why_not(string? id, int x, int y, int w, int h, string expected)
    {
        // A negative x stands for no box at all.
        var r = TargetResolver.Resolve(new StepTarget(id, x < 0 ? null : new ImageRect(x, y, w, h)), Screen, [Monitor]);
        Assert.Equal(expected, r.Ok ? r.Target!.Source.ToString() : r.Failure.ToString());
        // Failure is null exactly when the result is Ok.
        Assert.Equal(r.Ok, r.Failure is null);
    }

    [Fact]
    public void A_box_snaps_to_the_element_it_overlaps()
    {
        var t = TargetResolver.Resolve(new StepTarget(null, new ImageRect(55, 50, 100, 50)), Screen, [Monitor]).Target!;
        Assert.Equal((Save.Bounds, Save, Monitor), (t.Bounds, t.Element, t.Monitor));
        var vision = TargetResolver.Resolve(new StepTarget(null, new ImageRect(300, 200, 50, 25)), Screen, [Monitor]).Target!;
        // With no element overlapped enough, the box is only scaled: (300,200,50,25) times 2 gives
        // (600,400,100,50).
        Assert.Equal(new PixelRect(600, 400, 100, 50), vision.Bounds);
    }

    /// <summary>
    /// A step with the given text and action, and null for the remaining fields.
    /// </summary>
    static GuideStep Step(StepAction action, string say = "Click it") => new(say, action, null, null, null);
    static readonly PixelRect Spot = new(10, 10, 50, 50);

    [Fact]
    public void Pointing_counts_any_activity()
    {
        // A pointing step with a spot continues on a click of the target, and each continuation
        // adds one automatic step.
        var t = new GuideTracker();
        t.OnStep(Step(StepAction.Point), Spot);
        Assert.Equal(GuideStatus.Pointing, t.Status);
        Assert.True(t.ShouldContinue(ProgressSignal.ClickedTarget));
        Assert.Equal(1, t.AutoSteps);
    }

    [Fact]
    public void Waiting_counts_only_window_changes()
    {
        var t = new GuideTracker();
        // Pointing without a spot becomes Waiting, which ignores clicks and continues on window or
        // foreground changes and on performed actions.
        t.OnStep(Step(StepAction.Point), null);   // nothing to point at: waits
        Assert.Equal(GuideStatus.Waiting, t.Status);
        Assert.False(t.ShouldContinue(ProgressSignal.ClickedTarget));
        Assert.True(t.ShouldContinue(ProgressSignal.ForegroundChanged));
        Assert.True(t.ShouldContinue(ProgressSignal.WindowMoved));
        Assert.True(t.ShouldContinue(ProgressSignal.ActionPerformed));   // a performed key step
    }

    [Fact]
    public void The_same_ask_twice_is_stuck_and_a_page_change_starts_no_turn()
    {
        // The same wait with the same spot twice marks the guide as stuck. While stuck, a title
        // change is ignored but a foreground change still continues. A different spot restarts the
        // count at 1, and a user message clears stuck.
        var t = new GuideTracker();
        t.OnStep(Step(StepAction.Wait), Spot);
        Assert.True(t.ShouldContinue(ProgressSignal.WindowTitleChanged));
        t.OnStep(Step(StepAction.Wait), Spot);
        Assert.True(t.IsStuck);
        Assert.False(t.ShouldContinue(ProgressSignal.WindowTitleChanged));
        Assert.True(t.ShouldContinue(ProgressSignal.ForegroundChanged));
        t.OnStep(Step(StepAction.Wait), new PixelRect(0, 0, 5, 5));   // another target restarts the run
        Assert.Equal(1, t.SameAsk);
        t.OnStep(Step(StepAction.Wait), new PixelRect(0, 0, 5, 5));
        t.OnUserMessage();
        Assert.False(t.IsStuck);
    }

    [Fact]
    public void A_question_in_a_wait_starts_no_turn_on_a_page_change()
    {
        var t = new GuideTracker();
        // A wait whose text is a question marks the user as asked, so a page change starts no
        // turn.
        t.OnStep(Step(StepAction.Wait, "Did it open?"), null);
        Assert.True(t.AsksUser);
        Assert.False(t.ShouldContinue(ProgressSignal.WindowTitleChanged));
    }

    [Fact]
    public void Automatic_turns_stop_at_the_cap_until_the_user_writes()
    {
        var t = new GuideTracker();
        t.OnStep(Step(StepAction.Point), Spot);
        // Exactly MaxAutoSteps continuations are allowed. The next one is refused until a user
        // message resets the count.
        for (var i = 0; i < GuideTracker.MaxAutoSteps; i++)
            Assert.True(t.ShouldContinue(ProgressSignal.ClickedTarget));
        Assert.False(t.ShouldContinue(ProgressSignal.ClickedTarget));
        t.OnUserMessage();
        Assert.True(t.ShouldContinue(ProgressSignal.ClickedTarget));
    }

    [Fact]
    public void Done_ends_the_guide()
    {
        var t = new GuideTracker();
        t.OnStep(Step(StepAction.Point), Spot);
        // Done returns to Idle and clears both the step and the target, so no signal continues.
        t.OnStep(Step(StepAction.Done), Spot);
        Assert.Equal((GuideStatus.Idle, (GuideStep?)null, (PixelRect?)null), (t.Status, t.CurrentStep, t.Target));
        Assert.False(t.ShouldContinue(ProgressSignal.ClickedTarget));
    }

    [Theory]
    [InlineData(ProgressSignal.ClickedTarget, TextDir.LeftToRight, "The user clicked the highlighted control. You expected: \"Open\".")]
    [InlineData(ProgressSignal.WindowMoved, TextDir.LeftToRight, "The window moved. You expected")]
    [InlineData(ProgressSignal.ActionPerformed, TextDir.LeftToRight, "The app performed the step's action for the user. You expected")]
    [InlineData(ProgressSignal.ClickedTarget, TextDir.RightToLeft, "המשתמש לחץ על הפקד המסומן. ציפית ל: \"Open\".")]
    [InlineData(ProgressSignal.WindowTitleChanged, TextDir.RightToLeft, "החלון עבר לדף אחר.")]
    [InlineData(ProgressSignal.ActionPerformed, TextDir.RightToLeft, "התוכנה ביצעה")]
    public void Progress_prompt_says_what_happened_in_the_users_language(ProgressSignal signal, TextDir dir, string what)
    {
        // Every prompt starts with the automatic-check prefix and names the reply language by text
        // direction. The "expected" clause is left out when the hint is blank or null.
        var text = ProgressPrompt.For(signal, "Open", dir);
        Assert.StartsWith("[Automatic check, not typed by the user] " + what, text);
        Assert.Contains(dir == TextDir.RightToLeft ? "בעברית" : "in English", text);
        Assert.DoesNotContain("expected", ProgressPrompt.For(signal, " ", dir));
        Assert.DoesNotContain("ציפית", ProgressPrompt.For(signal, null, dir));
    }

    /// <summary>
    /// Hebrew letters give right-to-left and Latin letters left-to-right. Text with no letters, or
    /// null, falls back to right-to-left.
    /// </summary>
    [Theory]
    [InlineData("How do I save?", TextDir.LeftToRight)]
    [InlineData("איך שומרים?", TextDir.RightToLeft)]
    [InlineData("42?", TextDir.RightToLeft)]       // no letters: the app's language
    [InlineData(null, TextDir.RightToLeft)]
    public void Prompt_language_follows_the_users_letters(string? text, TextDir expected) =>
        Assert.Equal(expected, ProgressPrompt.LanguageOf(text));
}
