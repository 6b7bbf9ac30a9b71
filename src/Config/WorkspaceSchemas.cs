/*
 * Defines the data shapes for a workspace: its config of projects, favorites and inventory
 * settings, and the immutable records an inventory scan produces. A scan result holds known
 * projects, candidates and a snapshot, which bundles the workspace root, the generation time, the
 * items and the scan statistics.
 */
namespace Garralia.Config;

/// <summary>
/// Every list is initialised, so a config that omits a section still gets an empty collection
/// rather than null.
/// </summary>
public sealed class WorkspaceConfig
{
    public string Name { get; init; } = "GARRALIA Workspace";
    public List<WorkspaceProject> Projects { get; init; } = new();
    public List<WorkspaceFavorite> Favorites { get; init; } = new();
    public WorkspaceInventorySettings Inventory { get; init; } = new();
}

public sealed class WorkspaceProject
{
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public string Path { get; init; } = "";
    public bool Disabled { get; init; }
    public List<string> Tags { get; init; } = new();
    public List<string> ToolFamilies { get; init; } = new();

    // Optional metadata for persisted known projects.
    public string? DetectedBy { get; init; }
    public DateTimeOffset? LastValidatedUtc { get; init; }
}

/// <summary>
/// A favorite points to a workflow by its Id inside the project at ProjectPath.
/// </summary>
public sealed class WorkspaceFavorite
{
    public string Label { get; init; }
    public string ProjectPath { get; init; } = "";
    public string WorkflowId { get; init; } = "";
}

/// <summary>
/// None of these members has an initializer, so unless set, Enabled is false, MaxDepth is 0 and
/// both lists are null.
/// </summary>
public sealed class WorkspaceInventorySettings
{
    public bool Enabled { get; init; }
    public int MaxDepth { get; init; }
    public List<string> ExcludeDirs { get; init; }
    public List<string> IncludeMarkers { get; init; }
}

/// <summary>
/// Kinds lists every detected kind and PrimaryKind picks one, while Depth records how far below the
/// root the item lies.
/// </summary>
public sealed record WorkspaceInventoryItem(
    string Id,
    string RootPath,
    string DisplayName,
    IReadOnlyList<WorkspaceInventoryKind> Kinds,
    WorkspaceInventoryKind PrimaryKind,
    int Depth,
    bool HasDevtoolConfig,
    bool SuggestedInit,
    IReadOnlyList<string> Warnings);

/// <summary>
/// DurationMs is a long that holds the scan time in milliseconds.
/// </summary>
public sealed record WorkspaceInventoryScanStats(
    int DirectoriesScanned,
    int MarkerHits,
    int KnownCount,
    int CandidateCount,
    long DurationMs);

public sealed record WorkspaceInventorySnapshot(
    string WorkspaceRoot,
    DateTimeOffset GeneratedAtUtc,
    IReadOnlyList<WorkspaceInventoryItem> Items,
    WorkspaceInventoryScanStats ScanStats);

public sealed record WorkspaceInventoryScanResult(
    string WorkspaceRoot,
    IReadOnlyList<WorkspaceInventoryItem> KnownProjects,
    IReadOnlyList<WorkspaceInventoryItem> Candidates,
    WorkspaceInventorySnapshot Snapshot);
