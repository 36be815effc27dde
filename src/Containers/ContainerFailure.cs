using System.Text.Json;

namespace DrataFen.Source.Containers;

/// <summary>Why are containers failing? <see cref="SettingsText" /> is for DrataFen's display; <see cref="Code" /> is for Sentry.</summary>
internal abstract record ContainerFailure
{
    /// <summary>The user-facing description of what's wrong. Agents see <see cref="AgentText" />.</summary>
    public string SettingsText(ContainerPaths paths) => this switch
    {
        Engine { Failure.Code: ContainerEngineFailure.FailureCode.PipeNameInUse or ContainerEngineFailure.FailureCode.PipeBusy } => string.Format(Locale.Localized("ContainersFailedInUse"), @"\\.\pipe\" + paths.PipeName),
        Install install => install.Message,
        Start start => string.Format(Locale.Localized("ContainersFailedProcess"), start.Message),
        NotStopped stop => string.Format(Locale.Localized("ContainersFailedStop"), stop.Reason),
        _ => Locale.Localized("ContainersFailedOther")
    };


    /// <summary>Groups crash reports in Sentry by cause.</summary>
    public string Code => this switch
    {
        Engine engine         => JsonSerializer.Serialize(engine.Failure.Code).Trim('"'),
        Crashed               => "crashed",
        NotAnswering          => "notAnswering",
        Install               => "install",
        Start                 => "start",
        _                     => "notStopped"
    };

    /// <summary>What agents see when they run a container: English, precise, no key.</summary>
    public string AgentText(ContainerPaths paths) => this switch
    {
        Engine engine        => "The container engine didn't start: " + engine.Failure.Message,
        Crashed              => "The container engine ended three times within 2 minutes.",
        NotAnswering         => @"The container engine didn't answer at \\.\pipe\" + paths.PipeName + ".",
        Install install      => "The Linux kernel didn't download or unpack (" + install.Message + ").",
        Start start          => "DrataFen couldn't start the container engine (" + start.Message + ").",
        NotStopped stop      => "DrataFen couldn't stop the container engine (" + stop.Reason + "): it goes on running.",
        _                    => "Containers failed."
    };

    /// <summary>The container engine failed. <see cref="ContainerEngineFailure" /> says what went wrong.</summary>
    public sealed record Engine(ContainerEngineFailure Failure) : ContainerFailure;

    /// <summary>The engine ended three times within 2 minutes.</summary>
    public sealed record Crashed : ContainerFailure;

    /// <summary>
    /// Raised when the engine doesn't answer on the named pipe; SettingsText has no case for it and
    /// falls back to the generic text, while AgentText names the pipe.
    /// </summary>
    public sealed record NotAnswering : ContainerFailure;

    /// <summary>The kernel archive wouldn't download or unpack.</summary>
    public sealed record Install(string Message) : ContainerFailure;

    /// <summary>
    /// Start covers DrataFen failing to launch the engine process; Message is shown inside the
    /// localized process text and the agent sentence.
    /// </summary>
    public sealed record Start(string Message) : ContainerFailure;

    /// <summary>
    /// The engine is still running after a failed stop. This is the last case, so Code reaches it
    /// only through its default arm, and a new subtype added without its own arm would also report
    /// "notStopped".
    /// </summary>
    public sealed record NotStopped(string Reason) : ContainerFailure;
}
