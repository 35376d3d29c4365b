/*
 * Evaluates a breakpoint condition or a single console statement against the current stopped frame
 * by parsing it with the frame's QUOTED_IDENTIFIER setting and the session's compatibility level,
 * composing a debugger-initiated batch, running it through ExecuteAndTraceAsync and decoding the
 * result. Both paths require InitializeAsync to have completed, and when the transaction is doomed
 * they seed the batch with the frame snapshot, the redoom trancount and the healing DDL. The
 * console path also refuses anything but one whitelisted statement, reopens a safety transaction
 * before a database write when detached, and stores the returned variable snapshot back into the
 * frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using TsqlDbg.Core.Batches;
using TsqlDbg.Core.Execution;
using TsqlDbg.Core.Interpreter;
using TsqlDbg.Core.Parsing;
using TsqlDbg.Core.Rewrite;

namespace TsqlDbg.Core.Sessions
{
    public sealed partial class Session
    {
        /// <summary>
        /// Returns true or false when the predicate ran, and a null result with a message when it
        /// could not be parsed or faulted, so callers must treat null as "unknown" rather than as
        /// false.
        /// </summary>
        public async Task<(bool? result, string error)> EvaluateConditionAsync(string conditionText, CancellationToken cancellationToken)
        {
            if (!_initialized || _frames == null)
            {
                throw new InvalidOperationException("Session.InitializeAsync must complete before evaluating a condition.");
            }
            Frame frame = CurrentFrame;
            // Parsing with the frame's QUOTED_IDENTIFIER setting makes double-quoted text in the
            // condition read the same way it would inside the stopped code.
            BooleanExpression predicate = ScriptParser.ParseBooleanExpression(conditionText, frame.SetEnv.QuotedIdentifier, _compatLevel, out IList<ParseError> errors);
            if (predicate == null || errors.Count > 0)
            {
                return (null, "Could not parse breakpoint condition '" + conditionText + "': " + string.Join("; ", errors.Select((ParseError e) => e.Message)));
            }
            BatchComposition composition = new BatchComposition
            {
                DebuggerInitiated = true,
                XactAbortOn = frame.XactAbortOn
            };
            // When the transaction is doomed, these three values let the batch run against the
            // captured variable values and restore the doomed trancount afterwards; when healthy,
            // all three stay null.
            composition.DoomedSeedValues = _doomed ? frame.Snapshot : null;
            composition.RedoomTrancount = _doomed ? _doomTrancount : null;
            composition.HealthyPrefixDdl = _doomed ? CollectHealingDdl() : null;
            ComposedBatch batch = ComposedBatchBuilder.BuildForPredicate(frame, _rewriteEngine, _rewriteContext, predicate, conditionText, _shadows, composition);
            BatchResult batchResult;
            try
            {
                batchResult = await ExecuteAndTraceAsync(batch, cancellationToken).ConfigureAwait(false);
            }
            catch (StatementExecutionException ex)
            {
                return (null, $"Breakpoint condition '{conditionText}' faulted: {ex.Message} (error {ex.Number}).");
            }
            var (row, resultSets, _) = ControlRowParser.Parse(batchResult, frame.Variables.Count);
            // A control row that is not Ok means the predicate raised an error inside the batch
            // rather than throwing, and it is reported in the same form as a thrown fault.
            if (!row.Ok)
            {
                return (null, $"Breakpoint condition '{conditionText}' faulted: {row.ErrMessage} (error {row.ErrNumber}).");
            }
            // Only a scalar equal to 1 counts as true; any other value, including 0, gives false
            // rather than null.
            return (ExtractScalarColumn(resultSets, batch) == 1, null);
        }

        private async Task<ReplResult> EvaluateConsoleStatementAsync(string statementText, Frame frame, CancellationToken cancellationToken)
        {
            if (!_initialized || _frames == null)
            {
                throw new InvalidOperationException("Session.InitializeAsync must complete before REPL evaluation.");
            }
            // After termination nothing is sent to the server, so the console can only show the
            // state captured at the stop.
            if (_broken)
            {
                return new ReplResult(ReplOutcome.Refused, null, "session terminated — inspection is limited to the captured stop state.");
            }
            StatementList statements = ScriptParser.ParseStatementList(statementText, frame.SetEnv.QuotedIdentifier, _compatLevel, out IList<ParseError> errors);
            if (statements == null || errors.Count > 0)
            {
                return new ReplResult(ReplOutcome.Refused, null, "could not parse '" + statementText + "': " + string.Join("; ", errors.Select((ParseError e) => e.Message)));
            }
            // A request such as "SELECT 1; SELECT 2" parses cleanly but is refused here, because
            // the batch is composed around one statement.
            if (statements.Statements.Count != 1)
            {
                return new ReplResult(ReplOutcome.Refused, null, "one statement at a time — the console evaluates exactly one T-SQL statement per request.");
            }
            TSqlStatement statement = statements.Statements[0];
            ReplClassification classification = ReplWhitelist.Classify(statement, statementText, _options.AllowConsoleWrites);
            if (!classification.IsAllowed)
            {
                return new ReplResult(ReplOutcome.Refused, null, classification.RefusalMessage);
            }
            // Variable-only writes pass even when doomed because they touch no table and so do not
            // hit error 3930.
            if (_doomed && classification.IsWrite && !classification.IsVariableOnlyWrite)
            {
                return new ReplResult(ReplOutcome.Refused, null, "the transaction is doomed (XACT_STATE() = -1) — a database write hits native error 3930 until it is rolled back (a variable assignment like `SET @x = …` is still allowed).");
            }
            List<string> messages = new List<string>();
            // Only a real database write reopens the transaction; a variable assignment runs
            // without it.
            if (_detached && classification.IsWrite && !classification.IsVariableOnlyWrite)
            {
                await ExecuteAndTraceAsync("BEGIN TRANSACTION;", cancellationToken).ConfigureAwait(false);
                _detached = false;
                // Set to 1 to match the BEGIN TRANSACTION just issued, keeping the observed count
                // in step with the server.
                _lastObservedTrancount = 1;
                messages.Add("Safety transaction re-opened before this console write — the write must remain rollback-able; @@TRANCOUNT reads 1 from here where a native post-rollback run would read 0.");
            }
            BatchComposition composition = new BatchComposition
            {
                DebuggerInitiated = true,
                XactAbortOn = frame.XactAbortOn
            };
            composition.RedoomTrancount = _doomed ? _doomTrancount : null;
            composition.HealthyPrefixDdl = _doomed ? CollectHealingDdl() : null;
            composition.DoomedSeedValues = _doomed ? frame.Snapshot : null;
            // The current temp-name mapping is saved so it can be cleared for a statement that
            // creates a new temp object and then restored.
            ITempNameScope? tempNames = _rewriteContext.TempNames;
            _tempNameScope.EvaluationFrameOrdinal = frame.Ordinal;
            _rewriteContext.TempNames = classification.CreatesNewTempObject ? null : tempNames;
            bool isWrite = classification.IsWrite && !classification.IsVariableOnlyWrite;
            ComposedBatch batch;
            try
            {
                batch = ComposedBatchBuilder.BuildForRepl(frame, _rewriteEngine, _rewriteContext, statement, statementText, _shadows, composition, isWrite, _options.AllowConsoleWrites);
            }
            finally
            {
                // Restoring in finally keeps the shared rewrite context and frame ordinal correct
                // even if building the batch throws.
                _rewriteContext.TempNames = tempNames;
                _tempNameScope.EvaluationFrameOrdinal = null;
            }
            // Called after the batch is built and before it runs.
            NoteIdentityChainMove(batch);
            BatchResult batchResult;
            try
            {
                batchResult = await ExecuteAndTraceAsync(batch, cancellationToken).ConfigureAwait(false);
            }
            catch (StatementExecutionException ex)
            {
                return new ReplResult(ReplOutcome.Refused, null, $"console statement faulted: {ex.Message} (error {ex.Number}).");
            }
            var (resultSets, nativeError, controlError, snapshot, rowsAffected) = ParseReplBatchResult(batchResult);
            messages.AddRange(batchResult.Messages);
            // A rows-affected line is added only for INSERT, UPDATE, DELETE, MERGE and SELECT
            // INTO; a plain SELECT gets none even when a count is returned.
            if (rowsAffected.HasValue
                && (statement is InsertStatement
                    || statement is UpdateStatement
                    || statement is DeleteStatement
                    || statement is MergeStatement
                    || (statement is SelectStatement select && select.Into != null)))
            {
                messages.Add(FormatRowsAffected(rowsAffected.Value));
            }
            bool variablesChanged = false;
            if (snapshot != null)
            {
                var values = snapshot.ToArray();
                // Reports a change when the frame had no snapshot yet or when any value differs in
                // order, for example [1, 'a'] becoming [2, 'a'].
                variablesChanged = frame.Snapshot == null || !frame.Snapshot.SequenceEqual(values);
                frame.Snapshot = values;
            }
            // A control-level error is passed through ObserveControlRowAsync using a row that is
            // Ok with only the error number and severity filled in.
            if (controlError.HasValue)
            {
                (int errNumber, int errSeverity) = controlError.Value;
                ControlRow row = new ControlRow(true, null, null, errNumber, errSeverity, null, null, null, null, null, null, new Dictionary<int, DisplayValue>(), null);
                await ObserveControlRowAsync(row, frame.Cursor.Current, messages).ConfigureAwait(false);
            }
            if (nativeError.HasValue)
            {
                (int number, int severity, int state, int? line, string procedure, string text) = nativeError.Value;
                messages.Add($"Msg {number}, Level {severity}, State {state}"
                    + (procedure != null ? ", Procedure " + procedure : string.Empty)
                    + (line.HasValue ? $", Line {line}" : string.Empty)
                    + "\n"
                    + text);
            }
            // Table content changed only for a database write, not for a variable-only assignment.
            return new ReplResult(ReplOutcome.Rendered, RenderReplOutput(resultSets, messages, _options.MaxConsoleRows), null, variablesChanged, isWrite);
        }
    }
}
