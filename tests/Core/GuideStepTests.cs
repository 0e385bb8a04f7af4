/*
 * Tests GuideStepParser on valid and broken guide_step JSON, KeyChord parsing, and copy detection.
 * Valid input has its texts trimmed, its box rounded, its caption shortened and its then-chain
 * capped. Broken input gives an error whose text must begin with the expected phrase.
 */
using FensaRia.Core.Guide;
using FensaRia.Core.Screen;

namespace FensaRia.Tests.Core;

public class GuideStepTests
{
    [Fact]
    public void Point_step_is_read_with_target_and_trimmed_texts()
    {
        // A 75-character caption comes back as 59 characters plus an ellipsis, 60 in all.
        var caption = new string('c', 75);
        // The action is trimmed and read regardless of case, the box's y of 20.6 rounds to 21, and
        // the spoken text is trimmed from the second argument.
        var r = GuideStepParser.Parse(
            $$"""{"action":" Point ","element_id":"e12","box":{"x":10,"y":20.6,"w":30,"h":40},"caption":"{{caption}}","next_hint":"  Save dialog "}""",
            " Click Save ");
        Assert.True(r.Ok, r.Error);
        var step = r.Step!;
        Assert.Equal(("Click Save", StepAction.Point, "Save dialog"), (step.Say, step.Action, step.NextHint));
        Assert.Equal(new StepTarget("e12", new ImageRect(10, 21, 30, 40)), step.Target);
        Assert.Equal(new string('c', 59) + "…", step.Caption);
        Assert.Null(step.Do);
    }

    [Fact]
    public void Wait_needs_no_target_and_a_blank_id_counts_as_none()
    {
        // A whitespace-only element_id gives no target, and a wait needs none.
        var r = GuideStepParser.Parse("""{"action":"wait","element_id":"  "}""", "Wait");
        Assert.Equal((StepAction.Wait, (StepTarget?)null), (r.Step!.Action, r.Step.Target));
    }

    [Fact]
    public void Do_step_runs_its_then_chain_cut_at_twelve()
    {
        // Fifteen follow-ups are sent, and only the first MaxFollowUps are kept.
        var items = string.Join(",", Enumerable.Repeat("""{"operation":"key","keys":"Tab","caption":"next"}""", 15));
        var r = GuideStepParser.Parse(
            $$"""{"action":"do","operation":"type","element_id":"e3","text":"a\tb","then":[{{items}}]}""", "Typing");
        Assert.Equal(new DoAction(DoOperation.Type, "a\tb"), r.Step!.Do);
        Assert.Equal(GuideStepParser.MaxFollowUps, r.Step.Then.Count);
        // Each follow-up's keys are parsed into a chord, and a key step has no target.
        Assert.Equal(("Tab", "next", (StepTarget?)null), (r.Step.Then[0].Do.Keys!.Key, r.Step.Then[0].Caption, r.Step.Then[0].Target));
    }

    [Fact]
    public void A_bad_then_item_ends_the_chain_there()
    {
        // "right-click" is read as RightClick. The second then-item is a click with no target, so
        // the chain stops before it, and the valid Enter after it is dropped too.
        var r = GuideStepParser.Parse(
            """{"action":"do","operation":"right-click","box":{"x":1,"y":1,"w":5,"h":5},"then":[{"operation":"click","element_id":"e2"},{"operation":"click"},{"operation":"key","keys":"Enter"}]}""",
            "");
        Assert.Equal(DoOperation.RightClick, r.Step!.Do!.Operation);
        Assert.Equal(DoOperation.Click, Assert.Single(r.Step.Then).Do.Operation);
    }

