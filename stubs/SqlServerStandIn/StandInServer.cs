// A stand-in for SQL Server, not a database engine: it runs in memory the T-SQL TsqlDbg and its examples send.
using System.Globalization;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using TsqlDbg.Core.Execution;
using static Microsoft.SqlServer.TransactSql.ScriptDom.BinaryExpressionType;

namespace TsqlDbg.StandIn;

public sealed class StandInServer : IStatementExecutor
{
    enum Flow { Next, Continue, Return }
    static readonly StringComparer Ci = StringComparer.OrdinalIgnoreCase;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly Type[] Types = [typeof(string), typeof(bool), typeof(int), typeof(decimal)];
    static readonly string[] Kinds = ["varchar nvarchar char nchar", "bit", "int smallint tinyint", "decimal numeric money"];
    Dictionary<string, object> _objs = new(Ci);
    Dictionary<string, object>? _saved;
    Dictionary<string, Var> _vars = new(Ci);
    List<ResultSet> _sets = [];
    List<string> _msgs = [];
    List<StatementExecutionException> _errs = [];
    (List<Col> C, object?[] V) _row = ([], []);
    List<object?[]>? _grp;
    StatementExecutionException? _cur;
    string _src = "";
    string? _proc;
    int _line, _tran, _try, _rc, _ret;
    bool _doomed, _xa;

    public Task<BatchResult> ExecuteAsync(string text, CancellationToken ct) => ExecuteAsync(text, [], ct);

    public Task<BatchResult> ExecuteAsync(string text, IReadOnlyList<BatchParameter> ps, CancellationToken ct)
    {
        (_sets, _msgs, _errs, _src) = ([], [], [], text);
        _vars = ps.ToDictionary(p => p.Name, p => new Var { V = p.Value }, Ci);
        var sc = Parse(text, out var pe);
        // Every parse failure is reported as error 102 with the parser's message, whereas SQL
        // Server also uses other numbers such as 156.
        if (pe.Count > 0) { _line = pe[0].Line; _errs.Add(Err(102, pe[0].Message, 15)); }
        else try { Run(sc.Batches.SelectMany(b => b.Statements)); } catch (Abort) { }
        if (_doomed) { Rollback(); _line = 1; _errs.Add(Err(3998, "Uncommittable transaction is detected at the end of the batch. The transaction is rolled back.")); }
        return _errs.Count == 0 || _sets.Count > 0
            ? Task.FromResult(new BatchResult(_sets, _msgs, _errs.ConvertAll(e => new BatchError(e.Number, e.SeverityClass, e.State, e.LineNumber, e.Procedure, e.Message))))
            : Task.FromException<BatchResult>(_errs[0]);
    }

    /// <summary>
    /// Parses with QUOTED_IDENTIFIER always on, so SET QUOTED_IDENTIFIER OFF never changes how
    /// double quotes read, unlike SQL Server.
    /// </summary>
    static TSqlScript Parse(string text, out IList<ParseError> errors) => (TSqlScript)new TSql170Parser(true).Parse(new StringReader(text), out errors);

    Flow Run(IEnumerable<TSqlStatement> list) => list.Select(Stmt).FirstOrDefault(f => f != Flow.Next);

    Flow Stmt(TSqlStatement s)
    {
        _line = s.StartLine;
        try { return Do(s); }
        catch (Exception x) when (x is not Abort)
        {
            var e = x as StatementExecutionException ?? No(x.Message);
            if (_try > 0) throw e;
            _errs.Add(e);
            if (s is not ThrowStatement && !_xa) return Flow.Next;
            if (_xa) Rollback();
            throw new Abort();
        }
    }

