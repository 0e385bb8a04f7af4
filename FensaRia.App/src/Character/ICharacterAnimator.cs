namespace FensaRia.App.Character;

/// <summary>
/// Turns character states into animation. Callers depend only on this interface, and each
/// implementation decides how to drive its animation.
/// </summary>
public interface ICharacterAnimator
{
    /// <summary>
    /// Callers read the current state here instead of tracking their own copy.
    /// </summary>
    FensaRia.Core.Characters.CharacterState State { get; }

    /// <summary>
    /// Callers pass only a state and leave the choice of animation to the implementation.
    /// </summary>
    void SetState(FensaRia.Core.Characters.CharacterState state);
}
