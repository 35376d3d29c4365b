/*
 * StepAsync advances the debugger by one interpreter action and returns the user-visible result
 * sets and messages that the step produced. After checking that the session can step, it deals
 * with queued work first, in this order: a batch boundary or pending advance, a parked return
 * stop, a pending fault, then a step-into attempt. Only then does it dispatch on the cursor's next
 * action. Most action cases share one pattern: compose a debuggee batch, run the doomed-temp
 * pre-check, run the batch, and on success call AdvanceAndSettleAsync, whose result becomes
 * LastStep. Shared state read or consumed here includes _pendingFault, _pendingReturnStop,
 * _errorContexts, _doomed and the current frame's flags.
 */
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using TsqlDbg.Core.Batches;
using TsqlDbg.Core.DebuggeeConnection;
using TsqlDbg.Core.Execution;
using TsqlDbg.Core.Interpreter;
using TsqlDbg.Core.Recorder;
using TsqlDbg.Core.Routing;
using TsqlDbg.Core.Settings;
using TsqlDbg.Core.Shadows;
using TsqlDbg.Core.Source;
namespace TsqlDbg.Core.Sessions;
public sealed partial class Session
{
/// <summary>
/// Except for the module DDL case, which returns whatever ExecuteModuleDdlAsync yields, every
/// non-throwing path in this method assigns LastStep before returning. A step that faults returns
/// without advancing the cursor past the faulting unit.
/// </summary>
public async Task<(IReadOnlyList<ResultSet> Sets, IReadOnlyList<string> Messages)> StepAsync(
        StepKind kind, CancellationToken cancellationToken)
    {
        // The guards run in a fixed order: initialization first, then the terminal fault, then
        // completion. An uninitialized session therefore reports that problem even if it would
        // also count as completed.
        if (!_initialized || _frames == null) throw new InvalidOperationException(
            "Session.InitializeAsync must complete before stepping.");
        if (_broken) throw new InvalidOperationException(
            "The frame has faulted terminally (unhandled) — only inspection and teardown remain.");
        if (IsCompleted) throw new InvalidOperationException("Cursor is completed; nothing to step.");

        // At a batch boundary (or with a pending advance) the step only moves on to the
        // next batch; every step kind behaves the same here.
        if (AtBatchBoundary || _pendingBatchAdvance)
        {
            var boundaryMessages = new List<string>();
            // CancellationToken.None is passed, so the caller's token cannot interrupt the move to
            // the next batch once it has started.
            await AdvanceToNextBatchAsync(boundaryMessages, CancellationToken.None).ConfigureAwait(false);
            // The outcome is BatchCompleted whatever the step kind, and a boundary step never
            // returns result sets.
            LastStep = new StepOutcome(StepDisposition.BatchCompleted);
            return (Array.Empty<ResultSet>(), boundaryMessages);
        }

        // A parked return stop is consumed as this step's outcome.
        if (_pendingReturnStop)
        {
            var rm = new List<string>();
            // Consuming the parked stop produces the outcome without touching the cursor's next
            // action.
            LastStep = await ConsumeReturnStopAsync(rm).ConfigureAwait(false);
            return (Array.Empty<ResultSet>(), rm);
        }

        // The frame and cursor are captured once and used by every case below, so a case that
        // pushes or pops frames still uses the frame that was current at the start.
        var frame = CurrentFrame;
        var cursor = frame.Cursor;
        if (_pendingFault != null)
        {
            var fault = _pendingFault.Value;
            // The fault is cleared before routing, so it is consumed once even if
            // PerformRouteAsync throws.
            _pendingFault = null;
            var routeMessages = new List<string>();
            // The route is marked as a rethrow only when the faulting unit is itself a THROW. Any
            // other faulting statement is routed as an ordinary error.
            LastStep = await PerformRouteAsync(
                fault.values, fault.unit, fault.xactState,
                rethrow: fault.unit.SubKind == SuSubKind.Throw,
                routeMessages).ConfigureAwait(false);
            return (Array.Empty<ResultSet>(), routeMessages);
        }
        // Step-into on a candidate EXECUTE tries to enter the callee; otherwise the step
        // falls through to the ordinary handling below.
        if (kind == StepKind.Into && !IsCompleted
            && cursor.Peek() is InterpreterAction.ExecuteUnit intoEu
            && IsStepIntoCandidate(intoEu.Unit))
        {
            var intoMessages = new List<string>();
            // A null outcome means the callee was not entered.
            var intoOutcome = await TryStepIntoAsync(
                intoEu.Unit, intoMessages, cancellationToken).ConfigureAwait(false);
            // A non-null outcome ends the step; messages from an attempt that produced no
            // outcome are put in front of an ordinary step-over.
            if (intoOutcome != null)
            {
                LastStep = intoOutcome;
                return (Array.Empty<ResultSet>(), intoMessages);
            }
            // If the attempt produced neither an outcome nor messages, control falls to the switch
            // below with kind still Into, and that behaves like a step-over.
            if (intoMessages.Count > 0)
            {
                // The recursive call passes Over, so it cannot take the step-into branch again and
                // recursion goes at most one level deep. It also re-runs all the guards and
                // pending-state checks.
                var combined = await StepAsync(StepKind.Over, cancellationToken).ConfigureAwait(false);
                return (combined.Sets, intoMessages.Concat(combined.Messages).ToList());
            }
        }
        switch (cursor.Peek())
        {
            case InterpreterAction.DeclareVariables declare:
            {
                // Each initializer runs as its own debuggee batch before the cursor advances.
                var declareSets = new List<ResultSet>();
                var declareMessages = new List<string>();
                // Declarations are processed in order, and those without an initializer are
                // skipped. The first initializer that faults ends the step before the cursor
                // advances, so later initializers in the same DECLARE do not run.
                foreach (var variable in declare.Declarations)
                {
                    if (variable.InitializerSql == null) continue;
                    var initBatch = ComposeDebuggeeBatch(
                        () => InterpreterValueCapture.BuildSourcedDeclaration(
                            variable.Name, new Syntax.SourcedDeclarationInitializer(
                                variable.InitializerSql, DeclarationInitializerKind.Scalar)));
                    // The doomed-temp note is added to the messages before the initializer batch
                    // runs, so it appears ahead of any messages from that batch.
                    NoteDoomedTempInitializer(variable.Name, declareMessages);
                    var faulted = await RunDebuggeeBatchAsync(
                        initBatch, declare.Unit, declareSets, declareMessages,
                        cancellationToken).ConfigureAwait(false);
                    if (faulted != null) { LastStep = faulted; return (declareSets, declareMessages); }
                }
                // The cursor advances only after every initializer has succeeded.
                LastStep = await AdvanceAndSettleAsync(
                    AdvanceSignal.Normal, declareMessages).ConfigureAwait(false);
                return (declareSets, declareMessages);
            }

            // A table-variable declaration runs no debuggee batch of its own; the step only
            // advances the cursor.
            case InterpreterAction.TableVarDeclare:
            {
                var messages = new List<string>();
                LastStep = await AdvanceAndSettleAsync(AdvanceSignal.Normal, messages).ConfigureAwait(false);
                return (Array.Empty<ResultSet>(), messages);
            }

            // This guarded case must come before the general ExecuteUnit case, or module DDL would
            // be handled as an ordinary statement.
            case InterpreterAction.ExecuteUnit exec when exec.Unit.SubKind == SuSubKind.ModuleDdl:
                // CREATE/ALTER of a module is handled by its own path.
                return await ExecuteModuleDdlAsync(exec.Unit, cancellationToken).ConfigureAwait(false);

            case InterpreterAction.ExecuteUnit execute:
            {
                var userSets = new List<ResultSet>();
                var messages = new List<string>();
                // A result-returning statement under a capture target composes plain, never
                // oracle-free.
                var capturing = frame.CaptureTargetSql != null
                    && ResultCaptureClassifier.IsResultReturning(execute.Unit.Fragment);
                // The oracle-free path needs all four conditions: an Execute subkind, no doomed
                // state, no armed TRY, and no capture. For example, a SELECT while the frame has a
                // capture target sets capturing to true, so the statement composes plain.
                var oracleFree = execute.Unit.SubKind == SuSubKind.Execute && !_doomed
                    && !AnyArmedTryExists() && !capturing;
                // ResetRowCountAfterStatement is true only for a SET ROWCOUNT statement. The
                // capture target is passed only when this statement's results are actually being
                // captured.
                var baseComposition = DebuggeeComposition(frame) with
                {
                    ResetRowCountAfterStatement = execute.Unit.Fragment is SetRowCountStatement,
                    CaptureTargetSql = capturing ? frame.CaptureTargetSql : null
                };
                var composition = oracleFree ? baseComposition with { OracleFree = true } : baseComposition;
                // A SET that assigns a cursor definition is composed as a cursor value probe.
                // Every other statement uses the ordinary value capture built with the composition
                // above.
                var batch = execute.Unit.Fragment is SetVariableStatement
                    { CursorDefinition: not null }
                    ? ComposeDebuggeeBatch(() => InterpreterValueCapture.BuildCursorValueProbe(execute.Unit))
                    : ComposeDebuggeeBatch(() =>
                        InterpreterValueCapture.BuildValueCapture(execute.Unit, composition));

                // Pre-check: a doomed step stops here and the debuggee batch does not run.
                var doomedStop = PreflightDoomedTempStop(execute.Unit, messages);
                // A stop from the pre-check returns before any batch runs, so the SET, row-count,
                // trigger and registry handling below is skipped as well.
                if (doomedStop != null)
                {
                    LastStep = doomedStop;
                    return (userSets, messages);
                }

                if (oracleFree)
                {
                    var oraOutcome = await RunOracleFreeExecBatchAsync(
                        batch, execute.Unit, userSets, messages, cancellationToken)
                        .ConfigureAwait(false);
                    // A null outcome from the oracle-free run means success, and the step carries
                    // on to the same post-processing as the ordinary path.
                    if (oraOutcome != null)
                    {
                        LastStep = oraOutcome;
                        return (userSets, messages);
                    }
                }
                else
                {
                    var faulted = await RunDebuggeeBatchAsync(
                        batch, execute.Unit, userSets, messages, cancellationToken).ConfigureAwait(false);
                    if (faulted != null) { LastStep = faulted; return (userSets, messages); }
                }

                // SET XACT_ABORT updates the frame's flag.
                if (execute.Unit.Fragment is PredicateSetStatement set)
                {
                    // IsOn applies to every option flag named in the statement. This code runs
                    // only after the batch succeeded, so a failed SET never changes the frame's
                    // flags.
                    var options = set.Options;
                    bool isOn = set.IsOn;
                    if ((options & SetOptions.XactAbort) != 0)
                        frame.XactAbortOn = isOn;
                    // ANSI_NULLS / QUOTED_IDENTIFIER in the script's own connection (not in an
                    // inlined object body) update the frame's SET environment for subsequent steps.
                    if (_options.Mode == LaunchMode.Script && frame.CallSite == null
                        && (options & (SetOptions.AnsiNulls | SetOptions.QuotedIdentifier)) != 0)
                        frame.SetEnv = new SetOptionEnvironment(
                            (options & SetOptions.QuotedIdentifier) != 0 ? isOn
                                : frame.SetEnv.QuotedIdentifier,
                            (options & SetOptions.AnsiNulls) != 0 ? isOn
                                : frame.SetEnv.AnsiNulls);
                    // SET NOCOUNT in either direction arms the one-time note.
                    if ((options & SetOptions.NoCount) != 0) NoteNoCountOnce();
                }
                // Executed SET options are recorded and arm the one-time untracked-options note.
                if (execute.Unit.SubKind == SuSubKind.SetOption)
                {
                    // Recording happens for every SetOption unit, including SET ROWCOUNT, before
                    // any operand is resolved.
                    _runtimeOptions.RecordExecuted(execute.Unit.Fragment);
                    NoteUntrackedOptionsOnce();
                    // SET ROWCOUNT with a non-literal operand is resolved to its runtime value.
                    if (execute.Unit.Fragment is SetRowCountStatement srcOp
                        && srcOp.NumberRows is not null and not Literal)
                    {
                        // A literal operand needs no resolution. A non-literal one is evaluated at
                        // runtime, and a null result leaves the recorded row count unchanged.
                        var operandValue = await ResolveRowCountValueAsync(
                            frame, srcOp.NumberRows, execute.Unit, cancellationToken)
                            .ConfigureAwait(false);
                        if (operandValue != null)
                            _runtimeOptions.SetRowCount(operandValue);
                    }
                }
                // DML on a table arms the trigger note once.
                var dmlTarget = DmlTargetClassifier.TryGetTargetTableName(execute.Unit.Fragment);
                if (dmlTarget != null) await NoteDmlTriggersOnceAsync(dmlTarget, cancellationToken).ConfigureAwait(false);
                // Registry effects are recorded for the frame before the cursor advances, after
                // the batch has succeeded.
                RecordRegistryEffects(execute.Unit, frame);
                LastStep = await AdvanceAndSettleAsync(
                    AdvanceSignal.Normal, messages).ConfigureAwait(false);
                return (userSets, messages);
            }

            case InterpreterAction.EvaluatePredicate evaluate:
            {
                var batch = ComposeDebuggeeBatch(
                    () => InterpreterValueCapture.BuildValueCapture(
                        evaluate.Unit, DebuggeeComposition(frame)));
                // Pre-check: a doomed predicate stops here and the batch does not run.
                var predMessages = new List<string>();
                var doomedStatement = PreflightDoomedTempStop(evaluate.Unit, predMessages);
                if (doomedStatement != null)
                {
                    LastStep = doomedStatement;
                    return (Array.Empty<ResultSet>(), predMessages);
                }
                // RunFaultableBatchAsync returns the outcome, the user sets and the messages
                // together. A non-null outcome means the batch faulted.
                var faulted = await RunFaultableBatchAsync(batch, evaluate.Unit, cancellationToken).ConfigureAwait(false);
                if (faulted.Outcome != null)
                {
                    // A predicate fault ends the step with its outcome.
                    LastStep = faulted.Outcome;
                    return (faulted.UserSets, faulted.Messages);
                }
                // The shadows observe the evaluation only when it completed without a fault.
                _shadows.ObservePredicateEvaluation();
                // The truth value is the scalar column of the batch's result.
                int truthValue = ExtractScalarColumn(faulted.UserSets, batch);
                var messages = new List<string>(faulted.Messages);
                LastStep = await AdvanceAndSettleAsync(
                    new AdvanceSignal.PredicateEvaluated(truthValue == 1), messages).ConfigureAwait(false);
                // The predicate batch's result sets are used only to read the truth value and are
                // not returned to the caller.
                return (Array.Empty<ResultSet>(), messages);
            }

            case InterpreterAction.Jump:
            {
                var messages = new List<string>();
                // A jump needs no debuggee work; advancing the cursor performs the transfer.
                LastStep = await AdvanceAndSettleAsync(AdvanceSignal.Normal, messages).ConfigureAwait(false);
                return (Array.Empty<ResultSet>(), messages);
            }

            case InterpreterAction.ReturnFromFrame { Expression: not null } returnValue:
            {
                // A RETURN expression is evaluated by a debuggee batch; its scalar becomes the
                // frame's return code.
                var messages = new List<string>();
                var returnBatch = ComposeDebuggeeBatch(() =>
                    InterpreterValueCapture.BuildScalarCapture(
                        returnValue.Expression, ScalarCaptureClass.ReturnDefault));
                // The doomed pre-check runs after composing the batch but before running it, so a
                // stop leaves the frame's return code untouched.
                var returnDoomed = PreflightDoomedTempStop(returnValue.Unit, messages);
                if (returnDoomed != null) { LastStep = returnDoomed; return (Array.Empty<ResultSet>(), messages); }
                var returnRun = await RunFaultableBatchAsync(
                    returnBatch, returnValue.Unit, cancellationToken).ConfigureAwait(false);
                // On a fault, the outcome's messages are appended after any pre-check messages,
                // and the fault's user sets are returned.
                if (returnRun.Outcome != null)
                {
                    LastStep = returnRun.Outcome;
                    messages.AddRange(returnRun.Messages);
                    return (returnRun.UserSets, messages);
                }
                // The return code is taken from the scalar column only after a successful run, and
                // then the cursor advances out of the frame.
                frame.ReturnCode = ExtractScalarColumn(returnRun.UserSets, returnBatch);
                messages.AddRange(returnRun.Messages);
                LastStep = await AdvanceAndSettleAsync(AdvanceSignal.Normal, messages).ConfigureAwait(false);
                return (Array.Empty<ResultSet>(), messages);
            }

            case InterpreterAction.ReturnFromFrame:
                // A RETURN without an expression sets the return code to 0 before advancing.
                frame.ReturnCode = 0;
                {
                    var messages = new List<string>();
                    LastStep = await AdvanceAndSettleAsync(AdvanceSignal.Normal, messages).ConfigureAwait(false);
                    return (Array.Empty<ResultSet>(), messages);
                }

            case InterpreterAction.WaitFor waitFor:
            {
                // A WAITFOR is skipped when the launch configuration says so; otherwise it runs
                // as a debuggee batch.
                if (_options.WaitFor == WaitForMode.Skip)
                {
                    // The skip path runs no batch; the shadows record the WAITFOR and the message
                    // gives its starting line.
                    _shadows.ObserveWaitFor();
                    var skipMessages = new List<string>
                    {
                        $"WAITFOR at line {waitFor.Unit.Span.StartLine} skipped (launch config waitfor:\"skip\")."
                    };
                    LastStep = await AdvanceAndSettleAsync(
                        AdvanceSignal.Normal, skipMessages).ConfigureAwait(false);
                    return (Array.Empty<ResultSet>(), skipMessages);
                }
                var waitSets = new List<ResultSet>();
                var waitMessages = new List<string>();
                var waitComposed = ComposeDebuggeeBatch(
                    () => InterpreterValueCapture.BuildHostCallStatement(waitFor.Unit.Sql));
                // Unlike the skip path, a running WAITFOR goes through the doomed pre-check, and
                // its batch's user sets are returned.
                var waitDoomed = PreflightDoomedTempStop(waitFor.Unit, waitMessages);
                if (waitDoomed != null) { LastStep = waitDoomed; return (waitSets, waitMessages); }
                var waitFault = await RunDebuggeeBatchAsync(
                    waitComposed, waitFor.Unit, waitSets, waitMessages, cancellationToken).ConfigureAwait(false);
                if (waitFault != null) { LastStep = waitFault; return (waitSets, waitMessages); }
                LastStep = await AdvanceAndSettleAsync(AdvanceSignal.Normal, waitMessages).ConfigureAwait(false);
                return (waitSets, waitMessages);
            }

            case InterpreterAction.Rethrow rethrow:
                // A bare THROW rethrows the innermost active error context.
                if (_errorContexts.Count == 0)
                    throw new InvalidOperationException(
                        "Bare THROW with no active error context — validation (10704) should have refused. Internal bug.");
                var rethrowMessages = new List<string>();
                // The innermost context is the last element of the list.
                var activeContext = _errorContexts[^1];
                // The transaction state is -1 while the session is doomed and 1 otherwise.
                LastStep = await PerformRouteAsync(
                    activeContext.Values, rethrow.Unit, _doomed ? -1 : 1, rethrow: true,
                    rethrowMessages).ConfigureAwait(false);
                return (Array.Empty<ResultSet>(), rethrowMessages);

            default:
                // Reaching the default case means the cursor produced an action type that none of
                // the cases above handles.
                throw new NotSupportedException(
                    $"Unhandled interpreter action {cursor.Peek().GetType().Name} — internal bug.");
        }
    }
}
