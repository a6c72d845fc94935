/*
 * Reads parenthesised S-expression text into a tree of SExpression nodes and offers typed lookups
 * over that tree. SExpressionParser moves a single cursor through the input, making atoms from
 * quoted or bare tokens and lists from parenthesised groups. Parse rejects anything left after the
 * first expression. SExpression finds child lists by their first atom, the tag, and converts atoms
 * to numbers or points with range checks that either give 0 or throw KiCadImportException.
 */
using System.Text;
using IxdeLor.Models;

namespace IxdeLor.Services;

/// <summary>
/// A node is an atom when _atom is set and Items is empty; it is a list when _atom is null.
/// </summary>
public sealed class SExpression
{
    private readonly string? _atom;

    public IReadOnlyList<SExpression> Items { get; }

    private SExpression(string? atom, IReadOnlyList<SExpression> items)
    {
        _atom = atom;
        Items = items;
    }

    public static SExpression Atom(string value) => new(value, Array.Empty<SExpression>());

    public static SExpression List(IReadOnlyList<SExpression> items) => new(null, items);

    public string? AtomValue => _atom;

    /// <summary>
    /// The tag is the text of the first item, or empty when the list is empty or begins with a
    /// nested list.
    /// </summary>
    public string Tag => Value(0);

    public List<string> Atoms => Items.Where(i => i._atom != null).Select(i => i._atom!).ToList();

    /// <summary>
    /// An out-of-range index and a non-atom item both give an empty string rather than throwing.
    /// </summary>
    public string Value(int index)
    {
        if (index < 0 || index >= Items.Count)
        {
            return "";
        }

        return Items[index]._atom ?? "";
    }

    /// <summary>
    /// Parses with the invariant culture. An unparsable value, infinity, NaN, or a magnitude of 1e6
    /// or more gives 0. Example: for (at 12.5 abc), Number(1) is 12.5 and Number(2) is 0.
    /// </summary>
    public double Number(int index)
    {
        return double.TryParse(Value(index), System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out double value) &&
               double.IsFinite(value) &&
               Math.Abs(value) < 1e6
            ? value
            : 0;
    }

    /// <summary>
    /// Only list children can match, so an atom equal to tag is not returned.
    /// </summary>
    public IEnumerable<SExpression> Children(string tag) =>
        Items.Where(i => i._atom == null && i.Tag == tag);

    public SExpression? Child(string tag) =>
        Items.FirstOrDefault(i => i._atom == null && i.Tag == tag);

    /// <summary>
    /// Reads items 1 and 2 as x and y, so (xy 1.5 -2) gives (1.5, -2). Unlike Number, it throws
    /// instead of falling back to 0.
    /// </summary>
    public Point2D Point()
    {
        if (!double.TryParse(Value(1), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double x) ||
            !double.TryParse(Value(2), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double y) ||
            !double.IsFinite(x) ||
            !double.IsFinite(y) ||
            Math.Abs(x) >= 1e6 ||
            Math.Abs(y) >= 1e6)
        {
            throw new KiCadImportException($"Invalid or missing coordinate in {Tag}.");
        }

        return new Point2D(x, y);
    }

    /// <summary>
    /// Throws when the tagged child is missing; otherwise the checks in Point apply.
    /// </summary>
    public Point2D RequiredPoint(string tag) =>
        (Child(tag) ?? throw new KiCadImportException($"Missing {tag} coordinate in {Tag}.")).Point();
}

public sealed class SExpressionParser
{
    private readonly string _input;
    private int _cursor;

    public SExpressionParser(string text)
    {
        _input = text;
    }

    /// <summary>
    /// Only one top-level expression is allowed, though whitespace and comments after it are
    /// accepted.
    /// </summary>
    public SExpression Parse()
    {
        SExpression root = Expression();
        SkipWhitespace();
        if (_cursor != _input.Length)
        {
            throw Error("Unexpected trailing content");
        }

        return root;
    }

    /// <summary>
    /// The reported position counts from 1.
    /// </summary>
    private KiCadImportException Error(string text) => new($"{text} near character {_cursor + 1}.");

    private void SkipWhitespace()
    {
        while (_cursor < _input.Length)
        {
            char c = _input[_cursor];
            // A byte-order mark is skipped as whitespace.
            if (char.IsWhiteSpace(c) || c == '\uFEFF')
            {
                _cursor++;
            }
            else if (c == ';')
            {
                // A ';' starts a comment that runs to the end of the line; the newline itself is
                // then skipped as whitespace on the next pass of the loop.
                while (_cursor < _input.Length && _input[_cursor] != '\n')
                {
                    _cursor++;
                }
            }
            else
            {
                break;
            }
        }
    }

    private SExpression Expression(int depth = 0)
    {
        // The depth limit bounds the recursion, so deeply nested input gives an error instead of
        // using up the stack.
        if (depth >= 128)
        {
            throw Error("Schematic nesting is too deep");
        }

        SkipWhitespace();
        if (_cursor >= _input.Length)
        {
            throw Error("Unexpected end of file");
        }

        if (_input[_cursor] == '(')
        {
            _cursor++;
            var items = new List<SExpression>();
            while (true)
            {
                SkipWhitespace();
                if (_cursor >= _input.Length)
                {
                    throw Error("Unclosed list");
                }

                if (_input[_cursor] == ')')
                {
                    _cursor++;
                    return SExpression.List(items);
                }

                items.Add(Expression(depth + 1));
            }
        }

        // A stray ')' here would otherwise be read as an empty atom, since the bare-atom loop
        // stops at it without moving the cursor.
        if (_input[_cursor] == ')')
        {
            throw Error("Unexpected closing parenthesis");
        }

        var value = new StringBuilder();
        if (_input[_cursor] == '"')
        {
            _cursor++;
            while (_cursor < _input.Length)
            {
                char c = _input[_cursor++];
                if (c == '"')
                {
                    return SExpression.Atom(value.ToString());
                }

                // The escapes \n, \r, \t, \" and \\ are decoded; any other escape is kept as a
                // backslash followed by the character.
                if (c == '\\')
                {
                    if (_cursor >= _input.Length)
                    {
                        throw Error("Incomplete escape");
                    }

                    char escaped = _input[_cursor++];
                    switch (escaped)
                    {
                        case 'n':
                            value.Append('\n');
                            break;
                        case 'r':
                            value.Append('\r');
                            break;
                        case 't':
                            value.Append('\t');
                            break;
                        case '"':
                        case '\\':
                            value.Append(escaped);
                            break;
                        default:
                            value.Append('\\').Append(escaped);
                            break;
                    }
                }
                else
                {
                    value.Append(c);
                }
            }

            throw Error("Unclosed quoted string");
        }

        // A bare atom runs until whitespace or a parenthesis, so a quote or ';' inside one is kept
        // as text.
        while (_cursor < _input.Length && !char.IsWhiteSpace(_input[_cursor]) &&
               _input[_cursor] != '(' && _input[_cursor] != ')')
        {
            value.Append(_input[_cursor++]);
        }

        return SExpression.Atom(value.ToString());
    }
}
