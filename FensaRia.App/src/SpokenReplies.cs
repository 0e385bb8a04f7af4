using System.Speech.Synthesis;
using FensaRia.Core.Chat;
using FensaRia.Core.Settings;
using FensaRia.Core.Text;

namespace FensaRia.App;

/// <summary>
/// Reads each finished reply aloud while the character talks, in the chosen voice or one
/// that suits the reply's language. A new question, New chat or turning the setting off
/// stops it.
/// </summary>
public sealed class SpokenReplies : IDisposable
{
    private readonly SpeechSynthesizer _voice = new();
    private readonly ChatSession _session;
    private readonly SettingsService _settings;
    private readonly string _defaultVoice;
    private ChatMessage? _lastSpoken;

    public SpokenReplies(ChatSession session, SettingsService settings, CharacterWindow character)
    {
        _session = session;
        _settings = settings;
        _voice.SetOutputToDefaultAudioDevice();
        _defaultVoice = _voice.Voice.Name;
        // Created on the UI thread, so the synthesizer raises its events there.
        _voice.SpeakStarted += (_, _) => character.SetSpeaking(true);
        _voice.SpeakCompleted += (_, _) => character.SetSpeaking(false);
        session.ActivityChanged += OnActivityChanged;
        session.Messages.CollectionChanged += (_, e) =>
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset) Stop();
        };
        settings.Changed += s => { if (!s.SpeakReplies) Stop(); };
    }

    private void OnActivityChanged(AssistantActivity activity)
    {
        if (activity == AssistantActivity.Thinking)
        {
            Stop();
            return;
        }
        // Only a reply that finished as the newest message is read, and each one once.
        if (activity != AssistantActivity.Idle || !_settings.Current.SpeakReplies ||
            _session.Messages.LastOrDefault() is not { Role: ChatRole.Assistant } reply ||
            reply == _lastSpoken || string.IsNullOrWhiteSpace(reply.Text))
            return;
        _lastSpoken = reply;
        _voice.SelectVoice(VoiceFor(reply.Text));
        _voice.SpeakAsync(reply.Text);
    }

    /// <summary>The chosen voice when it is installed, else one for the reply's language, else the default.</summary>
    private string VoiceFor(string text)
    {
        var installed = _voice.GetInstalledVoices().Where(v => v.Enabled).Select(v => v.VoiceInfo).ToList();
        var language = TextDirection.ContainsHebrew(text) ? "he" : "en";
        return (installed.FirstOrDefault(v => v.Name == _settings.Current.VoiceName)
                ?? installed.FirstOrDefault(v => v.Culture.TwoLetterISOLanguageName == language))?.Name
               ?? _defaultVoice;
    }

    private void Stop() => _voice.SpeakAsyncCancelAll();

    public void Dispose() => _voice.Dispose();
}
