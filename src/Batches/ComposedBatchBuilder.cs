/*
 * Wraps one statement into a complete batch for the debuggee. The batch sets the frame's SET
 * options, declares every frame variable from a parameter and optionally recreates a doomed
 * transaction. It then runs the statement, normally inside TRY, and ends with a single control
 * row. The step, predicate, scalar and console entry points all funnel into Compose. The predicate
 * and scalar forms wrap their text in a SELECT producing column p, while the seed form sends its
 * SQL unrewritten with extra parameters. Compose writes table variables and QUOTED_IDENTIFIER into
 * the shared RewriteContext before calling render, so the rewrite sees this frame's state.
 */
namespace TsqlDbg.Core.Batches;

// The batch seeds the frame's variables from the client and returns their values in a control row.
public static class ComposedBatchBuilder
{
    public static ComposedBatch BuildForStep(Frame frame, RewriteEngine engine, RewriteContext context, string sql, ShadowRegistry shadows, BatchComposition composition) =>
        Compose(frame, context, shadows, composition, () => engine.Rewrite(sql, context));

    public static ComposedBatch BuildForSeed(Frame frame, RewriteContext context, string sql, ShadowRegistry shadows, BatchComposition composition, IEnumerable<BatchParameter> arguments) =>
        Compose(frame, context, shadows, composition, () => sql, arguments);

    public static ComposedBatch BuildForPredicate(Frame frame, RewriteEngine engine, RewriteContext context, BooleanExpression predicate, string text, ShadowRegistry shadows, BatchComposition composition) =>
        BuildForStep(frame, engine, context, $"SELECT CASE WHEN {text} THEN 1 ELSE 0 END AS p;", shadows, composition);

    public static ComposedBatch BuildForScalarEval(Frame frame, RewriteEngine engine, RewriteContext context, ScalarExpression expression, string text, ShadowRegistry shadows, BatchComposition composition) =>
        BuildForStep(frame, engine, context, $"SELECT ({text}) AS p;", shadows, composition);

    public static ComposedBatch BuildForRepl(Frame frame, RewriteEngine engine, RewriteContext context, TSqlStatement statement, string text, ShadowRegistry shadows, BatchComposition composition, bool isWrite, bool allowWrites) =>
        Compose(frame, context, shadows, composition, () => engine.Rewrite(text, context), isWrite: isWrite && allowWrites);

    private static ComposedBatch Compose(Frame frame, RewriteContext context, ShadowRegistry shadows, BatchComposition c, Func<string> render,
        IEnumerable<BatchParameter>? extra = null, bool isWrite = false)
    {
        // Must come before render(), because engine.Rewrite reads these context fields.
        context.TableVariables = shadows.ForFrame(frame.Ordinal);
        context.QuotedIdentifier = frame.SetEnv.QuotedIdentifier;
        var statement = render();
        // Seeds come from DoomedSeedValues when set, otherwise from the frame's snapshot. They are
        // indexed by variable ordinal, so the array needs an entry for each ordinal.
        var (p, e, seeds) = (context.Prefix, context.Error, c.DoomedSeedValues ?? frame.Snapshot);
        // Order: the extra parameters, then nine prefixed values for row count, error, identity
        // and error context, then one slot parameter per variable. With no error context, the
        // error parameters are null.
        List<BatchParameter> parameters = [.. extra ?? [],
            new(p + "_rowcount", shadows.RowCount), new(p + "_error", shadows.Error), new(p + "_identity", shadows.Identity),
            new(p + "_errnumber", e?.Number), new(p + "_errseverity", e?.Severity), new(p + "_errstate", e?.State),
            new(p + "_errline", e?.Line), new(p + "_errprocedure", e?.Procedure), new(p + "_errmessage", e?.Message),
            .. frame.Variables.Select(v => new BatchParameter(context.SlotParameterName(v), seeds[v.Ordinal]))];
        List<string> lines =
        [
            $"SET ANSI_NULLS {OnOff(frame.SetEnv.AnsiNulls)}; SET QUOTED_IDENTIFIER {OnOff(frame.SetEnv.QuotedIdentifier)}; SET XACT_ABORT {OnOff(c.XactAbortOn)};",
            $"DECLARE {p}_rc int, {p}_si numeric(38,0);" + string.Concat(frame.Variables.Select(v => $" DECLARE {v.Name} {v.TypeText} = {context.SlotParameterName(v)};")),
        ];
        // With a trancount of 2 this emits "BEGIN TRAN; BEGIN TRAN; SET XACT_ABORT ON; ..." and
        // afterwards restores XACT_ABORT to the composition's setting. Any prefix DDL runs first.
        if (c.RedoomTrancount is int trancount)
        {
            if (!string.IsNullOrEmpty(c.HealthyPrefixDdl)) lines.Add(c.HealthyPrefixDdl);
            // A caught run-time error under XACT_ABORT ON dooms the transaction again.
            lines.Add(string.Concat(Enumerable.Repeat("BEGIN TRAN; ", trancount))
                + $"SET XACT_ABORT ON; BEGIN TRY SET {p}_rc = CONVERT(int, 'x'); END TRY BEGIN CATCH END CATCH; SET XACT_ABORT {OnOff(c.XactAbortOn)};");
        }
        // The row limit applies only to statements the debugger did not initiate, and it is passed
        // as a parameter.
        if (c.RowCount is int rowLimit && !c.DebuggerInitiated)
        {
            lines.Add($"SET ROWCOUNT {p}_rowlimit;");
            parameters.Add(new(p + "_rowlimit", rowLimit));
        }
        // Without the TRY wrapper an error produces no ok-0 control row; it surfaces through the
        // executor instead.
        if (!c.OracleFree) lines.Add("BEGIN TRY");
        var statementLine = lines.Count + 1;
        // The capture target text shares the statement's line, so statementLine still points at
        // it.
        lines.Add(c.CaptureTargetSql == null ? statement : c.CaptureTargetSql + " " + statement);
        // Captures @@ROWCOUNT and SCOPE_IDENTITY() right after the statement, before a later
        // statement can reset them.
        lines.Add($"SELECT {p}_rc = @@ROWCOUNT, {p}_si = SCOPE_IDENTITY();");
        if (c.ResetRowCountAfterStatement) lines.Add("SET ROWCOUNT 0;");
        var values = string.Concat(frame.Variables.Select(v => ", " + v.Name));
        // The success row matches ControlRowParser's eleven fixed columns, with zero or NULL error
        // fields, followed by the variables in frame order.
        lines.Add($"SELECT 1 AS __dbg_ok, {p}_rc, {p}_si, 0, 0, NULL, NULL, NULL, NULL, @@TRANCOUNT, XACT_STATE(){values};");
        if (!c.OracleFree)
            lines.Add($"END TRY BEGIN CATCH SELECT 0 AS __dbg_ok, NULL, NULL, ERROR_NUMBER(), ERROR_SEVERITY(), ERROR_STATE(), ERROR_LINE(), ERROR_PROCEDURE(), ERROR_MESSAGE(), @@TRANCOUNT, XACT_STATE(){values}; END CATCH");
        return new ComposedBatch(string.Join("\n", lines), statementLine, parameters, isWrite);
    }

    private static string OnOff(bool on) => on ? "ON" : "OFF";
}
