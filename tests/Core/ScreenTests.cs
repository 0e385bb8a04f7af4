/*
 * Checks the screen-reading pipeline. UiElementFilter chooses, orders, numbers and formats the raw
 * UI elements to report. ImageFrame shrinks a captured region to a screenshot size and maps
 * rectangles between image and physical pixels. PrivacyRules decides from a process name and
 * window title whether a window must be withheld, and parses the user's own exclusion list. Each
 * expectation is a traced example of one of these rules.
 */
using FensaRia.Core.Geometry;
using FensaRia.Core.Screen;

namespace FensaRia.Tests.Core;

public class ScreenTests
{
    /// <summary>
    /// A 1000 x 800 visible area at the origin, against which each element's on-screen share is
    /// judged.
    /// </summary>
    static readonly PixelRect Visible = new(0, 0, 1000, 800);

    /// <summary>
    /// Defaults give a 100 x 30 element at depth 3 in the "window" context, so each case states
    /// only what sets it apart.
    /// </summary>
    static RawUiElement Raw(string type, string name, int x, int y, int w = 100, int h = 30,
        string automationId = "", bool offscreen = false, int depth = 3) =>
        new(type, name, automationId, new(x, y, w, h), offscreen, true, depth, "window");

    [Fact]
    public void Only_visible_actionable_elements_are_kept_in_reading_order()
    {
        // Open sits at y 96 and Save as at y 103, and both fall in row 12 when divided by 8, so x
        // orders them and Open comes first. Clipped has only 20 of its 100 pixels on screen and is
        // dropped. Offscreen, three-pixel-wide, non-interactive, nameless and repeated entries are
        // dropped too, while the nameless Edit survives by its automation id.
        var kept = UiElementFilter.Select(
        [
            Raw("Button", "  Save\n  as ", 300, 103),
            Raw("Button", "Open", 100, 96),                     // same 8-pixel row, further left
            Raw("Text", "Title", 10, 10),
            Raw("Button", "Hidden", 10, 200, offscreen: true),
            Raw("Button", "Sliver", 10, 200, w: 3),
            Raw("Button", "Clipped", 980, 200),                 // a fifth on screen
            Raw("Separator", "Line", 10, 300),                  // neither interactive nor context
            Raw("Pane", "", 10, 400),                           // nameless container
            Raw("Button", "", 200, 400),                        // nameless, no automation id
            Raw("Edit", "", 400, 400, automationId: "searchBox"),
            Raw("Window", "App", 0, 0, 1000, 800),              // the app container
            Raw("Button", "Open", 100, 96),                     // reported twice
        ], Visible);
        // Ids e1 to e4 follow the final reading order. The multi-line name comes back trimmed,
        // with its inner whitespace collapsed to one space, and the nameless Edit shows its
        // automation id as its name.
        Assert.Equal(["e1 Text Title", "e2 Button Open", "e3 Button Save as", "e4 Edit searchBox"],
            kept.Select(e => $"{e.Id} {e.ControlType} {e.Name}"));
    }

    [Fact]
    public void Over_the_cap_interactive_and_shallow_elements_win()
    {
        // With room for two, the buttons beat the shallower Text, and among the buttons depths 2
        // and 9 beat depth 12.
        var kept = UiElementFilter.Select(
            [Raw("Text", "Label", 0, 0, depth: 1), Raw("Button", "Deep", 0, 100, depth: 9), Raw("Button", "Shallow", 0, 200, depth: 2),
             Raw("Button", "Deeper", 0, 300, depth: 12)], Visible, maxElements: 2);
        // The winners come back in reading order, y 100 before y 200, not ranked by depth.
        Assert.Equal(["Deep", "Shallow"], kept.Select(e => e.Name));
    }

    [Theory]
    [InlineData(80, 80)]
    [InlineData(100, 81)]
    public void Long_names_are_cut_with_an_ellipsis(int length, int expected)
    {
        // An 80-character name is kept whole, while 100 characters become the first 80 plus one
        // ellipsis, 81 in all.
        var name = UiElementFilter.Clean(new string('n', length));
        Assert.Equal(expected, name.Length);
        Assert.Equal(length > 80, name.EndsWith('…'));
    }

