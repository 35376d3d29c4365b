namespace TsqlDbg.Core.Routing;

public sealed record ErrorContext(ErrorContextValues Values, int FrameOrdinal, TryRegion Region);

public static class ErrorRouter
{
    // The innermost TRY around the unit in the top frame, else around each caller's call site.
    public static (int FrameOrdinal, TryRegion Region)? FindHandler(IReadOnlyList<Frame> frames, StatementUnit unit)
    {
        for (var i = frames.Count - 1; i >= 0; i--)
        {
            var at = i == frames.Count - 1 ? unit : frames[i + 1].CallSite!.Unit;
            if (frames[i].Cursor.FindCatch(at) is { } region) return (i, region);
        }
        return null;
    }
}
