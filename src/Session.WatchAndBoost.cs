/*
 * Evaluates debugger watch expressions against a paused frame, and handles the outcome of a
 * boosted region, where a control node's statements run as one composed batch. A watch is parsed,
 * refused if it uses NEXT VALUE FOR, built into a scalar-eval batch with the rewrite state scoped
 * to the frame, then executed; its value is read from the first row of the first extra result set.
 * A boosted batch runs through HandleBoostedBatchRowsAsync, which sends execution errors,
 * cancellation and trailing errors on a non-doomed transaction to HandleBoostedBatchDeathAsync.
 * Both share the current frame's cursor, snapshot and the session's shadows, and call
 * ReconcileErrorContexts after every cursor move.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;
using TsqlDbg.Core.Batches;
using TsqlDbg.Core.Interpreter;
using TsqlDbg.Core.Execution;
using TsqlDbg.Core.Parsing;
using TsqlDbg.Core.Rewrite;
using TsqlDbg.Core.Tracing;

namespace TsqlDbg.Core.Sessions;

public sealed partial class Session
{
    // ===== watch evaluation =====

    private async Task<string> EvaluateWatchAsync(string expressionText, Frame frame,
        CancellationToken cancellationToken)
    {
        // Precondition: InitializeAsync must have finished; calling earlier is a programming error
        // and throws, unlike the broken case below.
        if (!_initialized || _frames == null)
            throw new InvalidOperationException("Session.InitializeAsync must complete before watch evaluation.");
        // After a connection-fatal error sets _broken, a watch returns this text instead of
        // running anything.
        if (_broken) return "session terminated";

        // The frame's QUOTED_IDENTIFIER setting and the session compatibility level are used, so
        // the text parses as it would inside the frame.
        var expression = ScriptParser.ParseScalarExpression(expressionText, frame.SetEnv.QuotedIdentifier,
            _compatLevel, out var errors);
        if (expression == null || errors.Count > 0)
            return $"could not parse '{expressionText}': {string.Join("; ", errors.Select(e => e.Message))}";
        if (ReplWhitelist.ContainsNextValueFor(expression))
            return "NEXT VALUE FOR is refused in a watch (read-only by construction).";

        // The three doomed-transaction fields are filled only while the session is doomed and stay
        // null otherwise.
        var composition = new BatchComposition
        {
            DebuggerInitiated = true,
            XactAbortOn = frame.XactAbortOn,
            DoomedSeedValues = _doomed ? frame.Snapshot : null,
            RedoomTrancount = _doomed ? _doomTrancount : null,
            HealthyPrefixDdl = _doomed ? CollectHealingDdl() : null,
        };

        // Building may replace TempNames, and the evaluation ordinal applies only to this build;
        // the finally block restores both even when the builder throws, so the watch leaves no
        // temp-name state behind.
        var savedTempNames = _rewriteContext.TempNames;
        _tempNameScope.EvaluationFrameOrdinal = frame.Ordinal;
        ComposedBatch batch;
        try
        {
            batch = ComposedBatchBuilder.BuildForScalarEval(frame, _rewriteEngine, _rewriteContext, expression,
                expressionText, _shadows, composition);
        }
        finally
        {
            _rewriteContext.TempNames = savedTempNames;
            _tempNameScope.EvaluationFrameOrdinal = null;
        }

        BatchResult result;
        // Execution errors are reported as text rather than thrown; any other exception propagates
        // to the caller.
        try { result = await ExecuteAndTraceAsync(batch, cancellationToken).ConfigureAwait(false); }
        catch (StatementExecutionException sx) { return $"faulted: {sx.Message} (error {sx.Number})."; }

        // The parsed variable values are discarded, so a watch never updates the frame snapshot.
        var (cr, sets, _) = ControlRowParser.Parse(result, frame.Variables.Count);
        if (!cr.Ok) return $"faulted: {cr.ErrMessage} (error {cr.ErrNumber}).";

        IReadOnlyList<object?>? row = null;
        // The watch value is the first column of the first row of the first extra result set.
        if (sets != null && sets.Count >= 1 && sets[0]?.Rows is { Count: >= 1 } rows)
            row = rows[0];
        // A missing row means the composed batch was malformed; the batch text is attached to help
        // diagnose it.
        if (row == null)
            throw new InvalidOperationException(
                "Watch scalar-eval batch did not return the expected single-row 'p' result set (builder bug).\n" +
                batch.Text);
        // A null first column is shown as the text NULL.
        return row[0]?.ToString() ?? "NULL";
    }

    // ===== the boosted-region response paths =====

    private async Task<StepOutcome> HandleBoostedBatchDeathAsync(StatementExecutionException ex,
        ComposedBatch batch, BoostPlan plan, int seq, List<string> messages)
    {
        var controlNode = plan.ControlNode;
        // Severity 20 or higher, or a broken connection, marks the session broken and ends it by
        // throwing.
        if (ex.SeverityClass >= 20 || ex.ConnectionBroken)
        {
            _broken = true;
            throw new SessionFaultException(
                $"Connection-fatal error (severity {ex.SeverityClass}" +
                $"{(ex.ConnectionBroken ? ", broken connection" : "")}) " +
                $"at line {controlNode.Span.StartLine}: {ex.Message} — session terminated.");
        }

        var frame = CurrentFrame;
        // The returned index points into plan.Markers at the last completed statement; a negative
        // value leaves the cursor where it is.
        var position = await RecoverBoostPositionAsync(plan, seq).ConfigureAwait(false);
        if (position >= 0)
        {
            // resume after the last completed statement of the region
            frame.Cursor.ResumeAfter(plan.Markers[position].Child);
            ReconcileErrorContexts();
        }
        _trace.Event("boost.recovery",
            $"seq={seq} pos={position} resumed=L{frame.Cursor.Current?.Span.StartLine.ToString() ?? "frame-end"} err={ex.Number}");
        // Numbers -2 and 0 count as timeout or cancellation; the cancellation path below raises
        // number 0, so a user cancel pauses here rather than being routed.
        if (ex.Number == -2 || ex.Number == 0)
        {
            // Budget-exceeded class (timeout / cancel): the offender is the statement after the last completed one.
            messages.Add(position >= 0
                ? $"Paused inside a boosted region: position re-established after the statement at line " +
                    $"{plan.Markers[position].Child.StartLine}; a retry re-runs only the rolled-back statement."
                : "Paused inside a boosted region before any statement completed; the cursor stays on the node.");
            return new StepOutcome(StepDisposition.EngineAttention,
                new ErrorContextValues(ex.Number, 0, 1, controlNode.Span.StartLine, null, ex.Message));
        }

        // Narrow blame via the boosted batch's line map when attributable; otherwise the
        // batch node keeps the blame.
        var blamed = controlNode;
        // Blame is narrowed only for errors raised in the batch text itself: a procedure error's
        // line number belongs to the module, not to the region. The batch line is shifted to a
        // source line by the region's start line minus the statement's batch line; for example,
        // start line 40, error line 12 and statement line 3 give line 49 to look up.
        if (ex.Procedure == null && ex.LineNumber > 0 &&
            plan.LineMap.TryGetValue(controlNode.Span.StartLine + ex.LineNumber - batch.StatementLine, out var mapped))
            blamed = mapped;
        // The extra message is added only when some statement of the region had completed.
        if (position >= 0)
            messages.Add(
                $"The boosted region died mid-flight: variable state reflects the last completed " +
                $"statement (line {plan.Markers[position].Child.StartLine}).");
        // A typed exception carries no secondary error/line context: construct the values explicitly and route.
        ErrorContextValues ctx = new(ex.Number, ex.SeverityClass, 1,
            ex.Procedure != null && ex.LineNumber > 0 ? ex.LineNumber : blamed.Span.StartLine,
            SynthesizeProcedure(ex.Procedure, frame.Module), ex.Message);
        // The blamed node is the mapped statement when one was found, else the control node.
        return await PerformRouteAsync(ctx, blamed, 0, false, messages, true).ConfigureAwait(false);
    }

    private async Task<StepOutcome> HandleBoostedBatchRowsAsync(
        ComposedBatch batch, BoostPlan plan, int seq, List<string> messages, List<ResultSet> resultSets,
        CancellationToken cancellationToken)
    {
        var controlNode = plan.ControlNode;
        var frame = CurrentFrame;
        BatchResult result;
        try { result = await ExecuteAndTraceAsync(batch, cancellationToken).ConfigureAwait(false); }
        catch (StatementExecutionException sx)
        {
            return await HandleBoostedBatchDeathAsync(sx, batch, plan, seq, messages).ConfigureAwait(false);
        }
        catch (OperationCanceledException oc)
        {
            // a cancelled batch takes the boosted death handling as a user termination
            return await HandleBoostedBatchDeathAsync(
                new StatementExecutionException(
                    "Operation cancelled by user.", 11, 0, oc),
                batch, plan, seq, messages).ConfigureAwait(false);
        }
        // Variable values from the control row replace the frame snapshot before any error check,
        // so later handling sees the last values the batch reported.
        var (cr, extraSets, values) = ControlRowParser.Parse(result, frame.Variables.Count);
        if (values != null) frame.Snapshot = values.ToArray();
        // A trailing batch error on a transaction that is not doomed is handled as a batch death.
        var trailingErr = result.TrailingErrors is { Count: > 0 } te && cr.XactState != -1 ? te[0] : null;
        if (trailingErr != null)
        {
            return await HandleBoostedBatchDeathAsync(
                new StatementExecutionException(trailingErr.Message, trailingErr.SeverityClass, trailingErr.Number),
                batch, plan, seq, messages).ConfigureAwait(false);
        }
        // Extra result sets and messages are kept only after no trailing error diverted the batch
        // to death handling.
        resultSets.AddRange(extraSets);
        messages.AddRange(result.Messages);
        await ObserveControlRowAsync(cr, controlNode, messages).ConfigureAwait(false);
        // On success the whole control subtree is marked complete and the step settles normally.
        if (cr.Ok)
        {
            _shadows.ObserveSuccess(cr, true);
            frame.Cursor.CompleteSubtree();
            ReconcileErrorContexts();
            var completed = await SettleCompletionAsync(messages).ConfigureAwait(false);
            _trace.Event("boost.complete",
                $"seq={seq} line={controlNode.Span.StartLine} rc={cr.Rc?.ToString() ?? "null"}");
            return completed;
        }

        _shadows.ObserveBoostFaultScopeIdentity(cr.ScopeIdentity);
        ErrorContextValues ctx = BuildErrorContextValues(cr, batch, controlNode, frame.Module);
        StatementUnit? su = null;
        // Only errors raised outside a procedure are mapped, using the control row's line as the
        // LineMap key.
        if (ctx.Procedure == null && ctx.Line is { } ce &&
            plan.LineMap.TryGetValue(ce, out var mapped))
            su = mapped;
        if (su != null)
        {
            _trace.Event("boost.fault",
                $"seq={seq} err={ctx.Number} line={ctx.Line} su=L{su.Span.StartLine}/{su.SubKind}");
            frame.Cursor.JumpTo(su);
            ReconcileErrorContexts();
            StepOutcome outcome;
            // With BreakOnAllErrors the fault is pended at the mapped statement instead of being
            // routed; otherwise a THROW statement is routed with its throw flag set.
            if (BreakOnAllErrors) outcome = PendFault(ctx, su, cr.XactState);
            else
                outcome = await PerformRouteAsync(ctx, su, cr.XactState,
                    su.SubKind == SuSubKind.Throw, messages).ConfigureAwait(false);
            if (outcome.Disposition == StepDisposition.UnhandledContinued)
                _trace.Event("boost.reenter",
                    $"seq={seq} resumed=L{frame.Cursor.Current?.Span.StartLine.ToString() ?? "frame-end"}");
            return outcome;
        }
        // A doomed transaction cannot be replayed statement by statement, so the unmapped fault is
        // routed from the control node.
        if (cr.XactState == -1)
        {
            // Doomed and unattributed: the batch node keeps the blame.
            _trace.Event("boost.fault", $"seq={seq} err={ctx.Number} module={ctx.Procedure} mapped=none doomed");
            return await PerformRouteAsync(ctx, controlNode, cr.XactState, false, messages).ConfigureAwait(false);
        }

        // Unattributed and not doomed: re-establish the position and re-execute interpreted.
        var position = await RecoverBoostPositionAsync(plan, seq).ConfigureAwait(false);
        if (position >= 0)
        {
            frame.Cursor.ResumeAfter(plan.Markers[position].Child);
            ReconcileErrorContexts();
        }
        _trace.Event("boost.fault",
            $"seq={seq} err={ctx.Number} module={ctx.Procedure ?? "?"} mapped=none pos={position} → interpreted re-execution");
        return StepOutcome.Performed;
    }
}
