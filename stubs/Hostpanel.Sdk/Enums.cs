// Stands in for the hosting panel's SDK: the enums its results carry.
namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>Why a plug-in refused a call.</summary>
public enum PanelRefusalReason
{
    NotApplicable,
    NotSupported,
    Unsupported,
    Unavailable,
    Suspended,
    InvalidInput,
    InvalidPayload,
    OptionNotAllowed,
    VirtualServerNameInvalid,
    VirtualServerPlanNotFound,
    VirtualServerPasswordRejected,
    VirtualServerImageNotFound,
    VirtualServerInvalidConfiguration,
    VirtualServerIsSuspended,
}

/// <summary>How a call ended.</summary>
public enum PanelOperationOutcome
{
    Done,
    AlreadyDone,
    Pending,
    NotFound,
    Refused,
    NotSupported,
}

/// <summary>How a connection test ended.</summary>
public enum PanelConnectionOutcome
{
    Connected,
    InvalidCredentials,
    AccessDenied,
    OutOfService,
}

/// <summary>The state of an account in a listing.</summary>
public enum PanelAccountStatus
{
    Active,
    Suspended,
}