    Flow Do(TSqlStatement s)
    {
        switch (s)
        {
            case BeginEndBlockStatement b: return Run(b.StatementList.Statements);
            case IfStatement i: return Test(i.Predicate) == true ? Stmt(i.ThenStatement) : i.ElseStatement is { } e ? Stmt(e) : Flow.Next;
            case WhileStatement w:
                for (; Test(w.Predicate) == true; _line = w.StartLine)
                    if (Stmt(w.Statement) == Flow.Return) return Flow.Return;
                break;
            case ContinueStatement: return Flow.Continue;
            case ReturnStatement r: _ret = ToInt(Ev(r.Expression)); return Flow.Return;
            case TryCatchStatement t:
                var prev = _cur;
                try { _try++; return Run(t.TryStatements.Statements); }
                catch (StatementExecutionException x) { _cur = x; }
                finally { _try--; }
                _doomed |= _xa && _tran > 0;
                try { return Run(t.CatchStatements.Statements); } finally { _cur = prev; }
            case DeclareVariableStatement d: foreach (var v in d.Declarations) _vars[v.VariableName.Value] = Decl(v.DataType, v.Value); break;
            case DeclareTableVariableStatement d: _vars[d.Body.VariableName.Value] = new() { V = Mk(d.Body.Definition) }; break;
            case SetVariableStatement { CursorDefinition: null } v: Assign(v.Variable.Name, v.AssignmentKind, Ev(v.Expression)); _rc = 1; break;
            case SelectStatement q:
                var qt = Query(q.QueryExpression, q.Into == null);
                if (q.Into != null) Create(Nm(q.Into), qt);
                _rc = qt.Rows.Count;
                break;
            case InsertStatement i: Dml(i.InsertSpecification); break;
            case UpdateStatement u: Dml(u.UpdateSpecification); break;
            case CreateTableStatement c: Create(Nm(c.SchemaObjectName), Mk(c.Definition)); break;
            case CreateTypeTableStatement c: Create(Nm(c.Name), c.Definition); break;
            case CreateProcedureStatement p: Create(Nm(p.ProcedureReference.Name), new Proc(_src.Substring(p.StartOffset, p.FragmentLength))); break;
            // Dropping a missing object does nothing here; SQL Server raises error 3701 unless IF
            // EXISTS is given.
            case DropObjectsStatement d: Write(); foreach (var o in d.Objects) _objs.Remove(Nm(o)); break;
            case ExecuteStatement ex: Exec(ex.ExecuteSpecification); break;
            case PrintStatement p: _msgs.Add(Str(Ev(p.Expression))); _rc = 0; break;
            case ThrowStatement t: throw t.ErrorNumber is null ? _cur! : Err(ToInt(Ev(t.ErrorNumber)), Str(Ev(t.Message)), 16, ToInt(Ev(t.State)));
            case BeginTransactionStatement: if (_tran++ == 0) _saved = _objs.ToDictionary(k => k.Key, k => k.Value is Table t ? t.Copy() : k.Value, Ci); break;
            case RollbackTransactionStatement: Rollback(); break;
            // Only XACT_ABORT is acted on; any other SET option, such as ANSI_NULLS, is accepted
            // and has no effect.
            case PredicateSetStatement p: if (p.Options.HasFlag(SetOptions.XactAbort)) _xa = p.IsOn; break;
            // WAITFOR returns at once instead of waiting as SQL Server does.
            case WaitForStatement or DeallocateCursorStatement or SetVariableStatement: break;
            // Statements not listed, such as BREAK, COMMIT and DELETE, raise error 50000 instead
            // of running.
            default: throw No(s);
        }
        return Flow.Next;
    }

    Var Decl(DataTypeReference d, ScalarExpression? init) => d is UserDataTypeReference u && _objs.GetValueOrDefault(Nm(u.Name)) is TableDefinition td
        ? new() { V = init is VariableReference tv ? V(tv.Name).V : Mk(td) } : Put(new() { T = TyOf(d) }, Ev(init));

    Var Put(Var x, object? v) { x.V = Conv(v, x.T); return x; }

    // AddEquals, SubtractEquals… are Add, Subtract… one place down.
    object? Assign(string n, AssignmentKind k, object? v) { var x = V(n); return Put(x, k == AssignmentKind.Equals ? v : Arith((BinaryExpressionType)(k - 1), x.V, v)).V; }

    /// <summary>
    /// Columns convert like variables, so an over-long string is silently cut to the column length,
    /// whereas SQL Server raises a truncation error.
    /// </summary>
    void Cell(Table t, object?[] r, int i, object? v) => r[i] = Conv(v, t.Cols[i].T);

    void Dml(DataModificationSpecification sp)
    {
        if (sp.Target is not VariableTableReference) Write();
        var t = Tab(sp.Target);
        var hit = sp is InsertSpecification i ? New(t, i) : Where(t, ((UpdateSpecification)sp).WhereClause);
        foreach (var r in hit)
            if (sp is UpdateSpecification u)
            {
                _row = (t.Cols, (object?[])r.Clone());
                foreach (AssignmentSetClause c in u.SetClauses) Cell(t, r, Idx(t.Cols, c.Column), Ev(c.NewValue));
            }
            else t.Rows.Add(r);
        _rc = hit.Count;
    }

