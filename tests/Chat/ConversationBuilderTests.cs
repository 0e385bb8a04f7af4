/*
 * Turns chat messages into model turns with ConversationBuilder.Build. Activity lines are dropped,
 * neighbouring messages from the same role merge, only the newest user turn keeps its screenshot,
 * and the kept turns are the last ones, starting at a user turn.
 */
using FensaRia.Core.Chat;

namespace FensaRia.Tests.Chat;

public sealed class ConversationBuilderTests
{
    [Fact]
    public void Activity_lines_are_left_out_and_neighbours_of_one_role_merge_hidden_ones_included()
    {
        // Once the activity line is removed, the hidden automatic check sits next to "open paint"
        // and merges with it, joined by a blank line. The two assistant replies merge the same
        // way.
        var turns = ConversationBuilder.Build(
        [
            new(ChatRole.User, "open paint"),
            new(ChatRole.Activity, "No API key yet."),
            new(ChatRole.User, "[Automatic check] clicked") { IsHidden = true },
            new(ChatRole.Assistant, "Start menu."),
            new(ChatRole.Assistant, "Then Paint."),
        ], 24);

        Assert.Equal(
            [new Turn(TurnRole.User, "open paint\n\n[Automatic check] clicked", null), new Turn(TurnRole.Assistant, "Start menu.\n\nThen Paint.", null)],
            turns);
    }

    [Fact]
    public void Only_the_newest_user_turn_keeps_its_screen()
    {
        var old = ChatStubTests.Screen("File");
        var now = ChatStubTests.Screen("Edit");
        List<ChatMessage> messages =
        [
            new(ChatRole.User, "one") { Screen = old },
            new(ChatRole.Assistant, "two"),
            new(ChatRole.User, "three") { Screen = now },
        ];

        // The older screenshot is dropped, so only one screen goes out per conversation.
        Assert.Equal([null, null, now], ConversationBuilder.Build(messages, 24).Select(t => t.Screen));
        // A question asked with the eye off, after one that got no answer, carries no look.
        messages.Add(new(ChatRole.User, "four"));
        // "four" merges with "three", and the merged turn has no screen even though "three" had
        // one.
        Assert.Null(ConversationBuilder.Build(messages, 24)[^1].Screen);
    }

    [Theory]
    [InlineData(3, "u1 a1 u2")]
    [InlineData(2, "u2")]
    [InlineData(9, "u0 a0 u1 a1 u2")]
    public void The_last_turns_are_kept_starting_with_a_user_turn(int maxTurns, string expected)
    {
        // Builds u0 a0 u1 a1 u2 with a greeting in front, for example hello u0 a0 u1 a1 u2.
        var messages = new List<ChatMessage>();
        for (var i = 0; i < 3; i++)
        {
            messages.Add(new(ChatRole.User, "u" + i));
            if (i < 2) messages.Add(new(ChatRole.Assistant, "a" + i));
        }
        messages.Insert(0, new(ChatRole.Assistant, "hello"));

        // With a limit of 3 the last three turns already start with a user turn. With 2 they would
        // be a1 u2, so a1 is dropped. With 9 everything fits, but the leading greeting is dropped.
        Assert.Equal(expected, string.Join(' ', ConversationBuilder.Build(messages, maxTurns).Select(t => t.Text)));
    }
}
