/*
 * Enumerations for client kinds, marker states, probe outcomes, launch failures and other launcher
 * choices; every member has an explicit value and each enum starts at zero, so its first member is
 * what default(T) or an unset field holds.
 */
namespace Brararia.Launcher.Core;

/// <summary>
/// The numeric values are given explicitly, so adding a member never shifts existing ones.
/// </summary>
public enum ClientKind
{
    Live = 0,
    Test = 1,
}

public enum ClientMarkerState
{
    Installing = 0,
    Installed = 1,
    Seeding = 2,
    Sealed = 3,
}

public enum ConnectionProbeOutcome
{
    /// <summary>
    /// Success is zero, so an unset ConnectionProbeOutcome reads as Success, not NotMeasured.
    /// </summary>
    Success = 0,
    NotMeasured = 1,
    TimedOut = 2,
    Failed = 3,
}

public enum DefaultPolicy
{
    Listed = 0,
    IfAbsent = 1,
}

public enum GameRelayLaunchFailure
{
    /// <summary>
    /// None is zero, so an unset GameRelayLaunchFailure field reads as no failure.
    /// </summary>
    None = 0,
    Unknown = 1,
    Busy = 2,
    Limit = 3,
    FilesBusy = 4,
    Repair = 5,
    Session = 6,
    ProcessCheck = 7,
    Verify = 8,
    FileLocked = 9,
    DiskFull = 10,
    FileAccess = 11,
    FileMissing = 12,
    MissingDependency = 13,
    InvalidExecutable = 14,
    ElevationRequired = 15,
    WindowsStart = 16,
    FileIo = 17,
    InstallationIo = 18,
    VerificationIo = 19,
    PrestartIo = 20,
    EarlyExit = 21,
    GameIdentityUnavailable = 22,
    GameIdentityMismatch = 23,
    HostUnavailable = 24,
}

public enum InstallFolderContent
{
    Empty = 0,
    ResumableInstall = 1,
    ExistingClient = 2,
    BrokenClient = 3,
    Foreign = 4,
}

public enum LanguageOutcome
{
    /// <summary>
    /// English is zero and so the default LanguageOutcome.
    /// </summary>
    English = 0,
    Applied = 1,
    AlreadyApplied = 2,
    PackUnavailable = 3,
    Skipped = 4,
}

public enum MaterializeMode
{
    Fresh = 0,
    Existing = 1,
}

public enum TestFolderState
{
    Empty = 0,
    Own = 1,
    Foreign = 2,
}

public enum TestPreparation
{
    AlreadySealed = 0,
    Sealed = 1,
    RebuiltAndSealed = 2,
    Rebased = 3,
}

public enum VersionActionKind
{
    Keep = 0,
    Set = 1,
    Remove = 2,
}
