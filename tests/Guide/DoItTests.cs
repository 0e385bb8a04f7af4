/*
 * Checks which clicks count as a clipboard copy, and that GuideStepParser keeps a chained do-step
 * only up to its first invalid follow-up.
 */
using FensaRia.Core.Guide;

namespace FensaRia.Tests.Guide;

public class DoItTests
{
    /// <summary>
    /// Names are trimmed, and either the live or the target name can decide. A word such as cut
    /// must stand alone, so Cutout does not match. Only a plain click counts, never a right-click.
    /// </summary>
    [Theory]
    [InlineData(DoOperation.Click, " Copy link ", null, true)]
    [InlineData(DoOperation.Click, "  ", "העתק קישור", true)]
    [InlineData(DoOperation.Click, "Paste", "cut", true)]
    [InlineData(DoOperation.Click, "Cutout", "Paste", false)]
    [InlineData(DoOperation.RightClick, "Copy", "Copy", false)]
    public void A_click_copies_when_either_name_says_copy_or_cut(DoOperation operation, string? live, string? target, bool copies) =>
        Assert.Equal(copies, ClipboardActions.IsCopy(new DoAction(operation), new ActionContext(live, target)));

    /// <summary>
    /// A bare string, or a key step whose element id is not one of the e-numbered ids, ends the
    /// chain there. The Ctrl+S after it is lost too, leaving only the typing step.
    /// </summary>
    [Theory]
    [InlineData("\"click e9\"")]
    [InlineData("""{"operation":"key","keys":"Enter","element_id":"x9"}""")]
    public void A_chain_also_ends_at_an_item_that_is_not_an_object_or_has_a_bad_target(string bad)
    {
        // In the $$ raw string, double braces splice in the bad item while single braces stay
        // literal JSON. The \n is a JSON escape and parses to a real newline in the typed text.
        var step = GuideStepParser.Parse($$"""
            {"action":"do","operation":"key","keys":"Ctrl+A","then":[
              {"operation":"type","element_id":"e5","text":"hi\nthere","caption":"Name"}, {{bad}},
              {"operation":"key","keys":"Ctrl+S"}]}
            """, "Filling in").Step!;

        var only = Assert.Single(step.Then);
        Assert.Equal(new DoAction(DoOperation.Type, "hi\nthere"), only.Do);
        Assert.Equal(("e5", "Name"), (only.Target?.ElementId, only.Caption));
    }
}
