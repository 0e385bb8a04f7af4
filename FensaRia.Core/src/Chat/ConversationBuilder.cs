using FensaRia.Core.Screen;

namespace FensaRia.Core.Chat;

public enum TurnRole { User, Assistant }

/// <summary>One turn as the model gets it.</summary>
public sealed record Turn(TurnRole Role, string Text, ScreenContext? Screen);

/// <summary>Turns the chat lines into the turns a request carries.</summary>
public static class ConversationBuilder
{
    /// <summary>Activity lines are left out and hidden messages kept; neighbours of one role merge
    /// (a merged turn keeps the newest message's screen, or none);
    /// only the newest user turn keeps its screen; the last <paramref name="maxTurns"/> turns,
    /// starting with a user turn.</summary>
    public static IReadOnlyList<Turn> Build(IReadOnlyList<ChatMessage> messages, int maxTurns)
    {
        var turns = new List<Turn>();
        foreach (var m in messages)
        {
            if (m.Role == ChatRole.Activity) continue;
            var role = m.Role == ChatRole.User ? TurnRole.User : TurnRole.Assistant;
            if (turns.Count > 0 && turns[^1].Role == role)
                turns[^1] = new Turn(role, turns[^1].Text + "\n\n" + m.Text, m.Screen);
            else
                turns.Add(new Turn(role, m.Text, m.Screen));
        }

        // Screenshots are large and stale once the screen has moved on: only the newest one travels.
        var newestUser = turns.FindLastIndex(t => t.Role == TurnRole.User);
        for (var i = 0; i < newestUser; i++)
            if (turns[i].Screen != null) turns[i] = turns[i] with { Screen = null };

        var start = Math.Max(0, turns.Count - maxTurns);
        while (start < turns.Count && turns[start].Role != TurnRole.User) start++;
        return turns.GetRange(start, turns.Count - start);
    }
}
