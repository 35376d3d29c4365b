/*
 * Wraps the ScriptDom parsers. Each call builds a fresh parser for the given compatibility level
 * and QUOTED_IDENTIFIER setting, parses the text through a string reader, and returns the tree
 * with any parse errors in an out list. It can also rebuild a fragment's source text from its
 * token range, and it can report whether any node under a fragment matches a predicate by walking
 * the tree with a visitor.
 */
namespace TsqlDbg.Core.Parsing;

public static class ScriptParser
{
    /// <summary>
    /// Maps a compatibility level to the parser of that version; any level not listed, such as 90
    /// or 180, falls back to the 170 parser.
    /// </summary>
    private static TSqlParser Create(bool quotedIdentifier, int compatLevel) => compatLevel switch
    {
        100 => new TSql100Parser(quotedIdentifier),
        110 => new TSql110Parser(quotedIdentifier),
        120 => new TSql120Parser(quotedIdentifier),
        130 => new TSql130Parser(quotedIdentifier),
        140 => new TSql140Parser(quotedIdentifier),
        150 => new TSql150Parser(quotedIdentifier),
        160 => new TSql160Parser(quotedIdentifier),
        _ => new TSql170Parser(quotedIdentifier),
    };

    /// <summary>
    /// Parse is typed as returning a fragment, and the cast takes the root as a whole script.
    /// </summary>
    public static TSqlScript ParseScript(string text, bool quotedIdentifier, int compatLevel, out IList<ParseError> errors) =>
        (TSqlScript)Create(quotedIdentifier, compatLevel).Parse(new StringReader(text), out errors);

    public static StatementList ParseStatementList(string text, bool quotedIdentifier, int compatLevel, out IList<ParseError> errors) =>
        Create(quotedIdentifier, compatLevel).ParseStatementList(new StringReader(text), out errors);

    public static BooleanExpression ParseBooleanExpression(string text, bool quotedIdentifier, int compatLevel, out IList<ParseError> errors) =>
        Create(quotedIdentifier, compatLevel).ParseBooleanExpression(new StringReader(text), out errors);

    public static ScalarExpression ParseScalarExpression(string text, bool quotedIdentifier, int compatLevel, out IList<ParseError> errors) =>
        Create(quotedIdentifier, compatLevel).ParseExpression(new StringReader(text), out errors);

    /// <summary>
    /// Joins the text of every token from the first index to the last, inclusive, so whitespace and
    /// comments inside the range are kept; for tokens 4 to 6 the range has 6 - 4 + 1 = 3 entries.
    /// </summary>
    public static string TextOf(TSqlFragment fragment) => string.Concat(
        Enumerable.Range(fragment.FirstTokenIndex, fragment.LastTokenIndex - fragment.FirstTokenIndex + 1)
            .Select(i => fragment.ScriptTokenStream[i].Text));

    public static bool Contains(TSqlFragment fragment, Func<TSqlFragment, bool> predicate)
    {
        var finder = new Finder(predicate);
        fragment.Accept(finder);
        return finder.Found;
    }

    private sealed class Finder(Func<TSqlFragment, bool> predicate) : TSqlFragmentVisitor
    {
        public bool Found { get; private set; }
        /// <summary>
        /// Found is ORed over every visited node, so once any node matches it stays true; the walk
        /// still visits the rest of the tree.
        /// </summary>
        public override void Visit(TSqlFragment node) => Found |= predicate(node);
    }
}
