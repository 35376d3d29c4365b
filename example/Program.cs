using System.Text.RegularExpressions;
using TsqlDbg.Core.Batches;
using TsqlDbg.Core.DebuggeeConnection;
using TsqlDbg.Core.Execution;
using TsqlDbg.Core.Interpreter;
using TsqlDbg.Core.Sessions;
using TsqlDbg.Core.Settings;
using TsqlDbg.Core.Tracing;
using TsqlDbg.StandIn;

// Returns the argument after the first occurrence of the flag, or null when the flag is absent or
// is the last argument. For example, "--script a.sql" yields "a.sql".
string? Value(string flag) => args.SkipWhile(a => a != flag).Skip(1).FirstOrDefault();
bool Has(string flag) => args.Contains(flag);
string Show(object? value) => DisplayValue.Of(value).Text;

Session session;
try
{
    // Without --connection the session runs on the SQL Server stand-in.
    IStatementExecutor executor = Value("--connection") is { } cs ? await SqlStatementExecutor.OpenAsync(cs, default) : new StandInServer();
    // Each argument that follows "--arg" is split at its first '=', so "--arg @id=5" maps "@id" to
    // "5" under case-insensitive keys. A repeated name makes ToDictionary throw; the catch below
    // reports that and returns 1.
    session = new Session(new SessionOptions
    {
        Mode = Has("--procedure") ? LaunchMode.Procedure : LaunchMode.Script,
        Script = Value("--script") is { } file ? File.ReadAllText(file) : null,
        ScriptName = Path.GetFileName(Value("--script") ?? "script"),
        Procedure = Value("--procedure"),
        Args = args.Where((_, i) => i > 0 && args[i - 1] == "--arg").Select(a => a.Split('=', 2)).ToDictionary(a => a[0], a => a[1], StringComparer.OrdinalIgnoreCase),
        AllowConsoleWrites = Has("--allow-writes"),
        WaitFor = Has("--skip-waitfor") ? WaitForMode.Skip : WaitForMode.Run,
    }, executor, new TextTraceSink(Console.Error)) { BreakOnAllErrors = Has("--break-on-errors") };
    // Multiline lets ^ and $ match each line, so only lines holding nothing but GO separate
    // batches. Blank batches are skipped, and every batch runs before InitializeAsync.
    foreach (var batch in Value("--setup") is { } setup ? Regex.Split(File.ReadAllText(setup), @"^\s*GO\s*$", RegexOptions.Multiline) : [])
        if (batch.Trim().Length > 0) await executor.ExecuteAsync(batch, default);
    await session.InitializeAsync(default);
}
catch (Exception ex)
{
    Console.WriteLine("error: " + ex.Message);
    return 1;
}
foreach (var warning in session.LaunchWarnings) Console.WriteLine("warning: " + warning);
// The input is trimmed. The loop stops on "quit" or when ReadLine returns null at end of input.
while (Console.ReadLine()?.Trim() is { } line && line != "quit")
{
    // Separates the command word from the rest. "cond @x > 1" gives ("cond", "@x > 1"), and a
    // single word gives an empty rest.
    var (command, rest) = line.Split(' ', 2) is [var c, var r] ? (c, r.Trim()) : (line, "");
    // Index of the innermost frame, which watch, repl and set act on.
    var top = session.Frames.Count - 1;
    try
    {
        switch (command)
        {
            case "step" or "into" or "continue":
                // "continue" takes comma-separated integers, such as "continue 12,30", and turns
                // them into a set. Non-numeric text makes int.Parse throw, and the catch reports
                // it.
                var (sets, messages) = command == "continue"
                    ? await session.ContinueAsync(rest.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToHashSet(), default)
                    : await session.StepAsync(command == "into" ? StepKind.Into : StepKind.Over, default);
                // Prints the messages first. Each result set follows as a tab-separated header
                // line plus its rows. The last line shows the step disposition and, unless the
                // innermost cursor has completed, its current line.
                Console.WriteLine(string.Join("\n", messages.Concat(sets.SelectMany(s => s.Rows.Select(r => string.Join("\t", r.Select(Show))).Prepend(string.Join("\t", s.Columns))))
                    .Append($"-- {session.LastStep?.Disposition}" + (session.Frames[^1].Cursor.Current is { } at ? $" line {at.Span.StartLine}" : ""))));
                break;
            case "cond":
                var (result, error) = await session.EvaluateConditionAsync(rest, default);
                // Prints true or false when the condition evaluated, otherwise the error text.
                Console.WriteLine(result is { } truth ? truth ? "true" : "false" : error);
                break;
            case "watch":
                Console.WriteLine(await session.EvaluateWatchAsync(rest, top, default));
                break;
            case "repl":
                var repl = await session.EvaluateReplAsync(rest, top, default);
                Console.WriteLine(repl.Outcome == ReplOutcome.Rendered ? repl.Rendered : "refused: " + repl.RefusalMessage);
                break;
            case "set":
                // "set @x 5" gives name "@x" and value "5". With a single word, Last() returns
                // that same word as the value.
                var applied = await session.SetVariableAsync(top, rest.Split(' ', 2)[0], rest.Split(' ', 2).Last(), default);
                Console.WriteLine(applied.Outcome == SetVariableOutcome.Applied ? $"applied {Show(applied.AppliedValue)} {applied.Note}".Trim() : "refused: " + applied.RefusalReason);
                break;
            case "vars":
                foreach (var (name, text) in session.Frames[^1].RenderVariables()) Console.WriteLine($"{name} = {text}");
                break;
            case "stack":
                // Frames are listed innermost first.
                foreach (var frame in session.Frames.Reverse()) Console.WriteLine($"#{frame.Ordinal} {frame.Module} {frame.Cursor.Current?.Span.StartLine}");
                break;
            default:
                Console.WriteLine("error: unknown command " + command);
                break;
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine("error: " + ex.Message);
    }
}
// Teardown runs only when the loop ends normally.
await session.TeardownAsync();
return 0;
