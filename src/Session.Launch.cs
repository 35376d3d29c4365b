/*
 * Holds a debug session's state and lifecycle. Initialization sets up the temp-name scope and
 * rewrite context, loads user types, and opens a transaction that teardown rolls back. It then
 * starts the bottom frame from either a script's first batch or a procedure body with seeded
 * parameters. Each frame is created with variable slots and shadowed table variables and seeded in
 * one batch; when it is popped, its shadow and temp tables are dropped. Moving to the next script
 * batch unwinds to a fresh bottom frame.
 */
namespace TsqlDbg.Core.Sessions;

public sealed partial class Session(SessionOptions options, IStatementExecutor executor, ITraceSink trace)
{
    private readonly SessionOptions _options = options;
    private readonly IStatementExecutor _executor = executor;
    private readonly ITraceSink _trace = trace;
    /// <summary>
    /// Eight hex characters of a new GUID; they go into the prefix of this session's debugger
    /// variables and shadows.
    /// </summary>
    private readonly string _nonce = Guid.NewGuid().ToString("N")[..8];
    private readonly int _compatLevel = options.CompatLevel;
    private readonly RewriteEngine _rewriteEngine = new(options.CompatLevel);
    private readonly List<string> _launchWarnings = [], _pendingNotes = [];
    private readonly HashSet<string> _notesGiven = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Frame> _frames = [];
    private readonly List<ErrorContext> _errorContexts = [];
    private readonly ShadowRegistry _shadows = new();
    private readonly RuntimeOptions _runtimeOptions = new();
    private TempNameScope _tempNameScope = null!;
    private RewriteContext _rewriteContext = null!;
    private UserTypeRegistry _userTypes = null!;
    private IList<TSqlBatch>? _batches;
    /// <summary>
    /// Holds a fault parked while breaking on all errors; at most one waits at a time.
    /// </summary>
    private (ErrorContextValues values, StatementUnit unit, int xactState)? _pendingFault;
    private StatementUnit? _doomedStopUnit;
    private int _batchIndex, _doomTrancount, _lastObservedTrancount;
    private bool _initialized, _doomed, _broken, _detached, _pendingReturnStop, _pendingBatchAdvance;

    public StepOutcome? LastStep { get; private set; }
    public bool BreakOnAllErrors { get; set; }
    public bool IsBroken => _broken;
    // Bottom first.
    public IReadOnlyList<Frame> Frames => _frames;
    public IReadOnlyList<string> LaunchWarnings => _launchWarnings;
    private Frame CurrentFrame => _frames[^1];

    /// <summary>
    /// True when the bottom frame has finished a batch that is not the last one and no return stop
    /// is pending.
    /// </summary>
    public bool AtBatchBoundary => _batches != null && _frames.Count == 1 && CurrentFrame.Cursor.IsCompleted
        && !_pendingReturnStop && _batchIndex < _batches.Count - 1;

