/*
 * Steps into a stored procedure called by EXEC or INSERT ... EXEC. It reads and parses the
 * callee's definition, binds the call's arguments to its parameters, and pushes a new frame seeded
 * with their values in one batch. When any of that fails, TryStepIntoAsync adds a message and
 * returns null so the call is stepped over. The CallSite kept on the new frame lets
 * ConsumeReturnStopAsync later pop it and copy OUTPUT values and the return code into the caller's
 * snapshot.
 */
namespace TsqlDbg.Core.Sessions;

public sealed partial class Session
{
    /// <summary>
    /// EXEC of a string, or any other statement, gives null because its entity is not a procedure
    /// reference.
    /// </summary>
    private static ExecutableProcedureReference? ProcedureCall(TSqlStatement statement) => (statement switch
    {
        ExecuteStatement execute => execute.ExecuteSpecification,
        InsertStatement { InsertSpecification.InsertSource: ExecuteInsertSource source } => source.Execute,
        _ => null,
    })?.ExecutableEntity as ExecutableProcedureReference;

    private static bool IsStepIntoCandidate(StatementUnit unit) =>
        ProcedureCall(unit.Fragment) is { ProcedureReference.ProcedureReference.Name: { } name }
        && !EqualsAnyIgnoreCase(name.BaseIdentifier.Value, "sp_executesql", "sp_set_session_context");

    // By name, else by position; null where the formal gets no argument.
    private static IReadOnlyList<ExecuteParameter?> BindActuals(IReadOnlyList<CalleeParameter> formals, IList<ExecuteParameter> actuals) =>
        formals.Select((formal, i) => actuals.FirstOrDefault(a => a.Variable != null && EqualsAnyIgnoreCase(a.Variable.Name, formal.Name))
            ?? (i < actuals.Count && actuals[i].Variable == null ? actuals[i] : null)).ToList();

