namespace FensaRia.Core.Characters;

/// <summary>A character pack that is missing, malformed or rejected.</summary>
public sealed class CharacterManifestException(string message) : Exception(message);
