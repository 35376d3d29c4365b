/*
 * Runs each sample script or procedure through a Session from launch to completion and checks the
 * printed output, the stop dispositions and the variable values. Launch finds the shared scripts
 * by walking up to the solution folder. It seeds a fresh server with setup.sql, then builds and
 * initializes the session. RunToEnd steps until the session completes or breaks, gathering
 * messages, result rows and one disposition per step. Var reads a rendered variable from the last
 * frame.
 */
using TsqlDbg.Core.Interpreter;
using TsqlDbg.Core.Sessions;
using TsqlDbg.Core.Settings;
using TsqlDbg.Core.Tracing;
using TsqlDbg.StandIn;
using static TsqlDbg.Core.Interpreter.StepDisposition;

namespace TsqlDbg.Core.Tests;

// Each job as the example runs it, on the stand-in and the scripts of ../shared/scripts.
public class SessionJobTests
{
    private static string Script(string name)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "TsqlDbg.slnx"))) dir = dir.Parent!;
        return File.ReadAllText(Path.Combine(dir.FullName, "../shared/scripts", name));
    }

    private static async Task<Session> Launch(string? script, string? procedure = null, params string[] args)
    {
        var server = new StandInServer();
        await server.ExecuteAsync(Script("setup.sql"), default);
        var session = new Session(new SessionOptions
        {
            Mode = procedure == null ? LaunchMode.Script : LaunchMode.Procedure, Script = script == null ? null : Script(script), Procedure = procedure,
            Args = args.Select(a => a.Split('=')).ToDictionary(a => a[0], a => a[1]),
        }, server, new TextTraceSink(TextWriter.Null));
        // The session is initialized before any step is taken.
        await session.InitializeAsync(default);
        return session;
    }

    private static async Task<(List<string> Prints, List<StepDisposition> Stops)> RunToEnd(Session session, StepKind kind = StepKind.Over)
    {
        var (prints, stops) = (new List<string>(), new List<StepDisposition>());
        while (!session.IsCompleted && !session.IsBroken)
        {
            var (sets, messages) = await session.StepAsync(kind, default);
            // Only messages starting with a lowercase letter or "Msg" are kept. Result rows are
            // kept too, each row joined by commas, so a row (1, alpha) becomes "1,alpha".
            prints.AddRange(messages.Where(m => char.IsLower(m[0]) || m.StartsWith("Msg")).Concat(sets.SelectMany(s => s.Rows).Select(r => string.Join(",", r))));
            stops.Add(session.LastStep!.Disposition);
        }
        return (prints, stops);
    }

    private static string Var(Session session, string name) => session.Frames[^1].RenderVariables()[name];

    [Fact]
    public async Task ScriptStepsOverEveryBatch()
    {
        var session = await Launch("steps.sql");
        var (prints, stops) = await RunToEnd(session);
        Assert.Equal(["1,alpha", "3,alpha", "total 4", "pong", "log rows 1"], prints);
        Assert.Equal((Completed, "1"), (stops[^1], Var(session, "@c")));
    }

    [Fact]
    public async Task ErrorsAreCaughtContinuedRethrownAndDoomed()
    {
        var (prints, stops) = await RunToEnd(await Launch("errors.sql"));
        Assert.Equal(["caught 8134", "Msg 8134, Level 16, State 1, Line 10\nDivide by zero error encountered.", "after unhandled", "inner custom failure",
            "Msg 50001, Level 16, State 1, Line 13\ncustom failure"], prints);
        // Performed stops are filtered out, leaving only the error outcomes in the order they
        // occurred.
        Assert.Equal([Caught, UnhandledContinued, Caught, UnhandledTerminated], stops.Where(s => s != Performed));
        var session = await Launch("errors.sql");
        session.BreakOnAllErrors = true;
        // With BreakOnAllErrors set, the first error first stops as FaultPending, and only the
        // following step reports it as Caught.
        Assert.Equal([Performed, FaultPending, Caught], (await RunToEnd(session)).Stops.Take(3));
        (prints, stops) = await RunToEnd(await Launch("doomed.sql"));
        Assert.Equal(["state -1", "0", "trancount 0"], prints);
        Assert.Single(stops, EngineAttention);
    }

    [Fact]
    public async Task ProcedureLaunchSeedsArgsAndDefaults()
    {
        var session = await Launch(null, "dbo.AddTax", "@amount=50", "@rat=0.1");
        // The misspelled @rat does not bind, and a launch warning suggests @rate.
        Assert.Contains(session.LaunchWarnings, w => w.Contains("Did you mean @rate"));
        await RunToEnd(session);
        // Because @rat never bound, @rate keeps its default of 0.20, and 50.00 with 20% added
        // gives 60.00.
        Assert.Equal(["50.00", "0.20", "60.00"], session.Frames[0].RenderVariables().Values);
        // Launching the procedure with no arguments at all is refused with
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Launch(null, "dbo.AddTax"));
    }

    [Fact]
    public async Task StepIntoBindsArgumentsAndReturnsOutputsAndReturnCode()
    {
        var session = await Launch("caller.sql");
        await session.StepAsync(StepKind.Over, default);
        // The Over step runs the first statement, and the Into step enters dbo.AddTax, so the last
        // frame shows its bound parameters.
        await session.StepAsync(StepKind.Into, default);
        Assert.Equal(("dbo.AddTax", "100.00", "0.20"), (session.Frames[^1].Module.ToString(), Var(session, "@amount"), Var(session, "@rate")));
        var (prints, stops) = await RunToEnd(session, StepKind.Into);
        Assert.Equal(["rc 2 total 120.00", "2,two"], prints);
        // Stepping Into throughout produces two ReturnStop dispositions.
        Assert.Equal(2, stops.Count(s => s == ReturnStop));
    }

    [Fact]
    public async Task ConditionWatchConsoleAndSetVariable()
    {
        var session = await Launch("steps.sql");
        for (var i = 0; i < 4; i++) await session.StepAsync(StepKind.Over, default);
        Assert.True((await session.EvaluateConditionAsync("@name = 'alpha'", default)).result);
        Assert.Equal("ALPHA", await session.EvaluateWatchAsync("UPPER(@name)", 0, default));
        await session.EvaluateReplAsync("SET @total = 42", 0, default);
        // The text "7" is converted to the variable's type and applied. The following "abc" is
        // refused with a conversion message, so @i keeps 7.
        Assert.Equal(7, (await session.SetVariableAsync(0, "@i", "7", default)).AppliedValue);
        Assert.Contains("Conversion failed", (await session.SetVariableAsync(0, "@i", "abc", default)).RefusalReason);
        Assert.Equal(("42", "7"), (Var(session, "@total"), Var(session, "@i")));
    }
}
