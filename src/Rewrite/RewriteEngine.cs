/*
 * Rewrites a piece of T-SQL before it goes to the server. A visitor first marks token positions:
 * shadowed global variables and error functions to swap for prefixed debugger variables, tokens
 * that name a table being created, and variables passed as EXECUTE arguments. Render then copies
 * tokens one by one. It substitutes those marks, replaces table variable names with their shadow
 * tables, and maps #temp names through the context's name scope. Any declarations needed for
 * table-valued arguments are gathered into a prelude that is placed before all the text.
 */
using System.Text;

namespace TsqlDbg.Core.Rewrite;

public sealed class RewriteContext(string nonce, Func<VariableSlot, string> slotParameterName)
{
    public string Prefix { get; } = "@__dbg" + nonce;
    public Func<VariableSlot, string> SlotParameterName { get; } = slotParameterName;
    public ITempNameScope? TempNames { get; set; }
    public IReadOnlyList<TableShadow> TableVariables { get; set; } = [];
    public ErrorContextValues? Error { get; set; }
    public bool QuotedIdentifier { get; set; } = true;
}

public sealed class RewriteEngine(int compatLevel)
{
    /// <summary>
    /// Keys match without regard to case, so error_number and ERROR_NUMBER map alike; a function
    /// call is matched by its bare name only.
    /// </summary>
    private static readonly Dictionary<string, string> Shadowed = new(StringComparer.OrdinalIgnoreCase)
    {
        ["@@ROWCOUNT"] = "_rowcount", ["@@ERROR"] = "_error", ["SCOPE_IDENTITY"] = "_identity", ["ERROR_NUMBER"] = "_errnumber",
        ["ERROR_SEVERITY"] = "_errseverity", ["ERROR_STATE"] = "_errstate", ["ERROR_LINE"] = "_errline", ["ERROR_PROCEDURE"] = "_errprocedure", ["ERROR_MESSAGE"] = "_errmessage",
    };

    // Text that does not parse is sent unchanged.
    public string Rewrite(string sql, RewriteContext context)
    {
        var script = ScriptParser.ParseScript(sql, context.QuotedIdentifier, compatLevel, out var errors);
        // On a clean parse, the whole token stream is rendered, from index 0 through the last
        // token.
        return errors.Count > 0 ? sql : Render(script, context, 0, script.ScriptTokenStream.Count - 1);
    }

    /// <summary>
    /// first and last are inclusive indexes into the fragment's whole script token stream, so a
    /// caller can render a sub-range of a larger script.
    /// </summary>
    public string Render(TSqlFragment fragment, RewriteContext context, int first, int last)
    {
        var tokens = fragment.ScriptTokenStream;
        var marks = new Marks();
        // Marks are collected over the whole fragment even when first and last cover only part of
        // it.
        fragment.Accept(marks);
        var (prelude, text) = (new StringBuilder(), new StringBuilder());
        for (var i = first; i <= last; i++)
        {
            var token = tokens[i].Text ?? "";
            var bare = token.Trim('[', ']');
            if (marks.Replaced.TryGetValue(i, out var replaced))
            {
                text.Append(context.Prefix + replaced.Suffix);
                // Jumps to the last token of the replaced expression, such as the closing
                // parenthesis of ERROR_NUMBER ( ); the loop increment then moves past it.
                i = replaced.Last;
            }
            else if (token.StartsWith('@') && context.TableVariables.FirstOrDefault(s => s.Name.Equals(token, StringComparison.OrdinalIgnoreCase)) is { } shadow)
            {
                // A table-valued argument takes only a variable of its type, so one is filled from the shadow.
                var argument = marks.ExecArguments.Contains(i) && shadow.TypeName != null;
                // The prelude declares a local variable of the table type under the original name
                // and copies the shadow's rows into it; it is emitted ahead of all the text, so
                // the declaration comes before the EXEC.
                if (argument) prelude.Append($"DECLARE {token} {shadow.TypeName}; INSERT INTO {token} SELECT * FROM {shadow.ShadowName}; ");
                text.Append(argument ? token : shadow.ShadowName);
            }
            else if (bare.StartsWith('#') && context.TempNames != null)
                text.Append(marks.Created.Contains(i) ? context.TempNames.NameCreated(bare) : context.TempNames.Resolve(bare));
            else text.Append(token);
        }
        return prelude.Append(text).ToString();
    }

    private sealed class Marks : TSqlFragmentVisitor
    {
        /// <summary>
        /// Keyed by the first token index of a replaced expression; the value holds the suffix and
        /// the last token index to skip to.
        /// </summary>
        public Dictionary<int, (string Suffix, int Last)> Replaced { get; } = [];
        public HashSet<int> Created { get; } = [];
        public HashSet<int> ExecArguments { get; } = [];

        public override void Visit(GlobalVariableExpression node) => Replace(node, node.Name);
        public override void Visit(FunctionCall node) => Replace(node, node.FunctionName.Value);
        public override void Visit(CreateTableStatement node) => Mark(Created, node.SchemaObjectName);
        public override void Visit(SelectStatement node) => Mark(Created, node.Into);
        /// <summary>
        /// Only bare variable arguments are marked: for any other value the cast yields null, and
        /// Mark then adds nothing.
        /// </summary>
        public override void Visit(ExecuteParameter node) => Mark(ExecArguments, node.ParameterValue as VariableReference);

        private void Replace(TSqlFragment node, string name)
        {
            if (Shadowed.TryGetValue(name, out var suffix)) Replaced[node.FirstTokenIndex] = (suffix, node.LastTokenIndex);
        }

        private static void Mark(HashSet<int> set, TSqlFragment? fragment)
        {
            // Adds every token index the fragment spans; a null fragment adds nothing because the
            // loop condition fails at once.
            for (var i = fragment?.FirstTokenIndex ?? 0; fragment != null && i <= fragment.LastTokenIndex; i++) set.Add(i);
        }
    }
}
