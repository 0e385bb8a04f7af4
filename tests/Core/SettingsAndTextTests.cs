/*
 * Checks that settings survive a save and reload through SettingsService and JsonSettingsStore,
 * and that legacy, broken or missing files still load sensibly. Also checks that TextDirection
 * takes a string's direction from its first strong letter and spots Hebrew for font choice.
 */
using FensaRia.Core.Guide;
using FensaRia.Core.Settings;
using FensaRia.Core.Text;

namespace FensaRia.Tests.Core;

public sealed class SettingsAndTextTests : IDisposable
{
    /// <summary>
    /// A fresh folder per test instance; xUnit builds a new instance for each test and disposes it
    /// afterwards, so no test sees another's file.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "fensaria-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The sub folder does not exist beforehand, so the first save must create it.
    /// </summary>
    string File => Path.Combine(_dir, "sub", "settings.json");

    public void Dispose() { if (Directory.Exists(_dir)) Directory.Delete(_dir, true); }

    [Fact]
    public void Settings_changes_persist_and_load_back()
    {
        var service = new SettingsService(new JsonSettingsStore(File));
        var changes = 0;
        service.Changed += _ => changes++;
        // One update changing many fields raises Changed exactly once.
        service.Update(s => s with
        {
            Character = "fox", ExcludedApps = ["Slack"], DoItMode = DoItMode.Agent, VoiceName = "Hila",
            SizePercent = 200, Graphics = GraphicsQuality.Light, CharacterX = -40, CharacterY = 300, Roam = false,
        });
        // A new list with equal content counts as unchanged, so no second event fires and the
        // count stays 1.
        service.Update(s => s with { ExcludedApps = ["Slack"] });   // same content: no change
        Assert.Equal(1, changes);
        // The mode is written by its name, and the old DoItForMe key is never written back.
        Assert.Contains("\"Agent\"", System.IO.File.ReadAllText(File));
        Assert.DoesNotContain("DoItForMe", System.IO.File.ReadAllText(File));
        var loaded = new SettingsService(new JsonSettingsStore(File)).Current;
        Assert.Equal(service.Current, loaded);
        Assert.Equal(1.0, loaded.SizeFactor);
    }

    /// <summary>
    /// An old true flag maps to Ask and false to Off, while a file that already names the mode
    /// keeps it.
    /// </summary>
    [Theory]
    [InlineData("""{"DoItForMe": true}""", DoItMode.Ask)]
    [InlineData("""{"DoItForMe": false}""", DoItMode.Off)]
    [InlineData("""{"DoItMode": "Agent"}""", DoItMode.Agent)]
    public void Legacy_do_it_for_me_becomes_ask(string json, DoItMode expected)
    {
        // The test writes the file itself, so it must create the folder first.
        Directory.CreateDirectory(Path.GetDirectoryName(File)!);
        System.IO.File.WriteAllText(File, json);
        Assert.Equal(expected, new JsonSettingsStore(File).Load().DoItMode);
    }

    /// <summary>
    /// Broken JSON, a bare null, an unknown enum name and a missing file all load as exactly the
    /// defaults, with no exception and no null.
    /// </summary>
    [Theory]
    [InlineData("{ not json")]
    [InlineData("null")]
    [InlineData("""{"DoItMode": "Sometimes"}""")]
    [InlineData(null)]                                  // no file
    public void Unreadable_settings_fall_back_to_defaults(string? content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(File)!);
        if (content is not null) System.IO.File.WriteAllText(File, content);
        var loaded = new JsonSettingsStore(File).Load();
        Assert.Equal(new AppSettings(), loaded);
        Assert.Equal((AppSettings.DefaultCharacter, GraphicsQuality.Fluid), (loaded.Character, loaded.Graphics));
    }

    /// <summary>
    /// Digits, spaces and punctuation are skipped until a letter decides, so the leading "12." does
    /// not stop the second string from being right-to-left. A right-to-left mark counts as strong.
    /// With no strong character Detect gives null, and DetectOr returns its fallback.
    /// </summary>
    [Theory]
    [InlineData("Hi שלום", TextDir.LeftToRight)]
    [InlineData("  12. שלום Hi", TextDir.RightToLeft)]
    [InlineData("مرحبا", TextDir.RightToLeft)]
    [InlineData("\u200F123", TextDir.RightToLeft)]     // right-to-left mark
    [InlineData("123 !?", null)]
    [InlineData("", null)]
    [InlineData(null, null)]
    public void Direction_follows_the_first_strong_letter(string? text, TextDir? expected)
    {
        Assert.Equal(expected, TextDirection.Detect(text));
        Assert.Equal(expected ?? TextDir.LeftToRight, TextDirection.DetectOr(text, TextDir.LeftToRight));
    }

    /// <summary>
    /// Only Hebrew letters count: Arabic text is right-to-left yet gives false.
    /// </summary>
    [Theory]
    [InlineData("Hi שלום", true)]
    [InlineData("مرحبا", false)]
    [InlineData(null, false)]
    public void Hebrew_is_found_for_the_font(string? text, bool expected) =>
        Assert.Equal(expected, TextDirection.ContainsHebrew(text));
}
