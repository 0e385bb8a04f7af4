using FensaRia.Core.Chat;
using FensaRia.Core.Guide;

namespace FensaRia.Core.AI;

/// <summary>Answers a conversation as a stream of reply events.</summary>
public interface IAssistantResponder
{
    IAsyncEnumerable<ReplyEvent> StreamReplyAsync(IReadOnlyList<ChatMessage> history, CancellationToken cancellationToken);
}

public abstract record ReplyEvent;

/// <summary>The next piece of the reply's text.</summary>
public sealed record TextDelta(string Text) : ReplyEvent;

/// <summary>The reply's guide step.</summary>
public sealed record StepProposed(GuideStep Step) : ReplyEvent;
