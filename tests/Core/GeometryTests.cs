using FensaRia.Core.Geometry;

namespace FensaRia.Tests.Core;

public class GeometryTests
{
    static readonly PixelRect Work = new(0, 0, 1000, 800);

    static MonitorInfo Monitor(int x, int dpi = 96) => new(new(x, 0, 1000, 800), new(x, 0, 1000, 760), dpi);

    [Theory]
    [InlineData(600, 0, 0, 0, 0, 390, 450, BubbleSide.Left)]           // right of centre: left first, bottoms aligned
    [InlineData(100, 0, 0, 0, 0, 210, 450, BubbleSide.Right)]          // left of centre: right first
    [InlineData(600, 450, 400, 100, 100, 710, 450, BubbleSide.Right)]  // left covers avoid: right
    [InlineData(600, 0, 0, 1000, 800, 390, 450, BubbleSide.Left)]      // nothing clear: the first fit
    public void Bubble_takes_the_first_clear_side(int anchorX, int ax, int ay, int aw, int ah, int x, int y, BubbleSide side)
    {
        PixelRect? avoid = aw == 0 ? null : new PixelRect(ax, ay, aw, ah);
        var placed = BubblePlacer.Place(new(anchorX, 500, 100, 100), new(200, 150), Work, 10, avoid);
        Assert.Equal(new BubblePlacement(new(x, y), side), placed);
    }

    [Fact]
    public void Bubble_goes_above_when_no_side_fits_and_clamps_when_nothing_fits()
    {
        Assert.Equal(new BubblePlacement(new(400, 340), BubbleSide.Above),
            BubblePlacer.Place(new(50, 500, 900, 100), new(200, 150), Work, 10));
        // Larger than the work area: the preferred side, aligned to the top left.
        Assert.Equal(new BubblePlacement(new(0, 0), BubbleSide.Left),
            BubblePlacer.Place(new(600, 500, 100, 100), new(1200, 900), Work, 10));
    }

    [Fact]
    public void Bubble_stays_with_its_bottom_kept_until_it_covers_the_anchor()
    {
        PixelRect anchor = new(600, 500, 100, 100);
        Assert.Equal(new PixelPoint(100, 250), BubblePlacer.Stay(new(100, 100, 200, 150), 400, anchor, Work, 10));
        Assert.Equal(new PixelPoint(390, 450), BubblePlacer.Stay(new(550, 450, 200, 150), null, anchor, Work, 10));
    }

    [Theory]
    [InlineData(10, 300, 100, 0, 300)]       // near left
    [InlineData(880, 300, 100, 900, 300)]    // near right
    [InlineData(5, 300, 990, 0, 300)]        // near both: left wins
    [InlineData(300, 690, 100, 300, 700)]    // near bottom
    [InlineData(300, 300, 100, 300, 300)]    // out of range
    [InlineData(-95, 300, 1100, 0, 300)]     // wider than the area, snapped right, clamped to the left edge
    public void Edges_snap_within_the_threshold(int x, int y, int w, int ex, int ey) =>
        Assert.Equal(new PixelPoint(ex, ey), EdgeSnapper.Snap(new PixelRect(x, y, w, 100), Work, 24));

    [Theory]
    [InlineData(96, 1040)]
    [InlineData(192, 1000)]
    public void Edge_threshold_is_in_dips_on_the_windows_monitor(int dpi, int expectedX) =>
        Assert.Equal(new PixelPoint(expectedX, 300),
            EdgeSnapper.Snap(new PixelRect(1040, 300, 100, 100), [Monitor(0), Monitor(1000, dpi)]));

    [Theory]
    [InlineData(400, 300, 520, 265)]   // right of the target, clear of the clearance zone
    [InlineData(900, 300, 800, 265)]   // at the right edge: left
    public void Character_stands_beside_the_target(int tx, int ty, int x, int y) =>
        Assert.Equal(new PixelPoint(x, y), GuideLayout.CharacterBeside(new(tx, ty, 100, 50), new(80, 120), Work, 20));

