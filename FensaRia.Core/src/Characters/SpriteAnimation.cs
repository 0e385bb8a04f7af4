namespace FensaRia.Core.Characters;

/// <summary>A folder of PNG frames played at <paramref name="Fps"/>, looping unless <paramref name="Loop"/> is false (then it holds the last frame).</summary>
public sealed record SpriteAnimation(string Folder, double Fps, bool Loop = true);
