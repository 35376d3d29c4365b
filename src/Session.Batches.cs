/*
 * Runs the debuggee's statements as composed batches and turns the replies into step outcomes. A
 * batch's control row reports success or error, the transaction state and a snapshot of the
 * frame's variables. A failure, whether thrown by the executor or reported by the row, goes
 * through FaultAsync, which either parks it or hands it to the error router. The transaction
 * observer keeps the doomed, detached and last-trancount state that later compositions use to redo
 * the transaction and recreate tables. Settling a step flushes one-time notes and chooses between
 * performed, return-stop, batch-completed and completed.
 */
namespace TsqlDbg.Core.Sessions;

public sealed partial class Session
{
    private Task<BatchResult> ExecuteAndTraceAsync(ComposedBatch batch, CancellationToken cancellationToken) =>
        ExecuteAndTraceAsync(batch.Text, batch.Parameters, cancellationToken);

    private void TraceBatchResult(BatchResult result) => _trace.Event("batch.result",
        $"sets={result.ResultSets.Count} messages={result.Messages.Count} errors={string.Join(",", result.TrailingErrors.Select(e => e.Number))}");

    /// <summary>
    /// While the transaction is doomed, the composition carries the saved transaction count and the
    /// DDL that recreates every shadow and temp table.
    /// </summary>
    private BatchComposition DebuggeeComposition(Frame frame) => new()
    {
        XactAbortOn = frame.XactAbortOn, RowCount = _runtimeOptions.RowCount,
        RedoomTrancount = _doomed ? _doomTrancount : null, HealthyPrefixDdl = _doomed ? CollectHealingDdl() : null,
    };

    private ComposedBatch ComposeDebuggeeBatch(Func<DebuggeeStatement> build)
    {
        var statement = build();
        // A statement may bring its own composition; otherwise the current frame's default is
        // used.
        return ComposedBatchBuilder.BuildForStep(CurrentFrame, _rewriteEngine, _rewriteContext, statement.Sql, _shadows, statement.Composition ?? DebuggeeComposition(CurrentFrame));
    }

    /// <summary>
    /// Shadow entries come first, then temp entries; each temp entry drops its table and reruns its
    /// registered CREATE.
    /// </summary>
    private string CollectHealingDdl() => string.Join(" ", _shadows.HealingDdl().Concat(_tempNameScope.HealingDdl()));

    /// <summary>
    /// Appends the user's result sets and messages to the caller's lists, then returns null on
    /// success or the fault outcome on failure.
    /// </summary>
    private async Task<StepOutcome?> RunDebuggeeBatchAsync(ComposedBatch batch, StatementUnit unit, List<ResultSet> sets, List<string> messages, CancellationToken cancellationToken)
    {
        var run = await RunFaultableBatchAsync(batch, unit, cancellationToken).ConfigureAwait(false);
        sets.AddRange(run.UserSets);
        messages.AddRange(run.Messages);
        return run.Outcome;
    }

    // Without TRY, the errors the batch did not catch come back as the callee's native messages.
    private Task<StepOutcome?> RunOracleFreeExecBatchAsync(ComposedBatch batch, StatementUnit unit, List<ResultSet> sets, List<string> messages, CancellationToken cancellationToken) =>
        RunDebuggeeBatchAsync(batch, unit, sets, messages, cancellationToken);

    /// <summary>
    /// A fault can come two ways: the executor throws StatementExecutionException, or a control row
    /// reports failure.
    /// </summary>
    private async Task<FaultableRun> RunFaultableBatchAsync(ComposedBatch batch, StatementUnit unit, CancellationToken cancellationToken)
    {
        var frame = CurrentFrame;
        var messages = new List<string>();
        BatchResult result;
        try
        {
            result = await ExecuteAndTraceAsync(batch, cancellationToken).ConfigureAwait(false);
        }
        catch (StatementExecutionException ex)
        {
            // Builds a failed control row from the exception's fields so both paths share
            // BuildErrorContextValues; this path routes the error with transaction state 1.
            var failed = new ControlRow(false, null, null, ex.Number, ex.SeverityClass, ex.State, ex.LineNumber, ex.Procedure, ex.Message, null, null, new Dictionary<int, DisplayValue>(), null);
            return new(await FaultAsync(BuildErrorContextValues(failed, batch, unit, frame.Module), unit, 1, messages).ConfigureAwait(false), failed, [], messages);
        }
        // The control row has one variable column per frame slot; when a snapshot is present, it
        // replaces the frame's stored values.
        var (row, userSets, snapshot) = ControlRowParser.Parse(result, frame.Variables.Count);
        if (snapshot != null) frame.Snapshot = snapshot.ToArray();
        messages.AddRange(result.Messages);
        // 3998 is expected: SQL Server rolls a doomed transaction back at the end of the batch.
        messages.AddRange(result.TrailingErrors.Where(e => e.Number != 3998).Select(e => NativeMessage(new(e.Number, e.SeverityClass, e.State, e.LineNumber, e.Procedure, e.Message))));
        // The transaction is observed before any routing, so the armed-TRY test sees the cursors
        // as they were when the statement ran.
        await ObserveControlRowAsync(row, unit, messages).ConfigureAwait(false);
        if (row.Ok) _shadows.ObserveSuccess(row, false);
        var outcome = row.Ok ? null : await FaultAsync(BuildErrorContextValues(row, batch, unit, frame.Module), unit, row.XactState, messages).ConfigureAwait(false);
        // outcome is null on success; the null-forgiving operator only quiets the nullable type.
        return new(outcome!, row, userSets, messages);
    }