    List<object?[]> New(Table t, InsertSpecification sp) => (sp.InsertSource switch
    {
        ValuesInsertSource v => [.. v.RowValues.Select(r => r.ColumnValues.Select(Ev).ToArray())],
        SelectInsertSource q => Query(q.Select).Rows,
        var o => Capture(((ExecuteInsertSource)o).Execute)
    }).ConvertAll(r =>
    {
        var n = new object?[t.Cols.Count];
        for (var i = 0; i < r.Length; i++) Cell(t, n, sp.Columns.Count > 0 ? Idx(t.Cols, sp.Columns[i]) : i, r[i]);
        return n;
    });

    List<object?[]> Capture(ExecuteSpecification e)
    {
        var (s0, got) = (_sets, _sets = []);
        try { Exec(e); } finally { _sets = s0; }
        return [.. got.SelectMany(s => s.Rows).Cast<object?[]>()];
    }

    /// <summary>
    /// sys.types here lists only table types created in this server, with no system or alias types.
    /// </summary>
    Table Tab(TableReference? r) => r switch
    {
        null => new() { Rows = [[]] },
        NamedTableReference { SchemaObject: { SchemaIdentifier.Value: "sys", BaseIdentifier.Value: "types" } } =>
            new() { Cols = [new("name"), new("is_table_type"), new("is_user_defined")], Rows = [.. _objs.Where(o => o.Value is TableDefinition).Select(o => new object?[] { o.Key, true, true })] },
        NamedTableReference { SchemaObject: var o } => _objs.GetValueOrDefault(Nm(o)) as Table ?? throw Err(208, $"Invalid object name '{Nm(o)}'."),
        _ => (Table)V(((VariableTableReference)r).Variable.Name).V!
    };

    Table Mk(TableDefinition d) => new() { Cols = [.. d.ColumnDefinitions.Select(c => c.IdentityOptions == null ? new Col(c.ColumnIdentifier.Value, TyOf(c.DataType)) : throw No(c))] };

    void Create(string n, object o)
    {
        Write();
        _objs[n] = _objs.ContainsKey(n) ? throw Err(2714, $"There is already an object named '{n}' in the database.") : o;
    }

    void Exec(ExecuteSpecification s)
    {
        var r = (ExecutableProcedureReference)s.ExecutableEntity;
        var (ps, n, nv) = (r.Parameters, Nm(r.ProcedureReference.ProcedureReference.Name), new Dictionary<string, Var>(Ci));
        // An unknown procedure fails here as error 50000, not as SQL Server's error 2812.
        var p = (Proc)_objs[n];
        // Reparsed alone, so ERROR_LINE inside it counts from its CREATE line.
        var def = (ProcedureStatementBody)Parse(p.Text, out _).Batches[0].Statements[0];
        List<Action> outs = [];
        foreach (var f in def.Parameters)
        {
            var fn = f.VariableName.Value;
            var a = ps.FirstOrDefault(x => Ci.Equals(x.Variable?.Name, fn)) ?? (ps.ElementAtOrDefault(def.Parameters.IndexOf(f)) is { Variable: null } x ? x : null);
            // A parameter with no argument and no default is set to NULL rather than raising error
            // 201, and unmatched arguments are ignored rather than rejected.
            var v = nv[fn] = Decl(f.DataType, a?.ParameterValue is { } pv and not DefaultLiteral ? pv : f.Value);
            if (a is { IsOutput: true, ParameterValue: VariableReference o }) outs.Add(() => Put(V(o.Name), v.V));
        }
        var (st, rc) = ((_vars, _proc, _line, _ret), 0);
        (_vars, _proc, _ret) = (nv, n, 0);
        try { Run(def.StatementList.Statements); rc = _ret; }
        finally { (_vars, _proc, _line, _ret) = st; }
        outs.ForEach(o => o());
        if (s.Variable is { } rv) Put(V(rv.Name), rc);
    }

    void Write() { if (_doomed) throw Err(3930, "The current transaction cannot be committed and cannot support operations that write to the log file. Roll back the transaction."); }

    void Rollback() { if (_saved is { } s) _objs = s; (_saved, _tran, _doomed) = (null, 0, false); }

    StatementExecutionException Err(int n, string m, int sev = 16, int st = 1) => new(m, sev, n) { State = st, LineNumber = _line, Procedure = _proc };

    StatementExecutionException No(object f) => Err(50000, $"The stand-in can't run this: {f}");

    static string Nm(SchemaObjectName o) => o.BaseIdentifier.Value;

    Var V(string n) => _vars.GetValueOrDefault(n) ?? throw Err(137, $"Must declare the scalar variable \"{n}\".");

