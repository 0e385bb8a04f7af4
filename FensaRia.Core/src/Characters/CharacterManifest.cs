using System.Text.Json;
using System.Text.Json.Serialization;

namespace FensaRia.Core.Characters;

/// <summary>
/// A pack's character.json: its size in DIPs, its kind ("xaml", "sprite", "model" or "dogRig"),
/// the art or model file, and per state the storyboards or clips to play, or the sprite folder:
/// <code>
/// { "kind": "model", "width": 200, "height": 200, "source": "fox.glb",
///   "animations": { "Idle": ["Breathe", "Look"] }, "clipFiles": { "Wave": "wave.glb" } }
/// { "kind": "sprite", "width": 160, "height": 160,
///   "sprites": { "Idle": { "folder": "idle", "fps": 12 }, "Jumping": { "folder": "jump", "fps": 24, "loop": false } } }
/// </code>
/// </summary>
public sealed class CharacterManifest
{
    static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
    };

    static readonly string[] Kinds = ["xaml", "sprite", "model", "dogRig"];

    [JsonInclude, JsonRequired]
    string Kind { get; init; } = "";

    [JsonInclude]
    IReadOnlyDictionary<CharacterState, IReadOnlyList<string>> Animations { get; init; } =
        new Dictionary<CharacterState, IReadOnlyList<string>>();

    /// <summary>Native width in DIPs.</summary>
    [JsonRequired]
    public int Width { get; init; }

    /// <summary>Native height in DIPs.</summary>
    [JsonRequired]
    public int Height { get; init; }

    /// <summary>The XAML art or the model file, relative to the pack; empty for sprite packs.</summary>
    public string Source { get; init; } = "";

    public bool IsSprite => Is("sprite");

    /// <summary>A model pack; dog-rig packs are model packs too.</summary>
    public bool IsModel3D => Is("model") || IsDogRig;

    public bool IsDogRig => Is("dogRig");

    /// <summary>Extra clip files of a model pack: clip name → file in the pack.</summary>
    public IReadOnlyDictionary<string, string> ClipFiles { get; init; } = new Dictionary<string, string>();

    /// <summary>The sprite animation of each state.</summary>
    public IReadOnlyDictionary<CharacterState, SpriteAnimation> Sprites { get; init; } =
        new Dictionary<CharacterState, SpriteAnimation>();

    /// <summary>Every storyboard or clip name the manifest mentions, once each.</summary>
    public IReadOnlyList<string> AllAnimationNames => Animations.Values.SelectMany(n => n).Distinct().ToList();

    /// <summary>The storyboard or clip names for <paramref name="state"/>; empty when it has none.</summary>
    public IReadOnlyList<string> AnimationsFor(CharacterState state) => Animations.GetValueOrDefault(state) ?? [];

    /// <summary>The sprite animation for <paramref name="state"/>, or null when it has none.</summary>
    public SpriteAnimation? SpriteFor(CharacterState state) => Sprites.GetValueOrDefault(state);

    bool Is(string kind) => string.Equals(Kind, kind, StringComparison.OrdinalIgnoreCase);

    /// <exception cref="CharacterManifestException">Bad JSON, a missing field or an unknown kind.</exception>
    public static CharacterManifest Parse(string json)
    {
        CharacterManifest? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<CharacterManifest>(json, Options);
        }
        catch (JsonException ex)
        {
            throw new CharacterManifestException("character.json is not valid: " + ex.Message);
        }
        if (manifest is null)
            throw new CharacterManifestException("character.json is empty.");
        if (!Kinds.Contains(manifest.Kind, StringComparer.OrdinalIgnoreCase))
            throw new CharacterManifestException(
                $"Unknown kind '{manifest.Kind}' (expected {string.Join(", ", Kinds)}).");
        // Sprite packs name their frames folders instead of one source file.
        if (!manifest.IsSprite && string.IsNullOrWhiteSpace(manifest.Source))
            throw new CharacterManifestException("character.json has no source file.");
        return manifest;
    }
}