    /// <summary>
    /// The shadow registry sees every error number first. The fault is then either parked for the
    /// user when breaking on all errors, or routed at once, with a THROW statement routed as a
    /// rethrow.
    /// </summary>
    private async Task<StepOutcome> FaultAsync(ErrorContextValues values, StatementUnit unit, int xactState, List<string> messages)
    {
        _shadows.ObserveError(values.Number);
        return BreakOnAllErrors ? PendFault(values, unit, xactState)
            : await PerformRouteAsync(values, unit, xactState, unit.SubKind == SuSubKind.Throw, messages).ConfigureAwait(false);
    }

    // A doomed transaction rolls back at the end of the batch; while a TRY of the script is armed, its CATCH still runs in it.
    private Task ObserveControlRowAsync(ControlRow row, StatementUnit? unit, List<string> messages)
    {
        // An Xact of -1 counts as doomed only if the session is already doomed or some frame has
        // an armed TRY; otherwise it is treated like a transaction count of 0.
        var doomed = row.Xact == -1 && (_doomed || AnyArmedTryExists());
        if (doomed) _doomTrancount = row.Trancount ?? 1;
        var trancount = row.Xact == -1 ? 0 : row.Trancount;
        // Example: the last observed count is 1 and this row reports 0 outside a doom, so the
        // safety transaction is gone; _detached makes the warning appear only once.
        if (!doomed && trancount == 0 && _lastObservedTrancount > 0 && !_detached)
        {
            _detached = true;
            messages.Add($"The script ended the debugger's safety transaction at line {unit?.Span.StartLine}: what it changes from here is not rolled back at teardown.");
        }
        // The doom persists across rows whose Xact is null and clears on any row that reports a
        // state other than -1.
        _doomed = doomed || _doomed && row.Xact == null;
        // Skipped while doomed, so a doomed row's count is never recorded as the last observed
        // one.
        if (!doomed && trancount != null) _lastObservedTrancount = trancount.Value;
        return Task.CompletedTask;
    }

    private static int ExtractScalarColumn(IReadOnlyList<ResultSet> sets, ComposedBatch batch) =>
        sets.LastOrDefault(s => s.Columns is ["p", ..])?.Rows.FirstOrDefault()?[0] is { } value ? Convert.ToInt32(value) : 0;

    private Task<StepOutcome> AdvanceAndSettleAsync(AdvanceSignal signal, List<string> messages)
    {
        // The cursor advances first, then error contexts whose CATCH the cursor has left are
        // dropped, and only after that is completion decided.
        CurrentFrame.Cursor.Advance(signal);
        ReconcileErrorContexts();
        return SettleCompletionAsync(messages);
    }

    private Task<StepOutcome> SettleCompletionAsync(List<string> messages)
    {
        messages.AddRange(_pendingNotes);
        _pendingNotes.Clear();
        // A completed cursor in a callee frame stops for the return; only the bottom frame can
        // complete the script or end a batch.
        _pendingReturnStop = CurrentFrame.Cursor.IsCompleted && _frames.Count > 1;
        return Task.FromResult(!CurrentFrame.Cursor.IsCompleted ? StepOutcome.Performed : new StepOutcome(
            _pendingReturnStop ? StepDisposition.ReturnStop : AtBatchBoundary ? StepDisposition.BatchCompleted : StepDisposition.Completed));
    }

    private void NoteOnce(string key, string note)
    {
        // The key set lets each note appear once per session; notes wait in the pending list until
        // the next settle moves them into a step's messages.
        if (_notesGiven.Add(key)) _pendingNotes.Add(note);
    }

    private void NoteNoCountOnce() => NoteOnce("nocount", "SET NOCOUNT changes nothing the debugger shows: row counts come from its control row.");

    private void NoteUntrackedOptionsOnce()
    {
        if (_runtimeOptions.HasUntracked) NoteOnce("options", "SET options other than XACT_ABORT, NOCOUNT, ANSI_NULLS, QUOTED_IDENTIFIER and ROWCOUNT stay on the connection untracked.");
    }

    // Temp tables and table variables have no triggers.
    private async Task NoteDmlTriggersOnceAsync(string table, CancellationToken cancellationToken)
    {
        // Names starting with # or @ are skipped, and any other table is queried at most once
        // because its name joins the same key set as the notes.
        if (table[0] is '#' or '@' || !_notesGiven.Add(table)) return;
        var result = await ExecuteAndTraceAsync("SELECT OBJECTPROPERTY(OBJECT_ID(@t), 'HasAfterTrigger'), OBJECTPROPERTY(OBJECT_ID(@t), 'HasInsteadOfTrigger');",
            [new BatchParameter("@t", table)], cancellationToken).ConfigureAwait(false);
        // The note is added when either property returns 1; null values, such as for an object
        // that cannot be found, are ignored.
        if (result.ResultSets.FirstOrDefault()?.Rows.FirstOrDefault() is { } row && row.Any(v => v != null && Convert.ToInt32(v) == 1))
            _pendingNotes.Add($"{table} has DML triggers: they run on the server, and the debugger does not step into them.");
    }

