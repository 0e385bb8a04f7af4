/*
 * Loads a character pack folder as one of three kinds of art and builds new visuals from it. Load
 * reads character.json and then, by the manifest's kind, loads sprite frames, loads a skinned 3D
 * model with its named clip files, or reads and validates a XAML file. Each kind is checked for
 * every animation name the manifest uses. Only one of the frames, model or XAML fields is set for
 * a pack, and CreateVisual and CreateAnimated branch on which one it is. Every call to either
 * method builds a new element.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FensaRia.Core.Characters;
using FensaRia.ThreeD;

namespace FensaRia.App.Character;

/// <summary>
/// A character pack: a folder holding character.json and its art (XAML, sprite frames
/// or a 3D model), loaded and validated before it's shown.
/// </summary>
public sealed class CharacterPack
{
    /// <summary>
    /// Set only for XAML packs. The text is parsed again on each CreateVisual call, so each visual
    /// gets its own element tree.
    /// </summary>
    private readonly string? _xaml;
    private readonly Dictionary<string, BitmapSource[]>? _frames;
    /// <summary>
    /// Set only for 3D packs, through the object initializer in Load. It is not readonly because a
    /// readonly field could not be assigned there.
    /// </summary>
    private SkinnedModel? _model;

    private CharacterPack(CharacterManifest manifest, string directory, string? xaml,
        Dictionary<string, BitmapSource[]>? frames)
    {
        Manifest = manifest;
        Directory = directory;
        _xaml = xaml;
        _frames = frames;
    }

    /// <summary>The parsed character.json.</summary>
    public CharacterManifest Manifest { get; }

    /// <summary>Where its files live.</summary>
    public string Directory { get; }

    /// <summary>The root folder of the built-in characters (next to the executable).</summary>
    public static string CharactersRoot =>
        Path.Combine(AppContext.BaseDirectory, "characters");

    /// <summary>The folder names of the built-in characters.</summary>
    public static IReadOnlyList<string> Available() =>
        System.IO.Directory.Exists(CharactersRoot)
            ? System.IO.Directory.GetDirectories(CharactersRoot)
                .Where(d => File.Exists(Path.Combine(d, "character.json")))
                .Select(Path.GetFileName).OfType<string>().Order().ToList()
            : [];

    /// <summary>Load built-in character by its folder name under <see cref="CharactersRoot"/> and validate.</summary>
    public static CharacterPack LoadByName(string name)
    {
        // Empty names, names with characters that are invalid in a file name (on Windows these
        // include path separators), and names containing ".." are refused. This keeps the combined
        // path one folder below CharactersRoot.
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            name.Contains(".."))
            throw new CharacterManifestException($"Invalid character name '{name}'.");
        return Load(Path.Combine(CharactersRoot, name));
    }

    /// <summary>Load and validate a character pack from its directory.</summary>
    /// <param name="directory">The pack directory.</param>
    /// <exception cref="CharacterManifestException">The pack is missing, malformed, or rejected by safety validation.</exception>
    public static CharacterPack Load(string directory)
    {
        string manifestPath = Path.Combine(directory, "character.json");
        if (!File.Exists(manifestPath))
            throw new CharacterManifestException($"Missing {manifestPath}.");

        // The branches below pick the kind from the manifest: sprite first, then 3D, with XAML as
        // the fallback.
        var manifest = CharacterManifest.Parse(File.ReadAllText(manifestPath));
        if (manifest.IsSprite)
            return new CharacterPack(manifest, directory, null, SpriteCharacterAnimator.LoadFrames(directory, manifest));

        if (manifest.IsModel3D)
        {
            string modelPath = Path.Combine(directory, manifest.Source);
            if (!File.Exists(modelPath))
                throw new CharacterManifestException($"Missing model file {modelPath}.");

            SkinnedModel model;
            try
            {
                // Dog rigs use their own loader. Each clip file is then added under the clip name
                // the manifest maps it to.
                model = manifest.IsDogRig ? DogRig.Load(modelPath) : SkinnedModel.Load(modelPath);
                foreach (var (clipName, clipFile) in manifest.ClipFiles)
                    model.AddClipsFrom(Path.Combine(directory, clipFile), clipName);
            }
            catch (Exception ex) when (ex is not CharacterManifestException)
            {
                // Any other loader failure is rewrapped with its message, so model errors leave
                // Load as CharacterManifestException.
                throw new CharacterManifestException("The 3D model could not be loaded: " + ex.Message);
            }

            // Dog rigs skip this check. For other models, every animation name the manifest uses
            // must be a key in Clips, and the error lists both the missing names and the names
            // that exist.
            List<string> missingClips = manifest.IsDogRig
                ? []
                : manifest.AllAnimationNames.Where(n => !model.Clips.ContainsKey(n)).ToList();
            if (missingClips.Count > 0)
                throw new CharacterManifestException(
                    $"The model has no animation clip(s): {string.Join(", ", missingClips)}. It has: {string.Join(", ", model.Clips.Keys)}.");
            return new CharacterPack(manifest, directory, null, null) { _model = model };
        }

        string xamlPath = Path.Combine(directory, manifest.Source);
        if (!File.Exists(xamlPath))
            throw new CharacterManifestException($"Missing art file {xamlPath}.");

        string xaml = File.ReadAllText(xamlPath);
        // The text is validated before XamlReader parses it, and every problem found becomes one
        // bullet line.
        var problems = XamlSafetyValidator.Validate(xaml);
        if (problems.Count > 0)
            throw new CharacterManifestException(
                "Character art was rejected for safety:\n• " + string.Join("\n• ", problems));

        var candidate = new CharacterPack(manifest, directory, xaml, null);
        // A throwaway visual is built only to look up each animation name in the root's Resources.
        // A missing key yields null, which also counts as missing.
        FrameworkElement probe = candidate.CreateVisual();
        List<string> missing = manifest.AllAnimationNames
            .Where(n => probe.Resources[n] is not Storyboard).ToList();
        if (missing.Count > 0)
            throw new CharacterManifestException(
                "Art file has no storyboard(s): " + string.Join(", ", missing) + ".");
        return candidate;
    }

    /// <summary>Creates a fresh visual together with the animator that drives it.</summary>
    public (FrameworkElement Element, ICharacterAnimator Animator) CreateAnimated()
    {
        // 3D animators hand back their element through an out parameter, so the element and the
        // animator come from one constructor call.
        if (_model is not null)
        {
            FrameworkElement modelElement;
            ICharacterAnimator modelAnimator = Manifest.IsDogRig
                ? new DogCharacterAnimator(_model, Manifest, out modelElement)
                : new ModelCharacterAnimator(_model, Manifest, out modelElement);
            modelElement.Width = Manifest.Width;
            modelElement.Height = Manifest.Height;
            return (modelElement, modelAnimator);
        }

        FrameworkElement element = CreateVisual();
        ICharacterAnimator animator = Manifest.IsSprite
            ? new SpriteCharacterAnimator((Image)element, Manifest, _frames!)
            : new XamlCharacterAnimator(element, Manifest);
        return (element, animator);
    }

    /// <summary>Creates a fresh element tree for the pack's art, sized from the manifest.</summary>
    public FrameworkElement CreateVisual()
    {
        FrameworkElement element;
        if (_model is not null)
        {
            // The animator is created only for the element it outputs, and is then dropped.
            if (Manifest.IsDogRig)
                new DogCharacterAnimator(_model, Manifest, out element);
            else
                new ModelCharacterAnimator(_model, Manifest, out element);
        }
        else if (Manifest.IsSprite)
        {
            // The static visual shows frame 0 of the idle animation. With no idle sprite, or no
            // frames for its folder, the Image has no source.
            SpriteAnimation? first = Manifest.SpriteFor(CharacterState.Idle);
            element = new Image
            {
                Source = first is not null && _frames!.TryGetValue(first.Folder, out BitmapSource[]? frames) ? frames[0] : null,
                Stretch = Stretch.Uniform
            };
        }
        else
        {
            // Set BaseUri so the XAML can reference art assets relative to its location.
            var context = new ParserContext
            {
                BaseUri = new Uri(Path.GetFullPath(Directory) + Path.DirectorySeparatorChar)
            };

            // BaseUri ends in a separator because without it "art.png" under "C:\c\fox" would
            // resolve to "C:\c\art.png". A root that is not a FrameworkElement throws.
            element = XamlReader.Parse(_xaml!, context) as FrameworkElement
                ?? throw new CharacterManifestException("Character art root must be a FrameworkElement (e.g. Canvas or Grid).");
        }

        element.Width = Manifest.Width;
        element.Height = Manifest.Height;
        return element;
    }
}