    [Fact]
    public void Elements_are_listed_in_image_pixels()
    {
        // A 1000 x 800 region starting at x 1000, shown as a 500 x 400 image, halves every
        // coordinate once the region's corner is subtracted.
        var frame = new ImageFrame(new(1000, 0, 1000, 800), 500, 400);
        var text = UiElementFilter.Format(
        [
            new("e1", "Button", "Say \"hi\"", new(1100, 100, 200, 50), true, "window"),
            new("e2", "MenuItem", "Copy", new(1000, 0, 1, 1), false, "taskbar"),
        ], frame);
        // The rectangle (1100,100,200,50) becomes (50,50,100,25), and the 1 x 1 element stays 1 x
        // 1 rather than shrinking to nothing. Double quotes inside a name turn into single quotes,
        // a context other than "window" appears in brackets, and a false flag adds "disabled".
        Assert.Equal("e1 Button \"Say 'hi'\" (50,50,100,25)\ne2 MenuItem \"Copy\" [taskbar] (0,0,1,1) disabled\n", text);
    }

    /// <summary>
    /// 3136 x 1000 halves to 1568 x 500 on the long edge alone. 2560 x 1440 first scales to 1568 x
    /// 882, which the pixel ceiling cuts further to 1429 x 804. A one-pixel side never rounds to
    /// zero, and a zero side gives an empty size.
    /// </summary>
    [Theory]
    [InlineData(2560, 1440, 1429, 804)]    // long edge, then the pixel ceiling
    [InlineData(3136, 1000, 1568, 500)]    // long edge only
    [InlineData(1000, 500, 1000, 500)]     // never scaled up
    [InlineData(10000, 1, 1568, 1)]        // thin stays visible
    [InlineData(0, 500, 0, 0)]
    public void Screenshots_fit_within_both_limits(int w, int h, int ew, int eh) =>
        Assert.Equal(new PixelSize(ew, eh), ImageFrame.FitWithin(new(w, h), ImageFrame.DefaultMaxLongEdge, ImageFrame.DefaultMaxPixels));

    [Fact]
    public void Image_and_physical_pixels_map_both_ways()
    {
        // A long edge of 3840 against 1280 gives a factor of 3, hence a 1280 x 720 image.
        var frame = ImageFrame.ForRegion(new(-3840, 0, 3840, 2160), maxLongEdge: 1280);
        Assert.Equal((1280, 720), (frame.ImageWidth, frame.ImageHeight));
        // 300 and 150 from the negative corner, divided by 3, give 100 and 50. ToPhysical
        // multiplies back to the exact start.
        Assert.Equal(new ImageRect(100, 50, 30, 20), frame.ToImage(new(-3840 + 300, 150, 90, 60)));
        Assert.Equal(new PixelRect(-3840 + 300, 150, 90, 60), frame.ToPhysical(new(100, 50, 30, 20)));
    }

    /// <summary>
    /// The user's list is notepad and 1Password.exe. Names match ignoring case and the .exe ending
    /// but must match whole, so notepad2 passes. A user exclusion is reported before the built-in
    /// password-manager reason, and a private-browsing title before a banking one. A null process
    /// still lets the title decide, and titles in other scripts are recognised.
    /// </summary>
    [Theory]
    [InlineData("KeePassXC.exe", "Vault", "password manager")]
    [InlineData("Notepad.EXE", "notes", "excluded by you")]
    [InlineData("1password", "x", "excluded by you")]                // the user's rule wins
    [InlineData("chrome", "Bank - Incognito", "private browsing")]   // private before banking
    [InlineData(null, "Chase BANK login", "banking or password page")]
    [InlineData("msedge", "בנק לאומי", "banking or password page")]
    [InlineData("notepad2", "Untitled", null)]
    public void Sensitive_windows_are_known_by_process_or_title(string? process, string title, string? reason) =>
        Assert.Equal(reason, PrivacyRules.SensitiveReason(process, title, ["notepad", "1Password.exe"]));

    [Fact]
    public void App_list_keeps_plain_distinct_names_up_to_fifty()
    {
        // Commas, semicolons and both line endings separate names. "slack" repeats Slack.exe once
        // case and .exe are ignored, so only the first spelling stays. A path with a drive and
        // backslash and a 65-character name are dropped, while spaces and underscores are allowed.
        Assert.Equal(["Slack.exe", "Outlook", "my app_2"],
            PrivacyRules.ParseAppList($"Slack.exe, slack;\r\nOutlook\nC:\\Apps\\x.exe;my app_2,{new string('a', 65)}"));
        // Sixty distinct names are capped at fifty, and a null list gives an empty result rather
        // than an error.
        Assert.Equal(50, PrivacyRules.ParseAppList(string.Join(",", Enumerable.Range(0, 60).Select(i => $"app{i}"))).Count);
        Assert.Empty(PrivacyRules.ParseAppList(null));
    }
}
