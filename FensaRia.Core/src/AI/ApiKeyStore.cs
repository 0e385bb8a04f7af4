using System.Diagnostics.CodeAnalysis;

namespace FensaRia.Core.AI;

/// <summary>Where the Claude API key is kept.</summary>
public interface IApiKeyStore
{
    string? Load();

    /// <summary>Keeps the key; a blank key removes it.</summary>
    void Save(string? key);
}

/// <summary>The key in a plain text file, beside settings.json.</summary>
public sealed class FileApiKeyStore(string path) : IApiKeyStore
{
    public string Path { get; } = path;

    public string? Load() => File.Exists(Path) ? File.ReadAllText(Path).Trim() : null;

    public void Save(string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            File.Delete(Path);
            return;
        }
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path))!);
        File.WriteAllText(Path, key.Trim());
    }
}

public static class ApiKeyFormat
{
    private const string Prefix = "sk-ant-";

    /// <summary>An "sk-ant-" key with no spaces in it.</summary>
    public static bool LooksValid([NotNullWhen(true)] string? key) =>
        key != null && key.Length > Prefix.Length && key.StartsWith(Prefix, StringComparison.Ordinal) && !key.Any(char.IsWhiteSpace);
}
