/*
 * Enums for container jobs: their kind, phase and final state. Also the outcomes of pulling an
 * image, starting an exec, and removing, restarting, starting or stopping a container.
 */
using System.Collections.Frozen;

namespace DrataFen.Source.Containers;

enum ContainerJobKind { Pull, Run, Exec }

enum ContainerJobPhase { Pulling, Creating, Starting, Running }

enum ContainerJobState { Running, Exited, Failed, TimedOut, Cancelled }

/// <summary>
/// The values are the exit codes shells use for a command that is not found (127) or cannot be
/// executed (126).
/// </summary>
enum ExecStartFailure { NotFound = 127, NotExecutable = 126 }

enum PullProblem { NotFound, Denied, RateLimited, NoPlatform, Unreachable, Other }

enum RemoveOutcome { Removed, StillRemoving }

enum RestartOutcome { Restarted, StillRestarting }

enum StartOutcome { Started, AlreadyRunning, StillStarting }

enum StopOutcome { Stopped, NotRunning, StillStopping }
