namespace Garralia.Config;

/// <summary>
/// What to do about a missing tool; Prompt is the zero value, used when the JSON key is missing.
/// </summary>
public enum InstallPolicy
{
    Prompt,
    Auto,
    Never
}
