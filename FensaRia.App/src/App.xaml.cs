using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using FensaRia.AI;
using FensaRia.App.Character;
using FensaRia.Core.AI;
using FensaRia.Core.Characters;
using FensaRia.Core.Chat;
using FensaRia.Core.Settings;

namespace FensaRia.App;

/// <summary>
/// The start: loads the settings and the character, joins the chat, the guide, the tray icon
/// and spoken replies, and shows the character. Its arguments reach what nothing else
/// starts: a trace file, pack and bubble snapshots, and a question to ask.
/// </summary>
public partial class App : Application
{
    private SettingsService _settings = null!;
    private IApiKeyStore _keys = null!;
    private SettingsWindow? _settingsWindow;
    private TrayIcon? _tray;
    private SpokenReplies? _speech;

    public static new App Current => (App)Application.Current;

    /// <summary>Set when the user quits, so windows that only hide on close really close.</summary>
    public static bool IsQuitting { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args = e.Args.ToList();
        if (args.IndexOf("--trace") is var trace and >= 0 && trace + 1 < args.Count)
        {
            DevTrace.File = args[trace + 1];
            ClaudeResponder.Diagnostics = DevTrace.Write;
            args.RemoveRange(trace, 2);
        }
        DevTrace.Write("start");

        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FensaRia");
        _settings = new SettingsService(new JsonSettingsStore(Path.Combine(folder, "settings.json")));
        _keys = new FileApiKeyStore(Path.Combine(folder, "apikey.txt"));
        ModelCharacterAnimator.Quality = _settings.Current.Graphics;

        if (args is ["--snapshot", var name, var output, var state, .. var pose])
        {
            CharacterSnapshot.Render(name, output, state, pose.FirstOrDefault());
            Shutdown();
            return;
        }

        var pack = LoadCharacter(_settings.Current.Character);
        var session = new ChatSession(new ClaudeResponder(_keys, () => _settings.Current.Model,
            () => _settings.Current.DoItMode, () => _settings.Current.StepModel));
        var character = new CharacterWindow(pack, session, _settings);
        character.Guide = new GuideController(session, _settings, character);
        _speech = new SpokenReplies(session, _settings, character);
        _tray = new TrayIcon(character, pack, OpenSettings, Quit);
        // The character and the renderer are built once, so changing either starts the app anew.
        var started = _settings.Current;
        _settings.Changed += s =>
        {
            if (s.Character == started.Character && s.Graphics == started.Graphics) return;
            Process.Start(Environment.ProcessPath!);
            Quit();
        };
        character.Show();

        if (args is ["--bubble-snapshot", var file, .. var mode])
        {
            character.OpenBubble();
            Dispatcher.InvokeAsync(() =>
            {
                character.SaveBubbleSnapshot(file, mode is ["working"]);
                Quit();
            }, DispatcherPriority.ApplicationIdle);
        }
        else if (args.Count > 0)
        {
            character.Ask(string.Join(' ', args));
        }
    }

    /// <summary>The saved character, or the puppy when it has gone missing, is rejected or fails to load.</summary>
    private static CharacterPack LoadCharacter(string name)
    {
        try
        {
            return CharacterPack.LoadByName(name);
        }
        catch (Exception ex) when (name != AppSettings.DefaultCharacter)
        {
            DevTrace.Write($"character '{name}' not loaded: {ex.Message}");
            return CharacterPack.LoadByName(AppSettings.DefaultCharacter);
        }
    }

    /// <summary>Shows the settings window, one at a time.</summary>
    public void OpenSettings()
    {
        if (_settingsWindow is null)
        {
            _settingsWindow = new SettingsWindow(_settings, _keys);
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
            _settingsWindow.Show();
        }
        _settingsWindow.Activate();
    }

    private void Quit()
    {
        IsQuitting = true;
        _speech?.Dispose();
        _tray?.Dispose();
        Shutdown();
    }
}