    /// <summary>
    /// An integer literal beyond the int range fails here, whereas SQL Server reads it as a
    /// numeric.
    /// </summary>
    object? Ev(ScalarExpression? e) => e switch
    {
        null or NullLiteral => null,
        IntegerLiteral l => int.Parse(l.Value),
        NumericLiteral l => To(l.Value, 3),
        StringLiteral l => l.Value,
        VariableReference v => V(v.Name).V,
        GlobalVariableExpression g => Fn(null, g.Name.ToUpperInvariant()),
        ColumnReferenceExpression { ColumnType: ColumnType.Wildcard } => 1,
        ColumnReferenceExpression c => _row.V[Idx(_row.C, c)],
        ParenthesisExpression p => Ev(p.Expression),
        BinaryExpression b => Arith(b.BinaryExpressionType, Ev(b.FirstExpression), Ev(b.SecondExpression)),
        SearchedCaseExpression c => Ev(c.WhenClauses.FirstOrDefault(w => Test(w.WhenExpression) == true) is { } w ? w.ThenExpression : c.ElseExpression),
        CastCall c => Conv(Ev(c.Parameter), TyOf(c.DataType, 30)),
        ConvertCall c => Conv(Ev(c.Parameter), TyOf(c.DataType, 30)),
        FunctionCall f => Fn(f, f.FunctionName.Value.ToUpperInvariant()),
        _ => throw No(e)
    };

    object? Fn(FunctionCall? f, string n)
    {
        object? A(int i) => Ev(f!.Parameters[i]);
        // SCOPE_IDENTITY is always NULL here. OBJECTPROPERTY gives 1 for both ExecIs properties of
        // any non-null id, whereas SQL Server reports the real settings.
        return n switch
        {
            "@@TRANCOUNT" => _tran, "@@ROWCOUNT" => _rc,
            "ISNULL" => A(0) ?? A(1),
            "UPPER" => (A(0) as string)?.ToUpperInvariant(),
            "ERROR_NUMBER" => _cur?.Number, "ERROR_SEVERITY" => _cur?.SeverityClass, "ERROR_STATE" => _cur?.State,
            "ERROR_LINE" => _cur?.LineNumber, "ERROR_PROCEDURE" => _cur?.Procedure, "ERROR_MESSAGE" => _cur?.Message,
            "SCOPE_IDENTITY" => null,
            "XACT_STATE" => _tran == 0 ? 0 : _doomed ? -1 : 1,
            "OBJECT_ID" => (_objs.GetValueOrDefault(Str(A(0)).Split('.')[^1]) as Obj)?.Id,
            "OBJECT_DEFINITION" => _objs.Values.OfType<Proc>().FirstOrDefault(p => p.Id.Equals(A(0)))?.Text,
            "OBJECTPROPERTY" => A(0) is null ? null : Str(A(1)).ToUpperInvariant() is "EXECISQUOTEDIDENTON" or "EXECISANSINULLSON" ? 1 : 0,
            "COUNT" => _grp!.Count(r => { _row = (_row.C, r); return A(0) != null; }),
            _ => throw No(n)
        };
    }

    /// <summary>
    /// Only single comparisons are supported; AND, OR, NOT, IS NULL and EXISTS raise error 50000.
    /// </summary>
    bool? Test(BooleanExpression b) => b is not BooleanComparisonExpression c ? throw No(b)
        : Cmp(Ev(c.FirstExpression), Ev(c.SecondExpression)) is not int r ? null : c.ComparisonType switch
        {
            BooleanComparisonType.Equals => r == 0, BooleanComparisonType.GreaterThan => r > 0, BooleanComparisonType.LessThan => r < 0,
            BooleanComparisonType.GreaterThanOrEqualTo => r >= 0, BooleanComparisonType.LessThanOrEqualTo => r <= 0, _ => r != 0
        };

    int? Cmp(object? a, object? b)
    {
        if (a is null || b is null) return null;
        if (a is string s && b is string t) return Ci.Compare(s.TrimEnd(), t.TrimEnd());
        var k = Math.Max(Rank(a), Rank(b));
        return ((IComparable)To(a, k)).CompareTo(To(b, k));
    }

    object? Arith(BinaryExpressionType op, object? a, object? b)
    {
        if (a is null || b is null) return null;
        if (a is string s && b is string t && op == Add) return s + t;
        var k = Math.Max(2, Math.Max(Rank(a), Rank(b)));
        dynamic x = To(a, k), y = To(b, k);
        if (op == Divide && y == 0) throw Err(8134, "Divide by zero error encountered.");
        return op switch { Add => x + y, Subtract => x - y, Multiply => x * y, Divide => x / y, _ => throw No(op) };
    }

