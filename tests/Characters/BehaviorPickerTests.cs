/*
 * Checks that BehaviorPicker does not repeat a recent pick while another option remains, that it
 * still reaches every option, and how it handles empty and single-option lists.
 */
using FensaRia.Core.Characters;

namespace FensaRia.Tests.Characters;

public class BehaviorPickerTests
{
    [Theory]
    [InlineData(2, 2)]
    [InlineData(3, 2)]
    [InlineData(5, 3)]
    public void Never_repeats_within_its_memory_when_it_has_a_choice(int optionCount, int memory)
    {
        var picker = new BehaviorPicker(new Random(7), memory);
        string[] options = Enumerable.Range(0, optionCount).Select(i => "clip" + i).ToArray();
        // Only as many recent picks can be avoided as leave one option free. For example, 2
        // options with memory 2 gives a window of 1, and 5 options with memory 3 gives 3.
        var window = Math.Min(memory, optionCount - 1);

        var picks = Enumerable.Range(0, 200).Select(_ => picker.Pick("Idle", options)!).ToList();

        for (int i = 1; i < picks.Count; i++)
            Assert.DoesNotContain(picks[i], picks.Skip(Math.Max(0, i - window)).Take(Math.Min(i, window)));
        // A fixed seed and 200 picks must still reach every option at least once.
        Assert.Equal(optionCount, picks.Distinct().Count());
    }

    [Fact]
    public void No_options_give_null_and_a_single_option_is_picked_again()
    {
        // A null Random is accepted here.
        var picker = new BehaviorPicker(null, 2);

        Assert.Null(picker.Pick("Idle", []));
        Assert.Equal("A", picker.Pick("Idle", ["A"]));
        Assert.Equal("A", picker.Pick("Idle", ["A"]));
    }
}
