/*
 * Settings bag for one update session: language, channel and mirror choice, configuration,
 * transfer limits and mode switches. Everything defaults to null or false except ConfigTimeout,
 * which is 20 seconds.
 */
using System;
using System.Collections.Generic;
using Launcher.Core.Config;

namespace Launcher.Core.Update;

public sealed class UpdateSessionOptions
{
    public string? Lang { get; set; }

    public string? ChannelRootPath { get; set; }

    public string? PinnedChannel { get; set; }

    public IReadOnlyList<string>? Mirrors { get; set; }

    public bool NoRemoteConfig { get; set; }

    public ConfigLoadResult? Config { get; set; }

    public int? Concurrency { get; set; }

    public int? LimitKbps { get; set; }

    public bool DryRun { get; set; }

    public bool SkipUpdate { get; set; }

    /// <summary>
    /// Same shape as the planner's ForceKeys property: a set of path keys to download even when
    /// they already match.
    /// </summary>
    public System.Collections.Generic.ISet<string>? ForceKeys { get; set; }

    public bool RevalidateLooseTranslate { get; set; }

    public bool BypassMaintenance { get; set; }

    public SelfUpdateOptions? SelfUpdate { get; set; }
    public bool SelfUpdateOnly { get; set; }

    public string? UiLang { get; set; }

    public TimeSpan ConfigTimeout { get; set; } = TimeSpan.FromSeconds(20);
}
