using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NorvaNo.Bootstrap.Core.Tuning;

/// <summary>
/// A catalogued key's <c>valid_values_or_range</c> text, read as one of: no constraint (blank),
/// a numeric interval (<c>1..64</c>, <c>1-64</c>, <c>&gt;= 1</c>, <c>&lt; 300</c>), a boolean
/// (<c>true|false</c>, <c>boolean</c>) or a list of allowed values (<c>a | b | c</c>,
/// <c>a, b, c</c>). Any other text cannot be parsed with confidence.
/// </summary>
public sealed partial class RangeConstraint
{
    private enum Kind { None, Numeric, Boolean, OneOf, Unparseable }

    private readonly Kind _kind;
    /// <summary>
    /// The bounds default to unbounded, so a one-sided bound only has to set one end.
    /// </summary>
    private readonly double _min = double.NegativeInfinity;
    private readonly double _max = double.PositiveInfinity;
    private readonly bool _minExclusive;
    private readonly bool _maxExclusive;
    /// <summary>
    /// Kinds other than a list keep this empty set.
    /// </summary>
    private readonly IReadOnlySet<string> _values = new HashSet<string>();

    private RangeConstraint(Kind kind) => _kind = kind;

    private RangeConstraint(double min, bool minExclusive, double max, bool maxExclusive)
        : this(Kind.Numeric)
    {
        (_min, _minExclusive, _max, _maxExclusive) = (min, minExclusive, max, maxExclusive);
    }

    private RangeConstraint(IReadOnlySet<string> values) : this(Kind.OneOf) => _values = values;

    public static RangeConstraint Parse(string? spec)
    {
        if (string.IsNullOrWhiteSpace(spec))
            return new RangeConstraint(Kind.None);

        var text = spec.Trim();
        // The interval is tried first, so "1, 64" becomes a range rather than a two-item list, and
        // "1-64" is not read as a negative bound.
        if (Interval().Match(text) is { Success: true } interval
            && TryNumber(interval.Groups["lo"].Value, out var lo)
            && TryNumber(interval.Groups["hi"].Value, out var hi))
        {
            return new RangeConstraint(lo, false, hi, false);
        }

        if (Bound().Match(text) is { Success: true } bound && TryNumber(bound.Groups["n"].Value, out var n))
        {
            // The regex admits only four operators, so the default arm is "<".
            return bound.Groups["op"].Value switch
            {
                ">=" => new RangeConstraint(n, false, double.PositiveInfinity, false),
                ">" => new RangeConstraint(n, true, double.PositiveInfinity, false),
                "<=" => new RangeConstraint(double.NegativeInfinity, false, n, false),
                _ => new RangeConstraint(double.NegativeInfinity, false, n, true),
            };
        }

        // Booleans are checked before the list split so "true | false" is not stored as a
        // two-value list.
        if (text.Equals("boolean", StringComparison.OrdinalIgnoreCase)
            || text.Equals("bool", StringComparison.OrdinalIgnoreCase)
            || Regex.IsMatch(text, @"^true\s*[|/,]\s*false$|^false\s*[|/,]\s*true$", RegexOptions.IgnoreCase))
        {
            return new RangeConstraint(Kind.Boolean);
        }

        // A bar takes priority over a comma: in "a | b, c" the part "b, c" fails Token, so the
        // whole text is Unparseable.
        var parts = text.Split(text.Contains('|') ? '|' : ',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // A single word is not a list and ends up Unparseable. Quotes are stripped only from the
        // ends, and matching is ordinal, so case matters.
        if (parts.Length > 1 && parts.All(p => Token().IsMatch(p)))
            return new RangeConstraint(parts.Select(p => p.Trim('"', '\'')).ToHashSet(StringComparer.Ordinal));

        return new RangeConstraint(Kind.Unparseable);
    }

    public RangeCheck Check(JsonElement value)
    {
        switch (_kind)
        {
            case Kind.None:
                return RangeCheck.Ok;
            case Kind.Unparseable:
                return RangeCheck.CannotParse;
            case Kind.Boolean:
                // Only JSON true and false pass; the string "true" is a violation.
                return value.ValueKind is JsonValueKind.True or JsonValueKind.False ? RangeCheck.Ok : RangeCheck.Violation;
            case Kind.OneOf:
                // Numbers and booleans are compared by their raw JSON text, so 1.0 does not match
                // a listed "1".
                var text = value.ValueKind switch
                {
                    JsonValueKind.String => value.GetString(),
                    JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => value.GetRawText(),
                    _ => null,
                };
                return text is not null && _values.Contains(text) ? RangeCheck.Ok : RangeCheck.Violation;
            default:
                double number;
                // A JSON number or a numeric string is accepted; any other kind is a violation.
                if (value.ValueKind == JsonValueKind.Number)
                    number = value.GetDouble();
                else if (value.ValueKind != JsonValueKind.String || !TryNumber(value.GetString()!, out number))
                    return RangeCheck.Violation;

                // For example, "> 0" rejects 0, and "< 300" accepts 299.9 but rejects 300.
                var aboveMin = _minExclusive ? number > _min : number >= _min;
                var belowMax = _maxExclusive ? number < _max : number <= _max;
                return aboveMin && belowMax ? RangeCheck.Ok : RangeCheck.Violation;
        }
    }

    /// <summary>
    /// The invariant culture keeps "1.5" parsing the same under any locale.
    /// </summary>
    private static bool TryNumber(string text, out double value) =>
        double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Square brackets are optional and do not make the ends exclusive: "[1, 64]" includes both 1
    /// and 64.
    /// </summary>
    [GeneratedRegex(@"^\[?\s*(?<lo>-?\d+(?:\.\d+)?)\s*(?:\.\.|-|to|,)\s*(?<hi>-?\d+(?:\.\d+)?)\s*\]?$", RegexOptions.IgnoreCase)]
    private static partial Regex Interval();

    [GeneratedRegex(@"^(?<op>>=|<=|>|<)\s*(?<n>-?\d+(?:\.\d+)?)$")]
    private static partial Regex Bound();

    [GeneratedRegex(@"^[""']?[A-Za-z0-9_.:\-]+[""']?$")]
    private static partial Regex Token();
}
