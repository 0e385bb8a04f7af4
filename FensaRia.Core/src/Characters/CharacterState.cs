namespace FensaRia.Core.Characters;

/// <summary>What the character is doing; packs map each state to their animations by name.</summary>
public enum CharacterState { Idle, Thinking, Talking, Walking, Pointing, Celebrating, Sleeping, Jumping, Checking }
