/*
 * Compiles a search string once into a predicate over case-insensitive substring terms. It uses
 * recursive descent over a token list with a shared cursor pos: OR binds loosest, then AND
 * (explicit or implied), then NOT, minus and brackets, which apply to a single atom.
 */
using System.Text.RegularExpressions;

namespace B2BMiner;

public sealed class Expression
{
    private int pos;
    private readonly List<string> tokens = [];
    private readonly Func<string, bool> test;
    // Cap pathological/accidentally huge queries.
    public Expression(string text)
    {
        if (text.Length > 2000) throw new ArgumentException("Search expression exceeds 2000 characters.");
        // Tokens are quoted phrases, single brackets or other non-space runs, e.g. printer OR (ink
        // -toner) gives printer, OR, (, ink, -toner, ).
        foreach (Match match in Regex.Matches(text, "\\s*(\"[^\"]*\"|[()]|[^\\s()]+)")) tokens.Add(match.Groups[1].Value);
        if (text.Count(c => c == '"') % 2 != 0) throw new ArgumentException("Close the quoted search phrase.");
        test = tokens.Count == 0 ? _ => true : Or();
        // Leftover tokens are rejected here, such as a stray closing bracket that stopped both the
        // AND and OR loops.
        if (pos != tokens.Count) throw new ArgumentException("Unexpected search token: " + tokens[pos]);
    }
    /// <summary>
    /// Copying into left keeps the lambda from capturing expression, which is reassigned and would
    /// then call itself.
    /// </summary>
    private Func<string, bool> Or() { var expression = And(); while (Peek("OR")) { pos++; var right = And(); var left = expression; expression = value => left(value) || right(value); } return expression; }
    private Func<string, bool> And()
    {
        // Between atoms the next atom may omit AND. An atom may start with -, NOT or a bracket.
        var expression = Atom();
        while (pos < tokens.Count && !Peek("OR") && !Peek(")"))
        {
            if (Peek("AND")) pos++;
            var left = expression; var right = Atom(); expression = value => left(value) && right(value);
        }
        return expression;
    }
    private bool Peek(string s) => pos < tokens.Count && tokens[pos].Equals(s, StringComparison.OrdinalIgnoreCase);
    private Func<string, bool> Atom()
    {
        if (pos >= tokens.Count) throw new ArgumentException("Search ends with an operator.");
        var token = tokens[pos++];
        if (token == "(") { var expression = Or(); if (!Peek(")")) throw new ArgumentException("Close the search bracket."); pos++; return expression; }
        // NOT applies to one atom only, so NOT a b means (not a) and b.
        if (token.Equals("NOT", StringComparison.OrdinalIgnoreCase) || token == "-") { var expression = Atom(); return value => !expression(value); }
        if (token is ")" || token.Equals("AND", StringComparison.OrdinalIgnoreCase) || token.Equals("OR", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Missing search term.");
        var minus = token.StartsWith('-');
        if (minus) token = token[1..];
        token = token.Trim('"');
        if (token.Length == 0) throw new ArgumentException("Empty search term.");
        // For a minus term the predicate holds when the text lacks the term, e.g. -toner rejects
        // Toner Ltd.
        return value => value.Contains(token, StringComparison.OrdinalIgnoreCase) == !minus;
    }
    public bool Matches(string text) => test(text);
}
