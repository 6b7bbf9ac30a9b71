/*
 * Pairs an updated configuration with its list of change descriptions.
 */
using Garralia.Config;

namespace Garralia.Core;

public sealed record SetupConfigUpdateResult(
    DevToolConfig Config,
    IReadOnlyList<string> Changes);
