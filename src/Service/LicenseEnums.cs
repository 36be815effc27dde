/*
 * Enums for licensing: activation results and failure kinds, licensed features, how a stored key
 * changed, what a key file held, the launch step to take, and whether a key sits in the shared or
 * the user location.
 */
namespace DrataFen.Source.Service;

enum LicenseActivationKind
{
    Success,
    OutOfSeats,
    Expired,
    InvalidKey,
    BuildRemoved,
    Network,
    CannotSaveShared,
    CannotSaveUser,
    Failed
}

enum LicenseFailureKind
{
    EmptyKey,
    InvalidResponse,
    InvalidLicense,
    Expired,
    OutOfSeats,
    UpdateRequired,
    DeviceUnavailable,
    Network,
    Server,
    CannotSave,
    CannotSaveShared
}

enum LicenseFeature
{
    Agents,
    FolderSharing,
    Clipboard,
    RemoteControl,
    CrashReport
}

enum LicenseKeyChange
{
    Unchanged,
    Changed,
    Removed
}

enum LicenseKeyFileKind
{
    Key,
    Removed,
    Unreadable
}

enum LicenseLaunchStep
{
    None,
    TakeOver,
    Release,
    Activate,
    ActivateTakingOver
}

enum LicenseLocation
{
    Shared,
    User
}
