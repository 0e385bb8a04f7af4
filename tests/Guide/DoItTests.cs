using FensaRia.Core.Guide;

namespace FensaRia.Tests.Guide;

public class DoItTests
{
    [Theory]
    [InlineData("Ctrl+C", true)]
    [InlineData("ctrl+shift+c", true)]
    [InlineData("Ctrl+X", true)]
    [InlineData("Ctrl+Insert", true)]
    [InlineData("Ctrl+Alt+C", false)]
    [InlineData("Win+Ctrl+C", false)]
    [InlineData("Ctrl+V", false)]
    [InlineData("C", false)]
    public void A_key_copies_with_ctrl_and_C_X_or_Insert(string keys, bool copies) =>
        Assert.Equal(copies, ClipboardActions.IsCopy(
            new DoAction(DoOperation.Key, Keys: KeyChord.TryParse(keys)), new ActionContext(null, null)));

    [Theory]
    [InlineData(DoOperation.Click, " Copy link ", null, true)]
    [InlineData(DoOperation.Click, "  ", "העתק קישור", true)]
    [InlineData(DoOperation.Click, "Paste", "cut", true)]
    [InlineData(DoOperation.Click, "Cutout", "Paste", false)]
    [InlineData(DoOperation.RightClick, "Copy", "Copy", false)]
    public void A_click_copies_when_either_name_says_copy_or_cut(DoOperation operation, string? live, string? target, bool copies) =>
        Assert.Equal(copies, ClipboardActions.IsCopy(new DoAction(operation), new ActionContext(live, target)));

    [Theory]
    [InlineData("\"click e9\"")]
    [InlineData("""{"operation":"click"}""")]
    [InlineData("""{"operation":"click","element_id":"x9"}""")]
    [InlineData("""{"operation":"key","keys":"Hyper+Q"}""")]
    public void A_do_steps_chain_ends_at_its_first_bad_item(string bad)
    {
        var step = GuideStepParser.Parse($$"""
            {"action":"do","operation":"click","element_id":"e3","then":[
              {"operation":"type","element_id":"e5","text":"hi\nthere","caption":"Name"}, {{bad}},
              {"operation":"key","keys":"Ctrl+S"}]}
            """, "Filling in").Step!;

        Assert.Equal(new DoAction(DoOperation.Click), step.Do);
        var only = Assert.Single(step.Then);
        Assert.Equal(new DoAction(DoOperation.Type, "hi\nthere"), only.Do);
        Assert.Equal(("e5", "Name"), (only.Target?.ElementId, only.Caption));
    }
}
