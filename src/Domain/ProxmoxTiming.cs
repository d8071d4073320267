using System.Globalization;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Proxmox.Domain;

/// <summary>
///     How a task waiter polls and how long it waits before giving the task up, built from the
///     module settings.
/// </summary>
internal sealed record ProxmoxTiming(TimeSpan PollInterval, TimeSpan Timeout)
{
    public const int MinTimeoutSeconds = 30;

    public const int MaxTimeoutSeconds = 3600;
    /// <summary>
    /// No setting changes the poll interval; FromSetting always keeps this value.
    /// </summary>
    const int DefaultPollSeconds = 2;
    const int DefaultTimeoutSeconds = 120;
    static readonly string TimeoutInvalid = string.Format(CultureInfo.InvariantCulture,
        "The task timeout setting is not a whole number of seconds between {0} and {1}.",
        MinTimeoutSeconds, MaxTimeoutSeconds);

    /// <summary>The timing used when the setting is blank.</summary>
    public static ProxmoxTiming Default { get; } =
        new(TimeSpan.FromSeconds(DefaultPollSeconds), TimeSpan.FromSeconds(DefaultTimeoutSeconds));

    /// <summary>Builds the timing from the raw "task_timeout_seconds" setting; blank keeps the defaults.</summary>
    /// <exception cref="ProxmoxSettingException">
    ///     The setting is not a whole number of seconds within the allowed range.
    /// </exception>
    /// <remarks>
    ///     The poll interval keeps its default.
    /// </remarks>
    public static ProxmoxTiming FromSetting(string timeoutSeconds)
    {
        if (string.IsNullOrWhiteSpace(timeoutSeconds))
            return Default;

        // After trimming, NumberStyles.None admits digits only, so "+60", "1,000" and "90.5"
        // throw. The range is inclusive: "30" and "3600" pass, "29" and "3601" throw. " 300 "
        // gives five minutes.
        if (!int.TryParse(timeoutSeconds.Trim(), NumberStyles.None, CultureInfo.InvariantCulture,
                out var seconds) ||
            seconds is < MinTimeoutSeconds or > MaxTimeoutSeconds)
            throw new ProxmoxSettingException(TimeoutInvalid);

        // Copies Default, so the poll interval stays at two seconds.
        return Default with { Timeout = TimeSpan.FromSeconds(seconds) };
    }
}