    /// <summary>
    /// Errors are matched by prefix, so some cases check only the start of the text. Element ids
    /// must be "e" plus digits, so "x5", "e1a" and the too-long "e123456" fail. Box values must be
    /// integers, so a string width or a height of 200000 fails, while a zero width or a negative x
    /// gives "box must have".
    /// </summary>
    [Theory]
    [InlineData("{not json", "invalid JSON")]
    [InlineData("[1]", "input must be an object")]
    [InlineData("""{"action":"jump"}""", "unknown action 'jump'")]
    [InlineData("""{"action":"point"}""", "action 'point' needs element_id or box")]
    [InlineData("""{"action":"point","element_id":"x5"}""", "malformed element_id 'x5'")]
    [InlineData("""{"action":"point","element_id":"e123456"}""", "malformed element_id")]
    [InlineData("""{"action":"point","element_id":"e1a"}""", "malformed element_id")]
    [InlineData("""{"action":"point","box":{"x":1,"y":1,"w":5}}""", "box needs integer x, y, w, h")]
    [InlineData("""{"action":"point","box":{"x":1,"y":1,"w":"5","h":5}}""", "box needs integer")]
    [InlineData("""{"action":"point","box":{"x":1,"y":1,"w":5,"h":200000}}""", "box needs integer")]
    [InlineData("""{"action":"point","box":{"x":1,"y":1,"w":0,"h":5}}""", "box must have")]
    [InlineData("""{"action":"point","box":{"x":-1,"y":1,"w":5,"h":5}}""", "box must have")]
    [InlineData("""{"action":"do","operation":"click"}""", "click needs element_id or box")]
    [InlineData("""{"action":"do","operation":"type","element_id":"e1"}""", "type needs text")]
    [InlineData("""{"action":"do","operation":"type","element_id":"e1","text":"a\u0007"}""", "text has control characters")]
    [InlineData("""{"action":"do","operation":"key","keys":"Ctrl+Foo"}""", "unknown keys")]
    [InlineData("""{"action":"do","operation":"drag"}""", "unknown operation 'drag'")]
    public void Bad_steps_give_an_error(string json, string error)
    {
        var r = GuideStepParser.Parse(json, "x");
        Assert.False(r.Ok);
        Assert.StartsWith(error, r.Error);
    }

    /// <summary>
    /// Names are case-insensitive, "escape" and "Ins" become "Esc" and "Insert", and spaces around
    /// "+" are ignored. A chord must be modifiers followed by exactly one known key.
    /// </summary>
    [Theory]
    [InlineData("Enter", "Enter")]
    [InlineData("escape", "Esc")]
    [InlineData("ctrl+s", "Ctrl+S")]
    [InlineData("Win+I", "Win+I")]
    [InlineData(" Ctrl + Shift + c ", "Ctrl+Shift+C")]
    [InlineData("Alt+f4", "Alt+F4")]
    [InlineData("Ctrl+Ins", "Ctrl+Insert")]
    [InlineData(null, null)]
    [InlineData(" ", null)]
    [InlineData("Ctrl+Shift", null)]      // modifiers only
    [InlineData("Ctrl+Foo", null)]        // unknown key
    [InlineData("S+Ctrl", null)]          // key before a modifier
    [InlineData("A+B", null)]             // two keys
    [InlineData("F25", null)]
    [InlineData("Ctrl++", null)]
    public void Key_chords_parse_modifiers_then_one_key(string? text, string? expected)
    {
        var c = KeyChord.TryParse(text);
        // The expected text is rebuilt in the fixed order Ctrl, Alt, Shift, Win, so these cases
        // don't check modifier order in the input.
        Assert.Equal(expected, c is null ? null
            : (c.Ctrl ? "Ctrl+" : "") + (c.Alt ? "Alt+" : "") + (c.Shift ? "Shift+" : "") + (c.Win ? "Win+" : "") + c.Key);
    }

    /// <summary>
    /// Ctrl+C, Ctrl+Shift+X and Ctrl+Insert count as copy. An added Alt, or Ctrl+V, does not.
    /// </summary>
    [Theory]
    [InlineData("ctrl+c", true)]
    [InlineData("Ctrl+Shift+x", true)]
    [InlineData("Ctrl+Insert", true)]
    [InlineData("Ctrl+Alt+C", false)]
    [InlineData("Ctrl+V", false)]
    public void Copy_chords_are_recognised_once_parsed(string keys, bool copy) =>
        Assert.Equal(copy, ClipboardActions.IsCopy(new DoAction(DoOperation.Key, Keys: KeyChord.TryParse(keys)), new(null, null)));
}