    /// <summary>
    /// Requires the bottom frame to be done, nothing pending and, in script mode, the last batch
    /// reached; it is false before initialization.
    /// </summary>
    public bool IsCompleted => _initialized && _frames.Count == 1 && CurrentFrame.Cursor.IsCompleted
        && !_pendingReturnStop && !_pendingBatchAdvance && (_batches == null || _batchIndex >= _batches.Count - 1);

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        // The top frame is the frame count minus one, which matches frame ordinals because each
        // frame is numbered by the count at the time it is created.
        _tempNameScope = new TempNameScope(() => _frames.Count - 1);
        _rewriteContext = new RewriteContext(_nonce, SlotParameterName) { TempNames = _tempNameScope };
        _userTypes = new UserTypeRegistry(await ExecuteAndTraceAsync(UserTypeRegistry.Query, cancellationToken).ConfigureAwait(false));
        // This is the safety transaction; the last observed count starts at 1 so that the script
        // ending it can be detected.
        await ExecuteAndTraceAsync("BEGIN TRANSACTION;", cancellationToken).ConfigureAwait(false);
        _lastObservedTrancount = 1;
        if (_options.Mode == LaunchMode.Script)
        {
            // Script text parses with QUOTED_IDENTIFIER on; an empty or missing script gives no
            // batches and an empty bottom frame.
            _batches = Parse(_options.Script ?? "", true, _options.ScriptName).Batches;
            await StartFrameAsync(CreateFrame(new(null, _options.ScriptName), FrameKind.Script, _batches.FirstOrDefault()?.Statements ?? [], [],
                new(true, true)), "", [], cancellationToken).ConfigureAwait(false);
        }
        else
        {
            var (schema, name) = SplitTwoPart(_options.Procedure ?? "");
            var source = ModuleSource.From(await ExecuteAndTraceAsync(ModuleSource.Query, [new BatchParameter("@name", _options.Procedure)], cancellationToken).ConfigureAwait(false))
                ?? throw new InvalidOperationException($"Procedure {_options.Procedure} has no definition to debug (OBJECT_DEFINITION is NULL).");
            var parsed = Parse(source.Text, source.SetEnv.QuotedIdentifier, _options.Procedure!);
            var parameters = ExtractProcedureParameters(parsed, source.Text);
            var literals = BuildSeedLiterals(parameters);
            // Warns about each argument that names no parameter, suggesting the first parameter
            // that IsFormalPrefix pairs with it.
            foreach (var arg in (_options.Args?.Keys ?? []).Where(a => !parameters.Any(p => EqualsAnyIgnoreCase(p.Name, a))))
                _launchWarnings.Add($"{arg} names no parameter of {_options.Procedure}; it is ignored."
                    + (parameters.FirstOrDefault(p => IsFormalPrefix(arg, p.Name)) is { } near ? $" Did you mean {near.Name}?" : ""));
            var frame = CreateFrame(new(schema ?? "dbo", name), FrameKind.Procedure,
                parsed.Batches.SelectMany(b => b.Statements).OfType<ProcedureStatementBodyBase>().Single().StatementList?.Statements ?? [], parameters, source.SetEnv);
            // A supplied argument literal wins over the parameter's default; parameters with
            // neither, or with no slot, such as table-typed ones, get no SET.
            var seeds = parameters.Select(p => (p.Name, Sql: literals.GetValueOrDefault(p.Name) ?? p.InitializerSql))
                .Where(s => s.Sql != null && frame.Variables.Any(v => v.Name == s.Name)).Select(s => $"SET {s.Name} = {s.Sql};");
            await StartFrameAsync(frame, string.Join(" ", seeds), [], cancellationToken).ConfigureAwait(false);
        }
        _initialized = true;
    }

    public async Task TeardownAsync()
    {
        // Rolls back only if a transaction is still open, so a script that already ended it causes
        // no error here.
        if (_initialized) await ExecuteAndTraceAsync("IF @@TRANCOUNT > 0 ROLLBACK;", CancellationToken.None).ConfigureAwait(false);
        _initialized = false;
    }

    private TSqlScript Parse(string text, bool quotedIdentifier, string name)
    {
        var script = ScriptParser.ParseScript(text, quotedIdentifier, _compatLevel, out var errors);
        // Reports only the first parse error.
        return errors.Count == 0 ? script : throw new InvalidOperationException($"Could not parse {name}: line {errors[0].Line}: {errors[0].Message}");
    }

    private bool IsTableType(DataTypeReference type) => _userTypes.TryResolve(type, out var entry) && entry.Kind == UserTypeKind.Table;

    private Frame CreateFrame(ModuleIdentity module, FrameKind kind, IEnumerable<TSqlStatement> body, IReadOnlyList<VariableDeclaration> parameters, SetOptionEnvironment setEnv)
    {
        var cursor = new Cursor(body, IsTableType);
        bool IsTable(VariableDeclaration d) => d.Source is ProcedureParameter p && IsTableType(p.DataType);
        // Slot ordinals cover non-table parameters first, then body declarations: with parameters
        // @a int and @t of a table type, plus DECLARE @x int, the slots are @a at 0 and @x at 1.
        var slots = parameters.Where(p => !IsTable(p)).Concat(cursor.Declarations).Select((d, i) => new VariableSlot(i, d.Name, d.TypeText)).ToList();
        // A callee frame inherits XACT_ABORT from its caller; the first frame starts with it off.
        var frame = new Frame(_frames.Count, module, kind, cursor, slots, setEnv) { XactAbortOn = _frames.Count > 0 && CurrentFrame.XactAbortOn };
        foreach (var table in parameters.Where(IsTable).Concat(cursor.TableVariables))
            _shadows.Register(_nonce, frame.Ordinal, table.Name, table.Source is DeclareTableVariableBody declared ? ScriptParser.TextOf(declared.Definition) : null, table.TypeText);
        return frame;
    }

    private async Task StartFrameAsync(Frame frame, string seedSql, IEnumerable<BatchParameter> arguments, CancellationToken cancellationToken)
    {
        _frames.Add(frame);
        // Shadow DDL runs before the seed SETs in one batch; with neither, no batch is sent.
        var sql = string.Concat(_shadows.ForFrame(frame.Ordinal).Select(s => s.Ddl + " ")) + seedSql;
        if (sql.Length == 0) return;
        var batch = ComposedBatchBuilder.BuildForSeed(frame, _rewriteContext, sql, _shadows, DebuggeeComposition(frame) with { DebuggerInitiated = true }, arguments);
        var (row, _, values) = ControlRowParser.Parse(await ExecuteAndTraceAsync(batch, cancellationToken).ConfigureAwait(false), frame.Variables.Count);
        if (!row.Ok) throw new InvalidOperationException($"Could not start {frame.Module}: {row.ErrMessage} (error {row.ErrNumber}).");
        // A successful control row is taken to include the values snapshot.
        frame.Snapshot = values!.ToArray();
    }

    private Task PopFrameAsync()
    {
        var frame = CurrentFrame;
        _frames.RemoveAt(_frames.Count - 1);
        _trace.Event("frame.pop", frame.Module.ToString());
        // Drops the frame's shadows and its temp tables together in one batch.
        return DropTablesAsync([.. _shadows.EndFrame(frame.Ordinal), .. _tempNameScope.EndFrame(frame.Ordinal)]);
    }

    /// <summary>
    /// DROP TABLE IF EXISTS tolerates tables that are already gone; an empty list sends nothing.
    /// </summary>
    private Task DropTablesAsync(IReadOnlyList<string> tables) => tables.Count == 0 ? Task.CompletedTask
        : ExecuteAndTraceAsync(string.Concat(tables.Select(d => $"DROP TABLE IF EXISTS {d}; ")), CancellationToken.None);

    private async Task AdvanceToNextBatchAsync(List<string> messages, CancellationToken cancellationToken)
    {
        var previous = _frames[0];
        while (_frames.Count > 1) await PopFrameAsync().ConfigureAwait(false);
        // Table variables end with their batch; the script's temps live on in the connection.
        _frames.Clear();
        // Only frame 0's shadows are dropped; its temps stay registered in the name scope.
        await DropTablesAsync(_shadows.EndFrame(0)).ConfigureAwait(false);
        (_pendingBatchAdvance, _pendingReturnStop, _pendingFault) = (false, false, null);
        ReconcileErrorContexts();
        // Frames were cleared, so the new frame gets ordinal 0; it keeps the module identity and
        // SET environment and takes its statements from the next batch.
        var frame = CreateFrame(previous.Module, FrameKind.Script, _batches![++_batchIndex].Statements, [], previous.SetEnv);
        // XACT_ABORT is set after creation because CreateFrame copies it only from a caller frame,
        // and there is none here.
        frame.XactAbortOn = previous.XactAbortOn;
        await StartFrameAsync(frame, "", [], cancellationToken).ConfigureAwait(false);
        _trace.Event("batch.enter", $"batch {_batchIndex + 1} of {_batches.Count} at line {frame.Cursor.Current?.Span.StartLine}");
    }
}
