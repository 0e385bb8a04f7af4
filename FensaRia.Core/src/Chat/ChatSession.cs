using System.Collections.ObjectModel;
using FensaRia.Core.AI;
using FensaRia.Core.Guide;
using FensaRia.Core.Screen;

namespace FensaRia.Core.Chat;

/// <summary>The conversation: the lines shown in the bubble and the sending of a question to the responder.</summary>
public sealed class ChatSession
{
    private readonly IAssistantResponder _responder;
    private string? _status;

    public ChatSession(IAssistantResponder responder) => _responder = responder;

    public ObservableCollection<ChatMessage> Messages { get; } = [];

    public bool IsBusy { get; private set; }

    /// <summary>The status card's text (the guide sets it while acting); null hides the card.</summary>
    public string? Status
    {
        get => _status;
        set
        {
            if (_status == value) return;
            _status = value;
            StatusChanged?.Invoke(value);
        }
    }

    public event Action<string?>? StatusChanged;

    public event Action<AssistantActivity>? ActivityChanged;

    /// <summary>A reply's guide step, for the guide.</summary>
    public event Action<GuideStep>? StepProposed;

    /// <summary>Adds the user's message and streams the reply into one assistant message. A responder
    /// error becomes an Activity line; cancellation surfaces as OperationCanceledException.</summary>
    public async Task SendAsync(string text, ScreenContext? screen, CancellationToken cancellationToken, bool hidden)
    {
        IsBusy = true;
        Messages.Add(new ChatMessage(ChatRole.User, text) { Screen = screen, IsHidden = hidden });
        ActivityChanged?.Invoke(AssistantActivity.Thinking);
        ChatMessage? reply = null;
        try
        {
            await foreach (var ev in _responder.StreamReplyAsync(Messages.ToArray(), cancellationToken))
            {
                switch (ev)
                {
                    case TextDelta delta:
                        if (reply == null)
                        {
                            reply = new ChatMessage(ChatRole.Assistant, "");
                            Messages.Add(reply);
                            ActivityChanged?.Invoke(AssistantActivity.Responding);
                        }
                        reply.Text += delta.Text;
                        break;
                    case AI.StepProposed proposed:
                        StepProposed?.Invoke(proposed.Step);
                        break;
                }
            }
        }
        catch (AssistantException e)
        {
            Messages.Add(new ChatMessage(ChatRole.Activity, e.Message));
        }
        finally
        {
            IsBusy = false;
            ActivityChanged?.Invoke(AssistantActivity.Idle);
        }
    }

    /// <summary>Starts a new chat; false while busy or when there is nothing to clear.</summary>
    public bool Clear()
    {
        if (IsBusy || Messages.Count == 0) return false;
        Messages.Clear();
        return true;
    }
}
