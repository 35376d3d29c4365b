/*
 * Tests that parsed T-SQL is lowered into a Cursor that stops statement by statement, and that the
 * console whitelist sorts statements into reads, variable-only writes and other writes. Parse
 * feeds ScriptParser output to Lower, which builds the Cursor. Walk then drives the cursor to
 * completion, answering each predicate request from a list of booleans and recording the start
 * line of each stop.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;
using TsqlDbg.Core.Batches;
using TsqlDbg.Core.Interpreter;
using TsqlDbg.Core.Parsing;

namespace TsqlDbg.Core.Tests;

public class RuleTests
{
    /// <summary>
    /// Parse errors are discarded through the out parameter, so each test relies on its SQL being
    /// valid.
    /// </summary>
    private static IList<TSqlStatement> Parse(string sql) => ScriptParser.ParseStatementList(sql, true, 160, out _).Statements;

    // The lines of the stops, each predicate answered in turn.
    private static List<int> Walk(Cursor cursor, params bool[] answers)
    {
        var (lines, next) = (new List<int>(), 0);
        // Each Advance answers a pending EvaluatePredicate with the next boolean in order and
        // sends Normal otherwise; supplying too few answers throws IndexOutOfRangeException.
        for (; !cursor.IsCompleted; cursor.Advance(cursor.Peek() is InterpreterAction.EvaluatePredicate ? new AdvanceSignal.PredicateEvaluated(answers[next++]) : AdvanceSignal.Normal))
            lines.Add(cursor.Current!.Span.StartLine);
        return lines;
    }

    private static Cursor Lower(string sql) => new(Parse(sql), _ => false);

    [Fact]
    public void CursorLowersIfElseWhileBreakContinueGotoReturnAndTry()
    {
        const string ifElse = "IF 1 = 1\nBEGIN\nPRINT 'a';\nEND\nELSE\nPRINT 'c';\nPRINT 'd';";
        Assert.Equal([1, 3, 7], Walk(Lower(ifElse), true));
        Assert.Equal([1, 6, 7], Walk(Lower(ifElse), false));
        // a first pass that continues, a second that breaks
        Assert.Equal([1, 2, 2, 1, 2, 3, 4, 6], Walk(Lower("WHILE 1 = 1 BEGIN\nIF 1 = 1 CONTINUE;\nIF 1 = 1\nBREAK;\nEND\nPRINT 'out';"), true, true, true, false, true));
        Assert.Equal([1, 3], Walk(Lower("GOTO done;\nPRINT 'skipped';\ndone: PRINT 'after';")));
        Assert.Equal([1], Walk(Lower("RETURN;\nPRINT 'never';")));
        var cursor = Lower("BEGIN TRY\nBEGIN TRY PRINT 'inner'; END TRY\nBEGIN CATCH PRINT 'c1'; END CATCH\nEND TRY\nBEGIN CATCH PRINT 'c2'; END CATCH\nPRINT 'out';");
        cursor.EnterCatch(cursor.FindCatch(cursor.Current!)!);
        Assert.Equal([3, 6], Walk(cursor));
    }

    [Fact]
    public void ConsoleWhitelistClassifiesReadsVariableWritesAndWrites()
    {
        (bool, bool, bool) Classify(string sql, bool allowWrites) => ReplWhitelist.Classify(Parse(sql)[0], sql, allowWrites) is var c ? (c.IsAllowed, c.IsWrite, c.IsVariableOnlyWrite) : default;
        Assert.Equal((true, false, false), Classify("SELECT 1", false));
        Assert.Equal((true, true, true), Classify("SET @v = 1", false));
        Assert.Equal((false, false, false), Classify("DELETE FROM #t", false));
        // The same DELETE becomes allowed once allowWrites is true, and it is marked as a write
        // that touches more than variables.
        Assert.Equal((true, true, false), Classify("DELETE FROM #t", true));
        // DECLARE and NEXT VALUE FOR stay refused even when writes are allowed.
        Assert.Equal((false, false, false), Classify("DECLARE @z int", true));
        Assert.Equal((false, false, false), Classify("SELECT NEXT VALUE FOR dbo.s", true));
    }
}