    [Fact]
    public void Character_goes_to_the_farthest_corner_when_boxed_in()
    {
        Assert.Equal(new PixelPoint(920, 0), GuideLayout.CharacterBeside(new(40, 60, 880, 680), new(80, 120), Work, 20));
        Assert.True(GuideLayout.Overlaps(new(515, 0, 50, 50), new(400, 0, 100, 50), 20));
        Assert.False(GuideLayout.Overlaps(new(520, 0, 50, 50), new(400, 0, 100, 50), 20));
    }

    [Theory]
    [InlineData(300, 350, 358)]   // below
    [InlineData(740, 350, 692)]   // flipped above at the bottom
    public void Caption_sits_below_unless_it_spills(int ty, int x, int y) =>
        Assert.Equal(new PixelPoint(x, y), GuideLayout.CaptionNear(new(400, ty, 100, 50), new(200, 40), Work, 8));

    [Theory]
    [InlineData(100, 100, 200, 100, 100, 100)]   // inside: unchanged
    [InlineData(900, -20, 200, 100, 800, 0)]     // slid back in
    [InlineData(50, 50, 1200, 900, 0, 0)]        // larger: left and top edges
    public void ClampInto_slides_inside(int x, int y, int w, int h, int ex, int ey) =>
        Assert.Equal(new PixelPoint(ex, ey), ScreenLayout.ClampInto(new(x, y, w, h), Work));

    [Theory]
    [InlineData(950, 0, 1000)]      // overlaps the second most
    [InlineData(2500, 0, 1000)]     // off both: nearest
    [InlineData(-500, 0, 0)]
    public void FindMonitor_takes_most_overlap_else_nearest(int x, int y, int expectedX) =>
        Assert.Equal(expectedX, ScreenLayout.FindMonitor(new(x, y, 200, 100), [Monitor(0), Monitor(1000)]).Bounds.X);

    [Theory]
    [InlineData(950, 100, true)]    // half on one work area
    [InlineData(1960, 100, false)]  // mostly off
    [InlineData(500, 720, false)]   // mostly under the taskbar
    public void Saved_place_is_used_only_when_enough_shows(int x, int y, bool expected) =>
        Assert.Equal(expected, ScreenLayout.IsSufficientlyVisible(new(x, y, 100, 100), [Monitor(0), Monitor(1000)]));

    [Fact]
    public void Default_place_is_bottom_right_of_the_primary() =>
        Assert.Equal(new PixelPoint(1000 + 1000 - 36 - 100, 610),
            ScreenLayout.DefaultCharacterPosition(new(100, 150), [Monitor(1000, 144), Monitor(0)]));

    [Theory]
    [InlineData(100, 0, Facing.Right, Facing.Left)]
    [InlineData(300, 0, Facing.Left, Facing.Right)]
    [InlineData(200, 500, Facing.Left, Facing.Left)]    // vertical keeps the facing
    [InlineData(200, 500, Facing.Right, Facing.Right)]
    public void Walk_faces_the_way_it_goes(int toX, int toY, Facing current, Facing expected)
    {
        Assert.Equal(expected, WalkPlanner.FacingFor(new(200, 0), new(toX, toY), current));
        if (toX != 200)
            Assert.Equal(expected, WalkPlanner.FacingTowards(new(150, 0, 100, 100), new(toX - 50, 0, 100, 100)));
    }

    [Fact]
    public void Walk_takes_its_time_at_the_pace_and_lands_exactly()
    {
        // 345 px at scale 1.5 is 230 DIPs: one second.
        Assert.Equal(TimeSpan.FromSeconds(1), WalkPlanner.Duration(new(0, 0), new(207, 276), 1.5));
        Assert.Equal(new PixelPoint(50, 101), WalkPlanner.PositionAt(new(0, 1), new(101, 201), 0.5));
        Assert.Equal(new PixelPoint(101, 201), WalkPlanner.PositionAt(new(0, 1), new(101, 201), 1.3));
        Assert.Equal(new PixelPoint(0, 1), WalkPlanner.PositionAt(new(0, 1), new(101, 201), -0.2));
    }
}