    static int Rank(object v) => Array.IndexOf(Types, v.GetType());

    int ToInt(object? v) => (int)To(v ?? 0, 2);

    object To(object v, int k)
    {
        try { return k == 0 ? Str(v) : Convert.ChangeType(v is decimal d && k == 2 ? Math.Truncate(d) : v, Types[k], Inv); }
        catch { throw Err(245, $"Conversion failed when converting the varchar value '{Str(v)}' to data type {Kinds[k].Split(' ')[0]}."); }
    }

    /// <summary>
    /// money rounds to whole units here because its scale defaults to 0, while SQL Server's money
    /// keeps four decimal places.
    /// </summary>
    object? Conv(object? v, Ty? t) => v is null || t is null ? v : Array.FindIndex(Kinds, g => g.Split(' ').Contains(t.N)) switch
    {
        < 0 => v,
        0 => Str(v) is var s && s.Length > t.L ? s[..t.L] : s,
        3 => Math.Round((decimal)To(v, 3), t.S, MidpointRounding.AwayFromZero) + new decimal(0, 0, 0, false, (byte)t.S),
        var k => To(v, k)
    };

    static Ty? TyOf(DataTypeReference? d, int len = 1) => d is SqlDataTypeReference s
        ? new(s.SqlDataTypeOption.ToString().ToLowerInvariant(), P(s, 0, len), P(s, 1, 0)) : null;

    static int P(SqlDataTypeReference s, int i, int d) => s.Parameters.Count <= i ? d : int.Parse(s.Parameters[i].Value);

    static string Str(object? v) => v is bool b ? (b ? "1" : "0") : Convert.ToString(v, Inv)!;

    Table Query(QueryExpression e, bool emit = false)
    {
        var (q, r0, g0, agg) = ((QuerySpecification)e, _row, _grp, new AggFinder());
        var (src, els) = (q.TopRowFilter == null ? Tab(q.FromClause?.TableReferences[0]) : throw No(q.TopRowFilter), q.SelectElements);
        var res = new Table { Cols = [.. els.SelectMany(el => el switch
        {
            SelectScalarExpression x => [new Col(x.ColumnName?.Value ?? (x.Expression is ColumnReferenceExpression c ? Last(c) : ""))],
            SelectStarExpression => src.Cols,
            _ => []
        })] };
        if (emit && els[0] is not SelectSetVariable) _sets.Add(new(res.Cols.ConvertAll(c => c.Name), res.Rows));
        q.Accept(agg);
        try
        {
            var rows = Where(src, q.WhereClause);
            // Any COUNT makes the query one aggregate row over all rows that pass WHERE. GROUP BY
            // is ignored, unlike in SQL Server.
            if (agg.Found) (_grp, rows) = (rows, [rows.FirstOrDefault() ?? new object?[src.Cols.Count]]);
            foreach (var r in rows)
            {
                _row = (src.Cols, r);
                res.Rows.Add([.. els.SelectMany(el => el switch
                {
                    SelectScalarExpression x => [Ev(x.Expression)],
                    SelectSetVariable v => [Assign(v.Variable.Name, v.AssignmentKind, Ev(v.Expression))],
                    _ => r
                })]);
            }
            return res;
        }
        finally { (_row, _grp) = (r0, g0); }
    }

    List<object?[]> Where(Table t, WhereClause? w) =>
        [.. t.Rows.Where(r => { _row = (t.Cols, r); return w == null || Test(w.SearchCondition) == true; })];

    int Idx(List<Col> c, ColumnReferenceExpression r) => c.FindIndex(x => Ci.Equals(x.Name, Last(r)));

    static string Last(ColumnReferenceExpression c) => c.MultiPartIdentifier.Identifiers[^1].Value;

    sealed class AggFinder : TSqlFragmentVisitor
    {
        public bool Found;
        public override void Visit(FunctionCall f) => Found |= Ci.Equals(f.FunctionName.Value, "COUNT");
    }
}

sealed record Ty(string N, int L, int S);
sealed record Col(string Name, Ty? T = null);
sealed class Var { public Ty? T; public object? V; }
class Obj { static int _ids; public readonly int Id = ++_ids; }
sealed class Proc(string text) : Obj { public string Text = text; }
sealed class Abort : Exception;

sealed class Table : Obj
{
    public List<Col> Cols = [];
    public List<object?[]> Rows = [];
    public Table Copy() { var t = (Table)MemberwiseClone(); t.Rows = Rows.ConvertAll(r => (object?[])r.Clone()); return t; }
}
