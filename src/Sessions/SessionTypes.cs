/*
 * Outcome kinds, the fault exception and the server error record used by sessions.
 */
namespace TsqlDbg.Core.Sessions;

public enum ReplOutcome { Rendered, Refused }

public enum SetVariableOutcome { Applied, Refused }

public sealed class SessionFaultException(string message) : Exception(message);

public sealed record TraceErrorRecord(int Number, int Severity, int State, int? Line, string? Procedure, string Message);
