/*
 * Immutable positional record with value equality that bundles a project's scanned names, paths,
 * tool families, compose flag and root hints.
 */
using System.Collections.Generic;

namespace Garralia.Config;

public sealed record BootstrapScanResult(
    string ProjectRoot,
    string ProjectName,
    string ProjectType,
    IReadOnlyList<string> ToolFamilies,
    string DotnetWorkingDir,
    string NodeWorkingDir,
    string PythonRequirementsFile,
    bool HasDockerCompose,
    IReadOnlyList<string> RootHints);
