/*
 * Resolves the environment variables for one env profile by flattening its inheritance. Profiles
 * are indexed by id, a depth-first walk lists each ancestor before its descendants, and their
 * values are applied in that order. Missing profiles, a blank id or an unknown id all yield an
 * empty case-insensitive map.
 */
using Garralia.Config;

namespace Garralia.Core;

public static class EnvProfileService
{
    public static IReadOnlyDictionary<string, string> ResolveEffectiveEnv(DevToolConfig config, string? selectedProfileId)
    {
        if (config.EnvProfiles is null || config.EnvProfiles.Profiles.Count == 0)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        // An explicit selection takes precedence; a blank one falls back to the configured active
        // profile.
        var profileId = string.IsNullOrWhiteSpace(selectedProfileId) ? config.EnvProfiles.Active : selectedProfileId;
        if (string.IsNullOrWhiteSpace(profileId))
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        // Blank ids are dropped, and when ids differ only in case the first listed profile is
        // kept.
        var map = config.EnvProfiles.Profiles
            .Where(p => !string.IsNullOrWhiteSpace(p.Id))
            .GroupBy(p => p.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        if (!map.TryGetValue(profileId, out var target))
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        var resolvedOrder = new List<EnvProfileDefinition>();
        var visiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Visit(EnvProfileDefinition profile)
        {
            if (visited.Contains(profile.Id))
            {
                return;
            }

            // A profile already on the current path means a cycle, so that edge is skipped instead
            // of recursing forever.
            if (!visiting.Add(profile.Id))
            {
                return;
            }

            foreach (var inheritId in profile.Inherits)
            {
                if (map.TryGetValue(inheritId, out var parent))
                {
                    Visit(parent);
                }
            }

            visiting.Remove(profile.Id);
            visited.Add(profile.Id);
            // Post-order add: for dev inheriting base and local, the order becomes base, local,
            // dev.
            resolvedOrder.Add(profile);
        }

        Visit(target);

        var effective = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Later profiles overwrite earlier keys, so the target beats its parents and the last
        // listed parent beats the first.
        foreach (var profile in resolvedOrder)
        {
            foreach (var pair in profile.Values)
            {
                effective[pair.Key] = pair.Value;
            }
        }

        return effective;
    }
}
