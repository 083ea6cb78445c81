using System.IO;

namespace Brararia.Launcher.Core;

/// <summary>
/// A parsed INI text: sections and keys are exact (ordinal) and a repeated key is refused, so a
/// signed document has only one reading. Keys and values are trimmed; blank lines and lines
/// starting with ';' or '#' are skipped. Every fault is an <see cref="InvalidDataException" />.
/// </summary>
public sealed class IniDocument
{
    private static readonly IReadOnlyDictionary<string, string> Empty = new Dictionary<string, string>();
    private readonly Dictionary<string, Dictionary<string, string>> _sections = new(StringComparer.Ordinal);
    private readonly List<string> _order = new();

    private IniDocument()
    {
    }

    /// <summary>The section names in document order.</summary>
    public IEnumerable<string> SectionNames => _order;

    public static IniDocument Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var document = new IniDocument();
        Dictionary<string, string>? section = null;
        var number = 0;
        foreach (var raw in text.TrimStart('\uFEFF').Split('\n'))
        {
            number++;
            var line = raw.Trim();
            if (line.Length == 0 || line[0] is ';' or '#')
                continue;
            if (line[0] == '[')
            {
                if (line[^1] != ']' || line.Length < 3)
                    throw new InvalidDataException($"Invalid section header on line {number}.");
                var name = line[1..^1].Trim();
                if (!document._sections.TryGetValue(name, out section))
                {
                    section = new Dictionary<string, string>(StringComparer.Ordinal);
                    document._sections.Add(name, section);
                    document._order.Add(name);
                }
                continue;
            }
            var equals = line.IndexOf('=');
            if (section == null || equals <= 0)
                throw new InvalidDataException($"Invalid INI line {number}.");
            var key = line[..equals].Trim();
            if (!section.TryAdd(key, line[(equals + 1)..].Trim()))
                throw new InvalidDataException($"Duplicate INI key {key} on line {number}.");
        }
        return document;
    }

    /// <summary>The value, or null when the section or the key is missing.</summary>
    public string? Get(string section, string key)
        => _sections.TryGetValue(section, out var values) && values.TryGetValue(key, out var value) ? value : null;

    /// <summary>The section's keys and values, empty when the section is missing.</summary>
    public IReadOnlyDictionary<string, string> GetSection(string section)
        => _sections.TryGetValue(section, out var values) ? values : Empty;
}
