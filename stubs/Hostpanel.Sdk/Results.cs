// Stands in for the hosting panel's SDK: what a plug-in's calls answer.
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;

namespace Hostpanel.Sdk.Plugins.Results;

/// <summary>An answer that carries a value when the call went through.</summary>
public sealed record ValueResult<T, TReason>(PanelOperationOutcome Outcome, T? Value, TReason? Reason)
    where TReason : struct
{
    public static ValueResult<T, TReason> Done(T value) => new(PanelOperationOutcome.Done, value, null);

    public static ValueResult<T, TReason> AlreadyDone(T value) => new(PanelOperationOutcome.AlreadyDone, value, null);

    public static ValueResult<T, TReason> NotFound() => new(PanelOperationOutcome.NotFound, default, null);

    public static ValueResult<T, TReason> NotSupported() => new(PanelOperationOutcome.NotSupported, default, null);

    public static ValueResult<T, TReason> Refused(TReason reason) => new(PanelOperationOutcome.Refused, default, reason);
}

/// <summary>One page of the accounts a plug-in manages, with the cursor of the next page.</summary>
public sealed record PanelAccountListResult(
    PanelOperationOutcome Outcome,
    IReadOnlyList<PanelAccount> Accounts,
    string? Next,
    PanelRefusalReason? Reason)
{
    public static PanelAccountListResult Page(IReadOnlyList<PanelAccount> accounts, string? next) =>
        new(PanelOperationOutcome.Done, accounts, next, null);

    public static PanelAccountListResult Refused(PanelRefusalReason reason) =>
        new(PanelOperationOutcome.Refused, [], null, reason);
}

/// <summary>What a connection test found.</summary>
public sealed record PanelConnectionTestResult(PanelConnectionOutcome Outcome, string? Version, int? ManagedCount)
{
    public static PanelConnectionTestResult Connected(string version, int managedCount) =>
        new(PanelConnectionOutcome.Connected, version, managedCount);

    public static PanelConnectionTestResult Failed(PanelConnectionOutcome outcome) => new(outcome, null, null);
}
