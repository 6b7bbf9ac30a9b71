namespace Garralia.Config;

/// <summary>
/// How legacy targets-only configs are treated; Strict rejects them, Compat converts them.
/// </summary>
public enum LegacyMode
{
    Strict,
    Compat
}
