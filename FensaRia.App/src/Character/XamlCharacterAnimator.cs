using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Animation;
using FensaRia.Core.Characters;

namespace FensaRia.App.Character;

/// <summary>
/// Animates a XAML character: each state starts the storyboards the manifest names
/// for it and stops the ones that were running.
/// </summary>
public sealed class XamlCharacterAnimator : ICharacterAnimator
{
    private readonly FrameworkElement _root;
    private readonly CharacterManifest _manifest;
    private readonly List<Storyboard> _running = [];

    public XamlCharacterAnimator(FrameworkElement root, CharacterManifest manifest)
    {
        _root = root;
        _manifest = manifest;
        // An undefined state value, so the first SetState call never matches it and always starts
        // animations.
        State = (CharacterState)(-1);
    }

    public CharacterState State { get; private set; }

    public void SetState(CharacterState state)
    {
        // Repeated calls for the same state leave the running storyboards alone instead of
        // restarting them.
        if (state == State) return;
        State = state;

        // Stopped with the same root they were begun on, which is required for controllable
        // storyboards.
        foreach (Storyboard sb in _running) sb.Stop(_root);
        _running.Clear();

        foreach (string name in _manifest.AnimationsFor(state))
        {
            // Names without a Storyboard resource are skipped; Load has already rejected packs
            // missing any named storyboard.
            if (_root.Resources[name] is not Storyboard sb) continue;
            sb.Begin(_root, isControllable: true);
            _running.Add(sb);
        }
    }
}
