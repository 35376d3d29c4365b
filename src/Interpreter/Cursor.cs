/*
 * Lowers a statement tree into a flat list of nodes and tracks a position in it. IF, WHILE, BREAK,
 * CONTINUE, GOTO and TRY become predicate nodes and jumps, whose targets are patched once their
 * ends are known. The constructor patches GOTO targets from the collected labels and settles on
 * the first node that carries an action. After each step the caller moves on with Advance and a
 * signal, or with JumpTo, ResumeAfter or EnterCatch, and every move skips hidden jumps. The scalar
 * and table variable declarations collected during lowering are exposed for building the frame.
 */
using static TsqlDbg.Core.Interpreter.InterpreterAction;

namespace TsqlDbg.Core.Interpreter;

// Walks a frame's statements, lowered once into a flat list of nodes; a node without an action is a hidden jump, never a stop.
public sealed class Cursor
{
    /// <summary>
    /// For a predicate, Target is the false branch; for a jump or RETURN, it is the destination. It
    /// is -1 until patched.
    /// </summary>
    private sealed class Node(InterpreterAction? action, int target)
    {
        public readonly InterpreterAction? Action = action;
        public int Target = target;
    }

    private readonly List<Node> _nodes = [];
    /// <summary>
    /// Each lowered statement's node range, from its first node up to the first node after it.
    /// </summary>
    private readonly Dictionary<TSqlStatement, (int Start, int End)> _spans = [];
    private readonly Dictionary<string, int> _labels = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(Node Node, string Label)> _gotos = [];
    /// <summary>
    /// Enclosing loops, each holding its start index and the nodes to patch to the loop exit.
    /// </summary>
    private readonly Stack<(int Start, List<Node> Breaks)> _loops = [];
    private readonly List<TryRegion> _regions = [];
    private readonly List<VariableDeclaration> _declarations = [], _tableVariables = [];
    private readonly Func<DataTypeReference, bool> _isTableType;
    private int _position;

    public Cursor(IEnumerable<TSqlStatement> body, Func<DataTypeReference, bool> isTableType)
    {
        _isTableType = isTableType;
        foreach (var statement in body) Lower(statement);
        // Labels may follow their GOTO, so targets are patched only after all lowering. An
        // undefined label makes the indexer throw.
        foreach (var (node, label) in _gotos) node.Target = _labels[label];
        Settle();
    }

    public IReadOnlyList<VariableDeclaration> Declarations => _declarations;
    public IReadOnlyList<VariableDeclaration> TableVariables => _tableVariables;
    /// <summary>
    /// Completion also covers RETURN, whose int.MaxValue target lies past the end.
    /// </summary>
    public bool IsCompleted => _position >= _nodes.Count;
    public StatementUnit? Current => IsCompleted ? null : _nodes[_position].Action!.Unit;
    /// <summary>
    /// True when the position lies inside the TRY part of any region, at any nesting depth.
    /// </summary>
    public bool InArmedTry => _regions.Any(r => r.TryStart <= _position && _position < r.TryEnd);

    public InterpreterAction Peek() => IsCompleted ? throw new InvalidOperationException("Cursor is completed; nothing to step.") : _nodes[_position].Action!;

    public void Advance(AdvanceSignal signal)
    {
        var node = _nodes[_position];
        // Jumps and RETURN always take their target. A predicate takes it only when it evaluated
        // to false, and every other action falls through. So a false IF lands on its first ELSE
        // node.
        var taken = node.Action is Jump or ReturnFromFrame || node.Action is EvaluatePredicate && signal is AdvanceSignal.PredicateEvaluated { Value: false };
        MoveTo(taken ? node.Target : _position + 1);
    }

    public void JumpTo(StatementUnit unit) => MoveTo(IndexOf(unit));

    /// <summary>
    /// Continues at the first node after the statement's whole subtree.
    /// </summary>
    public void ResumeAfter(TSqlStatement child) => MoveTo(_spans[child].End);

    public void CompleteSubtree() => ResumeAfter(Current!.Fragment);

    public TryRegion? FindCatch(StatementUnit unit)
    {
        var at = IndexOf(unit);
        // Picks the innermost enclosing TRY, the region with the greatest start that contains the
        // unit. A unit not in the list gives -1, which no region contains, so the result is null.
        return _regions.Where(r => r.TryStart <= at && at < r.TryEnd).MaxBy(r => r.TryStart);
    }

    public void EnterCatch(TryRegion region) => MoveTo(region.CatchStart);

    public bool InCatch(TryRegion region) => region.CatchStart <= _position && _position < region.CatchEnd;

    private int IndexOf(StatementUnit unit) => _nodes.FindIndex(n => n.Action?.Unit == unit);