    /// <summary>
    /// Requires a unit that passed IsStepIntoCandidate, since the call is dereferenced without a
    /// check.
    /// </summary>
    private async Task<StepOutcome?> TryStepIntoAsync(StatementUnit unit, List<string> messages, CancellationToken cancellationToken)
    {
        var call = ProcedureCall(unit.Fragment)!;
        var name = call.ProcedureReference.ProcedureReference.Name;
        var display = ScriptParser.TextOf(name);
        var source = ModuleSource.From(await ExecuteAndTraceAsync(ModuleSource.Query, [new BatchParameter("@name", display)], cancellationToken).ConfigureAwait(false));
        // Parsed under the module's own QUOTED_IDENTIFIER setting, and only the first procedure
        // body found counts. A missing or unparsable definition gives null.
        var procedure = source == null ? null : ScriptParser.ParseScript(source.Text, source.SetEnv.QuotedIdentifier, _compatLevel, out _)
            .Batches.SelectMany(b => b.Statements).OfType<ProcedureStatementBodyBase>().FirstOrDefault();
        if (procedure == null)
        {
            messages.Add($"Cannot step into {display}: its definition could not be read or parsed; stepping over.");
            return null;
        }
        var formals = procedure.Parameters.Select(p => new CalleeParameter(p.VariableName.Value, ScriptParser.TextOf(p.DataType),
            p.Value == null ? null : ScriptParser.TextOf(p.Value), p.Modifier == ParameterModifier.Output)).ToList();
        var caller = CurrentFrame;
        var insert = unit.Fragment as InsertStatement;
        _rewriteContext.TableVariables = _shadows.ForFrame(caller.Ordinal);
        // An unqualified name gets schema dbo. For INSERT ... EXEC, the tokens from INSERT to just
        // before EXEC are rendered as the capture target.
        var plan = new CalleePlan(display, source!.Text, new(name.SchemaIdentifier?.Value ?? "dbo", name.BaseIdentifier.Value), source.SetEnv,
            FrameKind.Procedure, procedure.StatementList?.Statements ?? [], formals, call.Parameters,
            insert == null ? null : new(_rewriteEngine.Render(insert, _rewriteContext, insert.FirstTokenIndex, insert.InsertSpecification.InsertSource.FirstTokenIndex - 1)),
            caller.CaptureTargetSql);
        var bound = BindActuals(formals, plan.Actuals);
        // Example: for @a int, @b int = 5 called as EXEC p @b = 1, @a is missing. READONLY
        // parameters are never required.
        var missing = formals.Where((f, i) => bound[i]?.ParameterValue is null or DefaultLiteral && f.DefaultSql == null
            && procedure.Parameters[i].Modifier != ParameterModifier.ReadOnly).Select(f => f.Name).ToList();
        if (missing.Count > 0)
        {
            messages.Add($"Cannot step into {display}: {string.Join(", ", missing)} has no argument and no default; stepping over.");
            return null;
        }

        var frame = CreateFrame(plan.Identity, plan.FrameKind, plan.Body,
            procedure.Parameters.Select((p, i) => new VariableDeclaration(formals[i].Name, formals[i].TypeText, formals[i].DefaultSql, p)).ToList(), plan.SetEnv);
        // The callee's own capture target wins; otherwise it keeps the caller's.
        frame.CaptureTargetSql = plan.CaptureStage?.TargetSql ?? plan.InheritedCaptureTargetSql;
        var (seeds, arguments, outputs) = (new List<string>(), new List<BatchParameter>(), new List<(int Caller, int Callee)>());
        for (var i = 0; i < formals.Count; i++)
        {
            var value = bound[i]?.ParameterValue;
            var slot = frame.Variables.FirstOrDefault(v => EqualsAnyIgnoreCase(v.Name, formals[i].Name));
            var variable = (value as VariableReference)?.Name ?? "";
            // Seeds come from a caller scalar variable, from copying a caller table variable's
            // shadow rows, or from the argument's text or the default. A parameter matching none
            // of these stays unseeded.
            if (caller.Variables.FirstOrDefault(v => EqualsAnyIgnoreCase(v.Name, variable)) is { } from && slot != null)
            {
                // A caller variable's value goes as a parameter of the seeding batch.
                arguments.Add(new BatchParameter($"{_rewriteContext.Prefix}_a{i}", caller.Snapshot[from.Ordinal]));
                seeds.Add($"SET {slot.Name} = {_rewriteContext.Prefix}_a{i};");
                // Copied back on return only when both the call and the parameter say OUTPUT,
                // stored as caller and callee ordinals.
                if (bound[i]!.IsOutput && formals[i].IsOutput) outputs.Add((from.Ordinal, slot.Ordinal));
            }
            else if (_shadows.ForFrame(caller.Ordinal).FirstOrDefault(s => EqualsAnyIgnoreCase(s.Name, variable)) is { } callerShadow)
                seeds.Add($"INSERT INTO {_shadows.ForFrame(frame.Ordinal).First(s => EqualsAnyIgnoreCase(s.Name, formals[i].Name)).ShadowName} SELECT * FROM {callerShadow.ShadowName};");
            else if (slot != null && (value is null or DefaultLiteral ? formals[i].DefaultSql : ScriptParser.TextOf(value)) is { } literal)
                seeds.Add($"SET {slot.Name} = {literal};");
        }
        var returnVariable = (unit.Fragment as ExecuteStatement)?.ExecuteSpecification.Variable?.Name ?? "";
        // EXEC @rc = p records the caller slot for the return code; otherwise the slot is null.
        frame.CallSite = new CallSite(unit, outputs, caller.Variables.FirstOrDefault(v => EqualsAnyIgnoreCase(v.Name, returnVariable))?.Ordinal);
        await StartFrameAsync(frame, string.Join(" ", seeds), arguments, cancellationToken).ConfigureAwait(false);
        _trace.Event("frame.push", $"{plan.DisplayName} from line {unit.Span.StartLine}");
        return new StepOutcome(StepDisposition.EnteredCallee);
    }

    /// <summary>
    /// The callee is taken before PopFrameAsync makes the caller current. When the callee has no
    /// return code, 0 is written to the return slot.
    /// </summary>
    private async Task<StepOutcome> ConsumeReturnStopAsync(List<string> messages)
    {
        var callee = CurrentFrame;
        _pendingReturnStop = false;
        await PopFrameAsync().ConfigureAwait(false);
        foreach (var (caller, from) in callee.CallSite!.Outputs) CurrentFrame.Snapshot[caller] = callee.Snapshot[from];
        if (callee.CallSite.ReturnSlot is int slot) CurrentFrame.Snapshot[slot] = callee.ReturnCode ?? 0;
        return await AdvanceAndSettleAsync(AdvanceSignal.Normal, messages).ConfigureAwait(false);
    }
}
