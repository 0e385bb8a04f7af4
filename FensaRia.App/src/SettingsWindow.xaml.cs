/*
 * Fills the controls from the current settings and the stored API key when the window opens, and
 * writes nothing back until Save. Test checks the key and model as they are typed, without storing
 * them. Save stores the key only when it changed, then copies every control into the settings
 * record in one Update call and closes. Where a control has no usable value, the existing setting
 * is kept.
 */
using System.Speech.Synthesis;
using System.Windows;
using FensaRia.AI;
using FensaRia.App.Character;
using FensaRia.Core.AI;
using FensaRia.Core.Guide;
using FensaRia.Core.Screen;
using FensaRia.Core.Settings;

namespace FensaRia.App;

/// <summary>Edits every setting and the API key; Save applies them at once through the settings service.</summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// First entry of the voice list. It stands for a null VoiceName in both directions: a null
    /// loads as this entry, and this entry saves as null.
    /// </summary>
    private const string AutomaticVoice = "אוטומטי · Automatic";

    private readonly SettingsService _settings;
    private readonly IApiKeyStore _keys;

    public SettingsWindow(SettingsService settings, IApiKeyStore keys)
    {
        InitializeComponent();
        _settings = settings;
        _keys = keys;

        var s = settings.Current;
        // A missing key shows as an empty box. Save compares against the same empty-string
        // fallback, so leaving the box empty does not save an empty key.
        ApiKey.Password = keys.Load() ?? "";
        CharacterBox.ItemsSource = CharacterPack.Available();
        CharacterBox.SelectedItem = s.Character;
        ModelBox.Text = s.Model;
        StepModelBox.Text = s.StepModel;
        LookAtScreenBox.IsChecked = s.LookAtScreen;
        ExcludedAppsBox.Text = string.Join(Environment.NewLine, s.ExcludedApps);
        DoItModeBox.ItemsSource = Enum.GetValues<DoItMode>();
        DoItModeBox.SelectedItem = s.DoItMode;
        SpeakRepliesBox.IsChecked = s.SpeakReplies;
        // The synthesizer is created only to list the installed voice names, and it is disposed as
        // soon as the list is built.
        using (var synthesizer = new SpeechSynthesizer())
            VoiceBox.ItemsSource = synthesizer.GetInstalledVoices().Select(v => v.VoiceInfo.Name).Prepend(AutomaticVoice).ToList();
        VoiceBox.SelectedItem = s.VoiceName ?? AutomaticVoice;
        NapBox.Text = s.NapAfterMinutes.ToString();
        FollowMouseBox.IsChecked = s.FollowMouse;
        RoamBox.IsChecked = s.Roam;
        SizeBox.Value = s.SizePercent;
        GraphicsBox.ItemsSource = Enum.GetValues<GraphicsQuality>();
        GraphicsBox.SelectedItem = s.Graphics;
    }

    private async void OnTestClick(object sender, RoutedEventArgs e)
    {
        TestButton.IsEnabled = false;
        TestResult.Text = "…";
        // Tests the unsaved values: the trimmed key from the box and the model text as typed. The
        // button stays disabled until the call returns, so a second test cannot start while one is
        // running.
        var (ok, message) = await ClaudeResponder.TestConnectionAsync(ApiKey.Password.Trim(), ModelBox.Text);
        TestResult.Text = (ok ? "✓ " : "✗ ") + message;
        TestButton.IsEnabled = true;
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        var key = ApiKey.Password.Trim();
        // Writes to the key store only on a real change, so saving other settings leaves the
        // stored key untouched.
        if (key != (_keys.Load() ?? "")) _keys.Save(key);
        // Each field is taken from its control, and invalid input falls back to the value in s.
        // For example, a nap box holding "abc" keeps the old minutes while "15" becomes 15, and an
        // empty character or mode selection keeps the current one. The model text goes through
        // ModelCatalog.Normalize and the excluded-apps text through PrivacyRules.ParseAppList, one
        // line each, and the slider value is truncated to an int.
        _settings.Update(s => s with
        {
            Character = CharacterBox.SelectedItem as string ?? s.Character,
            Model = ModelCatalog.Normalize(ModelBox.Text),
            StepModel = StepModelBox.Text.Trim(),
            LookAtScreen = LookAtScreenBox.IsChecked == true,
            ExcludedApps = PrivacyRules.ParseAppList(ExcludedAppsBox.Text),
            DoItMode = DoItModeBox.SelectedItem is DoItMode mode ? mode : s.DoItMode,
            SpeakReplies = SpeakRepliesBox.IsChecked == true,
            VoiceName = VoiceBox.SelectedItem as string is { } voice && voice != AutomaticVoice ? voice : null,
            NapAfterMinutes = int.TryParse(NapBox.Text, out var nap) ? nap : s.NapAfterMinutes,
            FollowMouse = FollowMouseBox.IsChecked == true,
            Roam = RoamBox.IsChecked == true,
            SizePercent = (int)SizeBox.Value,
            Graphics = GraphicsBox.SelectedItem is GraphicsQuality graphics ? graphics : s.Graphics,
        });
        // Closes only after Update has returned, so the new settings are already in place when the
        // window goes away.
        Close();
    }

    /// <summary>Cancel and Esc close the window without saving (it is not shown as a dialog).</summary>
    private void OnCancelClick(object sender, RoutedEventArgs e) => Close();
}
