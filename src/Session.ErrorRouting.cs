/*
 * Turns server error reports into error contexts and routes them. An error either finds the
 * innermost enclosing TRY, in which case the frames above the handler are popped and its cursor
 * enters the CATCH, or it prints as a native message and, when it must, ends the batch by
 * unwinding to the bottom frame. An error context lives until its frame's cursor leaves the CATCH,
 * and the newest one becomes the rewrite context's error values.
 */
namespace TsqlDbg.Core.Sessions;

public sealed partial class Session
{
    // A batch error on batch line L is on source line StartLine + L - StatementLine.
    private ErrorContextValues BuildErrorContextValues(ControlRow row, ComposedBatch batch, StatementUnit unit, ModuleIdentity module) =>
        new(row.ErrNumber, row.ErrSeverity, row.ErrState ?? 1, row.ErrProcedure != null ? row.ErrLine : unit.Span.StartLine + row.ErrLine - batch.StatementLine,
            SynthesizeProcedure(row.ErrProcedure, module), row.ErrMessage ?? "");

    /// <summary>
    /// Falls back to the debugged module's name when it has a schema; a script module has none, so
    /// script errors carry no procedure.
    /// </summary>
    private static string? SynthesizeProcedure(string? serverProcedure, ModuleIdentity module) =>
        serverProcedure ?? (module.Schema != null ? module.ToString() : null);

    private static string NativeMessage(ErrorContextValues values) =>
        $"Msg {values.Number}, Level {values.Severity}, State {values.State}" + (values.Procedure != null ? ", Procedure " + values.Procedure : "")
        + (values.Line != null ? $", Line {values.Line}" : "") + "\n" + values.Message;

    private bool AnyArmedTryExists() => _frames.Any(f => f.Cursor.InArmedTry);

    private StepOutcome PendFault(ErrorContextValues values, StatementUnit unit, int xactState)
    {
        // Only one fault can be pending; a later one replaces it.
        _pendingFault = (values, unit, xactState);
        return new StepOutcome(StepDisposition.FaultPending, values);
    }

    // An error context ends when the cursor of its frame leaves the CATCH part.
    private void ReconcileErrorContexts()
    {
        // A context also ends once its frame has been popped.
        _errorContexts.RemoveAll(c => c.FrameOrdinal >= _frames.Count || !_frames[c.FrameOrdinal].Cursor.InCatch(c.Region));
        // The newest surviving context, or null if none is left, supplies the rewrite context's
        // error values.
        _rewriteContext.Error = _errorContexts.LastOrDefault()?.Values;
    }

    // With no TRY around the unit or a caller's call site, the error prints as natively and aborts the batch or goes on.
    private async Task<StepOutcome> PerformRouteAsync(ErrorContextValues values, StatementUnit unit, int xactState, bool rethrow, List<string> messages, bool boosted = false)
    {
        _trace.Event("route", $"error {values.Number} line {values.Line} xact {xactState}");
        var handler = ErrorRouter.FindHandler(_frames, unit);
        if (handler is var (ordinal, region))
        {
            while (_frames.Count - 1 > ordinal) await PopFrameAsync().ConfigureAwait(false);
            _errorContexts.Add(new ErrorContext(values, ordinal, region));
            CurrentFrame.Cursor.EnterCatch(region);
        }
        else
        {
            messages.Add(NativeMessage(values));
            // Terminates on a rethrow, on XACT_ABORT in the current frame, or on severity 20 or
            // above; any other unhandled error lets execution go on after the failing statement.
            if (rethrow || CurrentFrame.XactAbortOn || values.Severity >= 20)
            {
                while (_frames.Count > 1) await PopFrameAsync().ConfigureAwait(false);
                _pendingReturnStop = false;
                // In script mode with batches still left, the next batch is queued; otherwise the
                // session is marked broken.
                if (_options.Mode == LaunchMode.Script && _batchIndex < _batches!.Count - 1) _pendingBatchAdvance = true;
                else _broken = true;
                return new StepOutcome(StepDisposition.UnhandledTerminated, values);
            }
            // A boosted route leaves the cursor where it is.
            if (!boosted) CurrentFrame.Cursor.ResumeAfter(unit.Fragment);
        }
        ReconcileErrorContexts();
        var settled = await SettleCompletionAsync(messages).ConfigureAwait(false);
        // A settle that ended the frame or batch takes precedence over Caught or
        // UnhandledContinued.
        return new StepOutcome(settled.Disposition != StepDisposition.Performed ? settled.Disposition
            : handler != null ? StepDisposition.Caught : StepDisposition.UnhandledContinued, values);
    }
}
