/*
 * Plays sprite animations by swapping an Image's Source on each DispatcherTimer tick. SetState
 * looks up the manifest's sprite for a state, resets to its first frame and times the ticks from
 * its frame rate. Advance moves one frame per tick, wrapping for looping animations and stopping
 * on the last frame otherwise. LoadFrames builds the folder-keyed frame arrays that SetState later
 * looks up.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FensaRia.Core.Characters;

namespace FensaRia.App.Character;

/// <summary>
/// Animates a sprite character: each state plays a folder of PNG frames at the
/// manifest's frame rate, looping or stopping on the last frame.
/// </summary>
public sealed class SpriteCharacterAnimator : ICharacterAnimator
{
    private readonly Image _image;
    private readonly CharacterManifest _manifest;
    private readonly Dictionary<string, BitmapSource[]> _frames;
    private bool _loop;
    private int _index;
    private readonly DispatcherTimer _timer = new();
    private BitmapSource[] _current = [];

    public SpriteCharacterAnimator(Image image, CharacterManifest manifest, Dictionary<string, BitmapSource[]> frames)
    {
        _image = image;
        _manifest = manifest;
        _frames = frames;
        _timer.Tick += (_, _) => Advance();
    }

    /// <summary>
    /// Starts at -1 rather than the default 0, so a first SetState for the 0 state is not skipped
    /// as unchanged.
    /// </summary>
    public CharacterState State { get; private set; } = (CharacterState)(-1);

    public void SetState(CharacterState state)
    {
        if (state == State) return;
        // The state is recorded even when it has no frames. The previous frames then keep playing.
        State = state;

        SpriteAnimation? animation = _manifest.SpriteFor(state);
        if (animation is null || !_frames.TryGetValue(animation.Folder, out BitmapSource[]? frames) || frames.Length == 0)
            return;

        _current = frames;
        _loop = animation.Loop;
        _index = 0;
        _image.Source = frames[0];
        // For example, 12 fps gives a tick about every 83 ms. A single frame needs no timer.
        _timer.Interval = TimeSpan.FromSeconds(1.0 / animation.Fps);
        if (frames.Length > 1)
        {
            _timer.Start();
            return;
        }
        _timer.Stop();
    }

    private void Advance()
    {
        // With 3 frames at index 2, a looping animation wraps to 0. Otherwise the timer stops and
        // frame 2 stays shown.
        if (_index + 1 >= _current.Length)
        {
            if (!_loop)
            {
                _timer.Stop();
                return;
            }
            _index = 0;
        }
        else
        {
            _index++;
        }
        _image.Source = _current[_index];
    }

    /// <summary>Loads every frames folder the manifest names, keyed by folder name.</summary>
    /// <exception cref="CharacterManifestException">A folder is missing, outside the pack, empty, or too large.</exception>
    public static Dictionary<string, BitmapSource[]> LoadFrames(string packDirectory, CharacterManifest manifest)
    {
        var frames = new Dictionary<string, BitmapSource[]>(StringComparer.OrdinalIgnoreCase);
        string root = Path.GetFullPath(packDirectory);
        string rootPrefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;

        foreach (string folder in manifest.Sprites.Values.Select(s => s.Folder).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string full = Path.GetFullPath(Path.Combine(root, folder));
            // The separator is appended so that the folder "." (the root itself) passes, while
            // "..\foxy" from root "C:\c\fox" becomes "C:\c\foxy\", which fails the prefix
            // "C:\c\fox\".
            if (!(full + Path.DirectorySeparatorChar).StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase) ||
                !Directory.Exists(full))
                throw new CharacterManifestException($"Missing frames folder '{folder}'.");

            // Frames play in case-insensitive ordinal name order, so "f10.png" comes before
            // "f2.png".
            string[] files = Directory.GetFiles(full, "*.png", SearchOption.TopDirectoryOnly)
                .Order(StringComparer.OrdinalIgnoreCase).ToArray();
            if (files.Length == 0)
                throw new CharacterManifestException($"Frames folder '{folder}' has no .png files.");
            if (files.Length > 240)
                throw new CharacterManifestException($"Frames folder '{folder}' has too many frames (max 240).");

            frames[folder] = files.Select(BitmapSource (file) =>
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole file at EndInit. Freeze makes the bitmap unchangeable, so
                // all animators made from the pack can share it.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(file);
                image.EndInit();
                image.Freeze();
                return image;
            }).ToArray();
        }
        return frames;
    }
}
