using System.ComponentModel;
using FensaRia.Core.Screen;

namespace FensaRia.Core.Chat;

/// <summary>Who a chat line belongs to; Activity lines are the app's own notes (errors), never sent.</summary>
public enum ChatRole { User, Assistant, Activity }

/// <summary>What the assistant is doing right now.</summary>
public enum AssistantActivity { Idle, Thinking, Responding }

/// <summary>One line of the chat. A reply's <see cref="Text"/> grows while it streams.</summary>
public sealed class ChatMessage : INotifyPropertyChanged
{
    private string _text;

    public ChatMessage(ChatRole role, string text)
    {
        Role = role;
        _text = text;
    }

    public ChatRole Role { get; }

    public string Text
    {
        get => _text;
        set
        {
            if (_text == value) return;
            _text = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Text)));
        }
    }

    /// <summary>An automatic follow-up: sent to the model, never shown.</summary>
    public bool IsHidden { get; init; }

    /// <summary>The look at the screen that travelled with a user message.</summary>
    public ScreenContext? Screen { get; init; }

    public event PropertyChangedEventHandler? PropertyChanged;
}
