/*
 * Pairs a declaration initializer's SQL text with its kind.
 */
namespace TsqlDbg.Core.Syntax;

public sealed record SourcedDeclarationInitializer(string Sql, DeclarationInitializerKind Kind);
