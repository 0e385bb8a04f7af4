namespace FensaRia.App.Character;

/// <summary>
/// 角色状态到动画的翻译层。上层应只依赖此接口，由具体实现决定如何驱动动画。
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