    /// <summary>
    /// Collects the fragment's tokens that are #temp names or names of the current frame's shadowed
    /// table variables, once each and ignoring case; a null fragment, or one with no such tokens,
    /// gives an empty string.
    /// </summary>
    private string TablesTouched(TSqlFragment? fragment) => fragment == null ? "" : string.Join(", ",
        Enumerable.Range(fragment.FirstTokenIndex, fragment.LastTokenIndex - fragment.FirstTokenIndex + 1).Select(i => fragment.ScriptTokenStream[i].Text.Trim('[', ']'))
            .Where(t => t.StartsWith('#') || _shadows.ForFrame(CurrentFrame.Ordinal).Any(s => EqualsAnyIgnoreCase(s.Name, t))).Distinct(StringComparer.OrdinalIgnoreCase));

    // While doomed, a statement on temps or table variables stops once: the rollback emptied them.
    private StepOutcome? PreflightDoomedTempStop(StatementUnit unit, List<string> messages)
    {
        // For IF and WHILE only the predicate is checked; because the last stopped unit is
        // remembered, a unit stops at most once in a row.
        var tables = _doomed && unit != _doomedStopUnit ? TablesTouched(unit.Fragment switch { IfStatement s => s.Predicate, WhileStatement s => s.Predicate, var f => f }) : "";
        if (tables.Length == 0) return null;
        _doomedStopUnit = unit;
        messages.Add($"The rows of {tables} were lost when the doomed transaction rolled back; they are rebuilt empty: step again to run line {unit.Span.StartLine} on them.");
        // Returning an outcome here ends the step; the next step on the same unit passes the check
        // and runs.
        return new StepOutcome(StepDisposition.EngineAttention);
    }

    private void NoteDoomedTempInitializer(string name, List<string> messages)
    {
        // Finds the declaration of this name in the action the cursor is about to run, and checks
        // that declaration's initializer source for tables the rollback emptied.
        var tables = _doomed ? TablesTouched((CurrentFrame.Cursor.Peek() as InterpreterAction.DeclareVariables)?.Declarations.First(d => d.Name == name).Source) : "";
        if (tables.Length > 0) messages.Add($"{name} reads {tables}, which the doomed transaction's rollback emptied.");
    }

    private void RecordRegistryEffects(StatementUnit unit, Frame frame)
    {
        // A CREATE TABLE of a #name is registered with its rewritten DDL, which already carries
        // the frame-suffixed name, so healing can recreate it.
        if (unit.Fragment is CreateTableStatement { SchemaObjectName.BaseIdentifier.Value: ['#', ..] name })
            _tempNameScope.Register(name, _rewriteEngine.Rewrite(unit.Sql, _rewriteContext));
        // Every object of a DROP TABLE is unregistered by its base name; any other statement gives
        // an empty list.
        foreach (var table in (unit.Fragment as DropTableStatement)?.Objects ?? []) _tempNameScope.Unregister(table.BaseIdentifier.Value);
    }

    private async Task<int?> ResolveRowCountValueAsync(Frame frame, ScalarExpression operand, StatementUnit unit, CancellationToken cancellationToken)
    {
        // Evaluates the ROWCOUNT operand as a plain scalar capture inside a debuggee batch; a
        // failed row or a null value gives null.
        var batch = ComposeDebuggeeBatch(() => InterpreterValueCapture.BuildScalarCapture(operand, ScalarCaptureClass.Plain));
        var (row, sets, _) = ControlRowParser.Parse(await ExecuteAndTraceAsync(batch, cancellationToken).ConfigureAwait(false), frame.Variables.Count);
        return row.Ok && sets.FirstOrDefault()?.Rows[0][0] is { } value ? Convert.ToInt32(value) : null;
    }

    // CREATE/ALTER of a module goes as its own batch, unrewritten.
    private async Task<(IReadOnlyList<ResultSet> Sets, IReadOnlyList<string> Messages)> ExecuteModuleDdlAsync(StatementUnit unit, CancellationToken cancellationToken)
    {
        var messages = new List<string>();
        try
        {
            messages.AddRange((await ExecuteAndTraceAsync(unit.Sql, cancellationToken).ConfigureAwait(false)).Messages);
            LastStep = await AdvanceAndSettleAsync(AdvanceSignal.Normal, messages).ConfigureAwait(false);
        }
        catch (StatementExecutionException ex)
        {
            LastStep = await FaultAsync(new(ex.Number, ex.SeverityClass, ex.State, unit.Span.StartLine + Math.Max(ex.LineNumber - 1, 0), ex.Procedure, ex.Message),
                unit, 1, messages).ConfigureAwait(false);
        }
        // No result sets come back from module DDL; the step's outcome is stored in LastStep.
        return ([], messages);
    }
}
