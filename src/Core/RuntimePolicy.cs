namespace Garralia.Core;

public static class RuntimePolicy
{
    /// <summary>
    /// A true cliOverride wins over the environment; otherwise GARRALIA_NONINTERACTIVE must be 1, true,
    /// yes or on, ignoring case.
    /// </summary>
    public static bool IsNonInteractive(bool cliOverride = false)
    {
        if (cliOverride)
        {
            return true;
        }

        var value = Environment.GetEnvironmentVariable("GARRALIA_NONINTERACTIVE");
        // An unset or blank variable means interactive.
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        return value.Equals("1", StringComparison.OrdinalIgnoreCase)
               || value.Equals("true", StringComparison.OrdinalIgnoreCase)
               || value.Equals("yes", StringComparison.OrdinalIgnoreCase)
               || value.Equals("on", StringComparison.OrdinalIgnoreCase);
    }
}
