/*
 * Immutable record holding a project name and optional backend and frontend strings.
 */
namespace Garralia.Core;

public sealed record ScaffoldingOptions(
    string ProjectName,
    string? Backend,
    string? Frontend);
