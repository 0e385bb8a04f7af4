using FensaRia.Core.Screen;

namespace FensaRia.Core.Guide;

/// <summary>Either a <see cref="ResolvedTarget"/>, or — when there is none — exactly why.</summary>
public sealed record ResolveResult(ResolvedTarget? Target, ResolveFailure? Failure)
{
    /// <summary>
    /// Ok looks only at Target; Failure is set exactly when Target is null.
    /// </summary>
    public bool Ok => Target is not null;
}