    private void MoveTo(int position)
    {
        _position = position;
        Settle();
    }

    private void Settle()
    {
        while (_position < _nodes.Count && _nodes[_position].Action == null) _position = _nodes[_position].Target;
    }

    private Node Emit(InterpreterAction? action, int target = -1)
    {
        _nodes.Add(new Node(action, target));
        return _nodes[^1];
    }

    private void LowerAll(StatementList? list)
    {
        foreach (var statement in list?.Statements ?? []) Lower(statement);
    }

    private void Lower(TSqlStatement statement)
    {
        // start is the index of the first node this statement emits.
        var (start, unit) = (_nodes.Count, StatementUnit.Of(statement));
        switch (statement)
        {
            case BeginEndBlockStatement block: LowerAll(block.StatementList); break;
            // Emits no node. The name, with its colon trimmed, maps to the next node index, so a
            // GOTO lands on the statement after the label.
            case LabelStatement label: _labels[label.Value.TrimEnd(':')] = start; break;
            // Layout: predicate, THEN nodes, a hidden skip-else jump, ELSE nodes. The false target
            // is the first ELSE node. Without an ELSE, both targets point to the same index.
            case IfStatement ifStatement:
                var test = Emit(new EvaluatePredicate(unit));
                Lower(ifStatement.ThenStatement);
                var skipElse = Emit(null);
                test.Target = _nodes.Count;
                if (ifStatement.ElseStatement != null) Lower(ifStatement.ElseStatement);
                skipElse.Target = _nodes.Count;
                break;
            case WhileStatement whileStatement:
                // Layout: predicate, body, hidden jump back to the start. The predicate is
                // recorded as a break so that its false target is patched to the loop exit.
                _loops.Push((start, [Emit(new EvaluatePredicate(unit))]));
                Lower(whileStatement.Statement);
                Emit(null, start);
                // The predicate's false-target and every BREAK leave the loop.
                foreach (var exit in _loops.Pop().Breaks) exit.Target = _nodes.Count;
                break;
            case BreakStatement: _loops.Peek().Breaks.Add(Emit(new Jump(unit))); break;
            // CONTINUE jumps back to the loop's predicate.
            case ContinueStatement: Emit(new Jump(unit), _loops.Peek().Start); break;
            case GoToStatement goTo: _gotos.Add((Emit(new Jump(unit)), goTo.LabelName.Value)); break;
            // Layout: TRY nodes, a hidden skip-catch jump, CATCH nodes. The region's TryEnd is the
            // skip jump's index and excludes it.
            case TryCatchStatement tryCatch:
                LowerAll(tryCatch.TryStatements);
                var skipCatch = Emit(null);
                var catchStart = _nodes.Count;
                LowerAll(tryCatch.CatchStatements);
                skipCatch.Target = _nodes.Count;
                _regions.Add(new TryRegion(start, catchStart - 1, catchStart, _nodes.Count));
                break;
            // int.MaxValue moves the position past the end, completing the cursor.
            case ReturnStatement returnStatement: Emit(new ReturnFromFrame(unit, returnStatement.Expression), int.MaxValue); break;
            case WaitForStatement: Emit(new WaitFor(unit)); break;
            // Only a bare THROW gets its own action. THROW with arguments runs as an ordinary unit
            // of sub-kind Throw.
            case ThrowStatement { ErrorNumber: null }: Emit(new Rethrow(unit)); break;
            case DeclareTableVariableStatement table:
                _tableVariables.Add(new VariableDeclaration(table.Body.VariableName.Value, "TABLE", null, table.Body));
                Emit(new TableVarDeclare(unit));
                break;
            // Sorts each declarator: table types go to table variables, CURSOR types are dropped,
            // and the rest share one DeclareVariables node. "DECLARE @a int = 1, @c CURSOR" yields
            // only @a.
            case DeclareVariableStatement declare:
                var scalars = new List<VariableDeclaration>();
                foreach (var element in declare.Declarations)
                {
                    var declaration = new VariableDeclaration(element.VariableName.Value, ScriptParser.TextOf(element.DataType),
                        element.Value == null ? null : ScriptParser.TextOf(element.Value), element);
                    if (_isTableType(element.DataType)) _tableVariables.Add(declaration);
                    else if (element.DataType is not SqlDataTypeReference { SqlDataTypeOption: SqlDataTypeOption.Cursor }) scalars.Add(declaration);
                }
                _declarations.AddRange(scalars);
                Emit(new DeclareVariables(unit, scalars));
                break;
            default: Emit(new ExecuteUnit(unit)); break;
        }
        // Recorded after the children, so nested statements get their own spans first.
        _spans[statement] = (start, _nodes.Count);
    }
}
