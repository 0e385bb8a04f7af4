namespace FensaRia.Core.Characters;

/// <summary>
/// Picks at random among options while avoiding, per key, the last <c>memory</c> picks, as far
/// as the options allow: with fewer options than that, only the newest picks are avoided.
/// </summary>
public sealed class BehaviorPicker(Random? random, int memory)
{
    readonly Random _random = random ?? Random.Shared;
    readonly Dictionary<string, List<string>> _recent = [];

    /// <summary>One of <paramref name="options"/>, or null when there are none.</summary>
    public string? Pick(string key, IReadOnlyList<string> options)
    {
        if (options.Count == 0)
            return null;
        if (!_recent.TryGetValue(key, out var recent))
            _recent[key] = recent = [];

        // Newest first, each recent pick is struck out unless that would leave nothing.
        IReadOnlyList<string> candidates = options;
        for (int i = recent.Count - 1; i >= 0; i--)
        {
            var rest = candidates.Where(o => o != recent[i]).ToList();
            if (rest.Count == 0)
                break;
            candidates = rest;
        }

        var pick = candidates[_random.Next(candidates.Count)];
        recent.Add(pick);
        if (recent.Count > memory)
            recent.RemoveAt(0);
        return pick;
    }
}
