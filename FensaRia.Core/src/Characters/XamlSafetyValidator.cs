using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace FensaRia.Core.Characters;

/// <summary>
/// Checks a pack's XAML art as text before XamlReader parses it. XamlReader builds whatever
/// the markup names, so the art may use only WPF's own namespaces, no code (x:Code, x:Class,
/// x:FactoryMethod), no object or XML data providers, and no URI that is absolute or climbs
/// out of the pack.
/// </summary>
public static class XamlSafetyValidator
{
    static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

    /// <summary>WPF's namespace, the XAML language's, and the two a designer adds (mc:Ignorable="d").</summary>
    static readonly string[] AllowedNamespaces =
    [
        "http://schemas.microsoft.com/winfx/2006/xaml/presentation",
        "http://schemas.microsoft.com/winfx/2006/xaml",
        "http://schemas.openxmlformats.org/markup-compatibility/2006",
        "http://schemas.microsoft.com/expression/blend/2008"
    ];

    static readonly string[] CodeDirectives = ["Code", "Class", "FactoryMethod"];

    static readonly string[] Providers = ["ObjectDataProvider", "XmlDataProvider"];

    /// <summary>A rooted path, or a scheme or drive ("http:", "file:", "pack:", "C:") followed by a
    /// slash or alone as one word.</summary>
    static readonly Regex Absolute = new(@"^([\\/]|[A-Za-z][A-Za-z0-9+.\-]*:([\\/]|\S*$))");

    /// <summary>A quoted value, or a named one, inside a markup extension.</summary>
    static readonly Regex ExtensionValue = new(@"(['""])(.*?)\1|=\s*([^,'""{}]+)");

    /// <summary>A ".." path segment.</summary>
    static readonly Regex Climbing = new(@"(^|[\\/])\.\.([\\/]|$)");

    /// <summary>The problems found, one line each; empty when the art is safe to parse.</summary>
    public static IReadOnlyList<string> Validate(string xaml)
    {
        XDocument document;
        try
        {
            document = XDocument.Parse(xaml);
        }
        catch (XmlException ex)
        {
            return ["Not well-formed XML: " + ex.Message];
        }

        var problems = new List<string>();
        foreach (var element in document.Descendants())
        {
            if (element.Name.Namespace == X && CodeDirectives.Contains(element.Name.LocalName))
                problems.Add($"x:{element.Name.LocalName} is not allowed.");
            if (Providers.Contains(element.Name.LocalName))
                problems.Add($"{element.Name.LocalName} is not allowed.");

            foreach (var attribute in element.Attributes())
            {
                if (attribute.IsNamespaceDeclaration)
                {
                    if (!AllowedNamespaces.Contains(attribute.Value))
                        problems.Add($"Namespace '{attribute.Value}' is not allowed.");
                }
                else if (attribute.Name.Namespace == X && CodeDirectives.Contains(attribute.Name.LocalName))
                    problems.Add($"x:{attribute.Name.LocalName} is not allowed.");
                else
                    CheckUri(attribute.Value, problems);
            }

            foreach (var text in element.Nodes().OfType<XText>())
                CheckUri(text.Value, problems);
        }
        return problems;
    }

    static void CheckUri(string value, List<string> problems)
    {
        value = value.Trim();
        // "{}" escapes a value that starts with a brace; any other brace opens a markup extension.
        if (value.StartsWith("{}"))
            value = value[2..].Trim();
        else if (value.StartsWith('{'))
        {
            foreach (Match match in ExtensionValue.Matches(value))
                CheckUri(match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value, problems);
            return;
        }
        if (Absolute.IsMatch(value) || Climbing.IsMatch(value))
            problems.Add($"'{value}' reaches outside the pack.");
    }
}
