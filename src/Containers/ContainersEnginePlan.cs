namespace DrataFen.Source.Containers;

using System.Globalization;
using System.IO;

/// <summary>
/// What <c>dratafen containers &lt;command&gt; [&lt;option&gt;...] [&lt;name&gt;...]</c> is asked to do. Pure:
/// given the words after <c>containers</c>, the folder the command is run from, the user's folder and
/// environment, it returns the plan or throws <see cref="UsageError"/>, and nothing is done to a machine.
/// </summary>
/// <remarks>
/// Mixed options and names are accepted, as Docker accepts, but every name must come before a
/// container's command: once one isn't an option it's the image, and the rest of the line is what runs
/// in it, its own options and all, as <c>/bin/sh -c '...'</c> does. The chosen machine is named with
/// <c>--pipe</c>: engine commands act on one machine, unlike <c>statuses</c>, which reads them all.
/// </remarks>
internal sealed record ContainersEnginePlan(
    string Command)
{
    /// <remarks>Each engine command, and the exact words it takes after <c>containers</c>.</remarks>
    public static readonly IReadOnlySet<string> Commands = new HashSet<string>
    {
        "ps", "images", "volumes", "pull", "run", "logs", "start", "stop", "restart", "rm", "rmi",
        "rm-volume", "inspect", "open", "search", "tags",
    };

    /// <summary>The container, image or volume names the command was given.</summary>
    public IReadOnlyList<string> Names { get; init; } = Array.Empty<string>();

    /// <summary>The <c>--pipe</c> a command that acts on one machine was given, or <c>null</c>.</summary>
    public string? Pipe { get; init; }

    /// <summary>How <c>ps</c>, <c>images</c> and <c>volumes</c> print their rows.</summary>
    public OutputInfo Output { get; init; } = OutputInfo.Text;

    /// <summary><c>ps -a</c>: containers that have stopped as well as those running.</summary>
    public bool All { get; init; }

    /// <summary><c>rm -f</c>: remove a container that's running.</summary>
    public bool Force { get; init; }

    /// <summary><c>rm -v</c>: remove the anonymous volumes a container made beside its disk.</summary>
    public bool Volumes { get; init; }

    /// <summary><c>rm --everything</c>: remove the container's image and volumes too, those no other container uses.</summary>
    public bool Everything { get; init; }

    /// <summary><c>search --page</c>: which page of Docker Hub's results to list.</summary>
    public int Page { get; init; } = 1;

    /// <summary><c>tags --filter</c>: only the tags that contain this text.</summary>
    public string Filter { get; init; } = "";

    /// <summary><c>stop -t</c> and its aliases: how many seconds a container has after its stop signal.</summary>
    public int? Seconds { get; init; }

    /// <summary><c>pull --platform</c>: the platform whose image to get, such as linux/arm64.</summary>
    public string? Platform { get; init; }

    /// <summary><c>logs</c>: what to show of a container's output and how.</summary>
    public LogsInfo Logs { get; init; } = new();

    /// <summary><c>run</c>: the container to create and how, or <c>null</c> for every other command.</summary>
    public RunInfo? Run { get; init; }

    /// <summary>Reads <c>args</c> after <c>containers</c>, resolving paths and the environment.</summary>
    public static ContainersEnginePlan Parse(
        string command,
        IReadOnlyList<string> arguments,
        string folder,
        string home,
        IReadOnlyDictionary<string, string> environment,
        DateTime? now = null)
    {
        // Options returns null only for a command it has no case for, so an unknown command is
        // reported before any of its words are read.
        var options = Options(command)
                      ?? throw new UsageError($"dratafen containers doesn't know “{command}”.");
        // Read throws on any option the command doesn't list, so every check below only has to
        // look at keys that Options gave this command.
        var (names, flags, values) = Read(arguments, command, options);

        string? pipe = null;
        // Every command accepts --pipe, and an empty value, such as --pipe= or --pipe "", is
        // refused here rather than passed on as a pipe with no name.
        if (First(values, "pipe") is { } name)
        {
            if (name.Length == 0)
            {
                throw new UsageError("--pipe needs the name of the container engine's pipe, such as dratafen-docker.");
            }
            pipe = name;
        }
        // Only ps, images, volumes, pull, search and tags list these flags, so for every other
        // command this check can never fire.
        if (flags.Contains("json") && flags.Contains("quiet"))
        {
            throw new UsageError($"containers {command} takes --json or -q, not both.");
        }

        // Names stays on the plan for every command; the cases below only check how many there
        // are.
        var plan = new ContainersEnginePlan(command)
        {
            Pipe = pipe,
            Output = flags.Contains("json") ? OutputInfo.Json : flags.Contains("quiet") ? OutputInfo.Quiet : OutputInfo.Text,
            Names = names,
        };
        switch (command)
        {
            case "ps" or "images" or "volumes":
            {
                if (names.Count > 0)
                {
                    throw new UsageError(
                        $"containers {command} lists them all, and takes no names (“{names[0]}”): dratafen help containers lists its options.");
                }
                // images and volumes never register -a, so All is only ever true for ps.
                return plan with { All = flags.Contains("all") };
            }
            case "pull":
            {
                if (names.Count != 1)
                {
                    throw new UsageError("Name one image to pull: dratafen containers pull <image>, such as nginx:alpine.");
                }
                // First gives null when --platform wasn't given, and the engine then picks the
                // platform.
                return plan with { Platform = First(values, "platform") };
            }
            case "logs":
            {
                if (names.Count != 1)
                {
                    throw new UsageError("Name one container: dratafen containers logs [-f] <container>.");
                }
                var logs = new LogsInfo { Follow = flags.Contains("follow"), Timestamps = flags.Contains("timestamps") };
                if (First(values, "tail") is { } tail)
                {
                    // NumberStyles.None refuses a sign, spaces and separators, so "-5" and "+5"
                    // fail the parse, and "0" is accepted as a tail of no lines.
                    if (tail != "all" && (!int.TryParse(tail, NumberStyles.None, CultureInfo.InvariantCulture, out var lines) || lines < 0))
                    {
                        throw new UsageError($"--tail takes a number of lines, or all, not “{tail}”.");
                    }
                    // Tail stays the text it was given, such as "all" or "200", rather than a
                    // number, so "all" needs no second form.
                    logs = logs with { Tail = tail };
                }
                if (First(values, "since") is { } since)
                {
                    // now is taken as a parameter so a duration can be worked out against a fixed
                    // time; without it the current UTC time is used.
                    logs = logs with { Since = Time(since, now ?? DateTime.UtcNow) };
                }
                return plan with { Logs = logs };
            }
            case "run":
            {
                return plan with { Run = ReadRun(names, flags, values, folder, home, environment) };
            }
            case "search":
            {
                if (First(values, "page") is { } text)
                {
                    // NumberStyles.None again refuses signs and spaces, so "-1" and " 2" are
                    // reported with the same message as "x".
                    if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var page) || page is < 1 or > 34)
                    {
                        // Docker Hub caps its listing at 1,000 images, 30 a page (34, the last of them part full).
                        throw new UsageError($"--page takes 1 to 34, as Docker Hub gives 1,000 images at most, 30 a page, not “{text}”.");
                    }
                    // With no --page the record's default of 1 stands.
                    return plan with { Page = page };
                }
                return plan;
            }
            case "tags":
            {
                if (names.Count != 1)
                {
                    throw new UsageError("Name one image: dratafen containers tags <image>, such as postgres or mcr.microsoft.com/mssql/server.");
                }
                // An empty filter matches every tag, so a missing --filter lists them all.
                return plan with { Filter = First(values, "filter") ?? "" };
            }
            case "open":
            {
                if (names.Count is < 1 or > 2)
                {
                    throw new UsageError("Name one container, and a port of it when it has several: dratafen containers open <container> [<port>].");
                }
                // The port is only checked to be from 1 to 65535 here; which side it's on is
                // decided when the container is opened.
                if (names.Count == 2
                    && (!int.TryParse(names[1], NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535))
                {
                    throw new UsageError($"open's port is a number, the container's or this PC's, not “{names[1]}”.");
                }
                return plan;
            }
            case "inspect":
            {
                if (names.Count == 0)
                {
                    throw new UsageError("Name the containers to inspect: dratafen containers inspect <container>...");
                }
                return plan;
            }
            // rm-volume and rmi arrive here too; Options gives rm-volume no options at all and rmi
            // only -f.
            default: // start, stop, restart, rm, rmi, rm-volume: every one takes names, some options as well.
            {
                if (names.Count == 0)
                {
                    // The first item of the pair is plural, and kind[..^1] cuts its final "s" for
                    // the usage line, so "images" becomes <image>.
                    var (kind, action) = command switch
                    {
                        "rmi"       => ("images", "remove"),
                        "rm-volume" => ("volumes", "remove"),
                        "rm"        => ("containers", "remove"),
                        _           => ("containers", command),
                    };
                    throw new UsageError($"Name the {kind} to {action}: dratafen containers {command} <{kind[..^1]}>...");
                }
                int? time = null;
                if (First(values, "seconds") is { } text)
                {
                    // NumberStyles.None rules out negatives, so -t takes 0 to 86400, a day at
                    // most; 0 is allowed and leaves no time after the stop signal.
                    if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds) || seconds > 86400)
                    {
                        throw new UsageError($"-t takes the seconds a container has after its stop signal, such as -t 30, not “{text}”.");
                    }
                    time = seconds;
                }
                // Flags a command doesn't register are never in the set, so, for example, stop
                // always gets Force false.
                return plan with
                {
                    Force = flags.Contains("force"),
                    Volumes = flags.Contains("volumes"),
                    Everything = flags.Contains("everything"),
                    Seconds = time,
                };
            }
        }
    }

    // ------------------------------------------------------------------------------------------
    //  Reading the arguments: which options a command takes, then the words that are left.
    // ------------------------------------------------------------------------------------------

    private static string? First(Dictionary<string, List<string>> values, string key) =>
        values.TryGetValue(key, out var found) ? found[0] : null;

    /// <summary>
    /// The options <c>command</c> takes: what the flag is called once read, and whether it's read by
    /// itself or takes the value that follows it.
    /// </summary>
    private sealed record Option(string Key, bool TakesValue, bool Repeats = false);

    private static Dictionary<string, Option>? Options(string command)
    {
        // --pipe is put in first for every command, and the switch below only adds to it.
        var options = new Dictionary<string, Option>(StringComparer.Ordinal) { ["--pipe"] = new("pipe", true) };
        // Each name given to one of these helpers maps to the same key, so -a and --all both land
        // as "all", and a later alias with the same spelling replaces an earlier one.
        void takes(string key, params string[] names) { foreach (var name in names) { options[name] = new(key, false); } }
        void value(string key, params string[] names) { foreach (var name in names) { options[name] = new(key, true); } }
        void repeats(string key, params string[] names) { foreach (var name in names) { options[name] = new(key, true, true); } }
        switch (command)
        {
            // -a is only a flag here; for run it isn't an option at all.
            case "ps": takes("all", "-a", "--all"); takes("json", "--json"); takes("quiet", "-q", "--quiet"); break;
            case "images" or "volumes": takes("json", "--json"); takes("quiet", "-q", "--quiet"); break;
            case "pull": value("platform", "--platform"); takes("quiet", "-q", "--quiet"); break;
            case "run":
            {
                takes("detach", "-d", "--detach");
                takes("rm", "--rm");
                takes("publishAll", "-P", "--publish-all");
                takes("interactive", "-i", "--interactive");
                // -t means --tty in run, --timestamps in logs and the stop time in stop and
                // restart, which is why the options are built per command.
                takes("tty", "-t", "--tty");
                // These four may be given many times; Store keeps every value in order, where
                // other value options may be given once only.
                repeats("publish", "-p", "--publish");
                repeats("volume", "-v", "--volume");
                repeats("env", "-e", "--env");
                repeats("label", "-l", "--label");
                value("name", "--name");
                value("workdir", "-w", "--workdir");
                value("user", "-u", "--user");
                value("entrypoint", "--entrypoint");
                value("platform", "--platform");
                value("restart", "--restart");
                // --net is an alias, so --network x --net y counts as the same option twice and is
                // refused.
                value("network", "--network", "--net");
                value("pull", "--pull");
                break;
            }
            case "logs":
            {
                takes("follow", "-f", "--follow");
                takes("timestamps", "-t", "--timestamps");
                value("tail", "-n", "--tail");
                value("since", "--since");
                break;
            }
            case "start" or "inspect": break;
            case "restart" or "stop":
            {
                // stop and restart read -t as seconds; start has no options beyond --pipe.
                value("seconds", "-t", "--time", "--timeout");
                break;
            }
            case "rm":
            {
                takes("force", "-f", "--force");
                takes("volumes", "-v", "--volumes");
                takes("everything", "--everything");
                break;
            }
            case "search":
            {
                value("page", "--page");
                takes("json", "--json");
                break;
            }
            case "tags":
            {
                value("filter", "--filter");
                takes("json", "--json");
                break;
            }
            case "rmi":
            {
                takes("force", "-f", "--force");
                break;
            }
            case "open" or "rm-volume": break;
            // null tells Parse the command isn't one of the engine's.
            default: return null;
        }
        return options;
    }

    private static (List<string> Names, HashSet<string> Flags, Dictionary<string, List<string>> Values) Read(
        IReadOnlyList<string> arguments,
        string command,
        Dictionary<string, Option> options)
    {
        var names = new List<string>();
        var flags = new HashSet<string>(StringComparer.Ordinal);
        var values = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var index = 0;
        // index lives outside the loop because Store advances it when an option takes the next
        // word as its value.
        for (; index < arguments.Count; index++)
        {
            var token = arguments[index];
            // After -- nothing is read as an option, for any command.
            if (token == "--")
            {
                // Everything after belongs to the command in the container, whatever it looks like.
                names.AddRange(arguments.Skip(index + 1));
                break;
            }
            // A lone "-" is one character long, so it counts as a name, not an option.
            if (token.Length <= 1 || token[0] != '-')
            {
                names.Add(token);
                // For run the first name is the image, and every word after it is taken as the
                // container's command unread, even ones that look like options, such as run alpine
                // ls -la.
                if (command == "run")
                {
                    // arg(1) is the image, and the command after it isn't reworded by these options.
                    names.AddRange(arguments.Skip(index + 1));
                    break;
                }
                continue;
            }
            // Help is thrown as a UsageError marked IsHelp, so parsing stops here; for run this
            // only applies before the image.
            if (token is "--help" or "-h")
            {
                throw new UsageError("dratafen help containers says how.", isHelp: true);
            }
            if (token.StartsWith("--", StringComparison.Ordinal))
            {
                // Long options may carry their value after an equals sign, such as --tail=50; the
                // text after the first '=' is the value, even when empty.
                var split = token.IndexOf('=');
                var flag = split < 0 ? token : token[..split];
                if (!options.TryGetValue(flag, out var option))
                {
                    throw Unknown(flag, command);
                }
                // A value glued with '=' is kept even when empty, so --entrypoint= gives the empty
                // entrypoint rather than taking the next word.
                Store(option, flag, split < 0 ? null : token[(split + 1)..]);
                continue;
            }
            // One dash, short flags in a row: -a, or -a -q, or -qa; a value's own dash isn't dashed again.
            var shorts = token[1..];
            // Each character is looked up as its own short option, so -qa is -q then -a, and an
            // unknown letter anywhere fails the whole word.
            while (shorts.Length > 0)
            {
                var name = "-" + shorts[0];
                shorts = shorts[1..];
                if (!options.TryGetValue(name, out var option))
                {
                    throw Unknown(name, command);
                }
                // A flag that takes no value lets the loop go on to the next letter of the same
                // word.
                if (!option.TakesValue)
                {
                    Store(option, name, null);
                    continue;
                }
                // A value may be glued on, as -t30 or -t=30; otherwise it's the next word.
                if (shorts.StartsWith('='))
                {
                    shorts = shorts[1..];
                }
                // A value option always ends the word: whatever letters are left are its value,
                // not more options.
                Store(option, name, shorts.Length == 0 ? null : shorts);
                break;
            }
        }
        return (names, flags, values);

        // A local function, so each throw site can read "throw Unknown(...)" and share one
        // message.
        UsageError Unknown(string name, string command) =>
            new($"containers {command} doesn't take {name}. dratafen help containers lists its options.");

        // A flag, or the value it was given, by itself or after its name, read with or without its dash.
        void Store(Option option, string name, string? given)
        {
            // A flag given a value, such as --all=yes, is refused rather than the value being
            // dropped.
            if (!option.TakesValue)
            {
                if (given is not null)
                {
                    throw new UsageError($"{name} takes no value.");
                }
                flags.Add(option.Key);
                return;
            }
            // Options that don't repeat are refused a second time, so -t 5 -t 10 isn't quietly
            // settled for either.
            if (!option.Repeats && values.ContainsKey(option.Key))
            {
                throw new UsageError($"containers {command} takes {name} once.");
            }
            string value;
            if (given is not null)
            {
                value = given;
            }
            else if (index + 1 < arguments.Count)
            {
                value = arguments[++index];
            }
            else
            {
                throw new UsageError($"{name} needs a value. dratafen help containers lists its options.");
            }
            // Values are kept in the order given, and First reads the earliest.
            if (!values.TryGetValue(option.Key, out var collected))
            {
                values[option.Key] = collected = new List<string>();
            }
            collected.Add(value);
        }
    }

    // ------------------------------------------------------------------------------------------
    //  Times: what --since is given.
    // ------------------------------------------------------------------------------------------

    /// <summary>
    /// A time as <c>--since</c> names one: Unix seconds, a UTC timestamp as docker's time.RFC3339Nano or
    /// podman's canonical form is written, or a duration counting back from <paramref name="now"/>, which
    /// becomes Unix seconds.
    /// </summary>
    public static string Time(string text, DateTime now)
    {
        // A duration counts back from now, so 10m at a now of 1,700,000,000.7 Unix seconds becomes
        // 1,700,000,000 - 600 = 1699999400; the fraction is floored first.
        if (Duration(text) is { } wholeSeconds)
        {
            var back = now.ToUniversalTime() - DateTime.UnixEpoch;
            return ((long)Math.Floor(back.TotalSeconds) - wholeSeconds).ToString(CultureInfo.InvariantCulture);
        }
        // Any number double can read passes, fractions included, as does a timestamp DockerDate
        // accepts; either is sent on as written.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _) || DockerDate.Parse(text) is not null)
        {
            return text;
        }
        throw new UsageError($"--since takes a time: 10m, 1h30m, 2026-10-18T10:00:00Z or Unix seconds, not “{text}”.");
    }

    /// <summary>
    /// A duration Docker's own way: whole units of h, m and s in order, such as 30s, 10m or 1h30m, the
    /// way Go's time.Duration writes the ones that follow from seconds.
    /// </summary>
    public static long? Duration(string text)
    {
        // Each number is multiplied by the unit after it and added: 1h30m is 3600 + 1800 = 5400
        // seconds.
        long total = 0;
        var digits = "";
        var units = 0;
        foreach (var character in text)
        {
            // Digits build up until a unit letter closes them.
            if (char.IsAsciiDigit(character))
            {
                digits += character;
                continue;
            }
            var unit = character switch { 'h' => 3600, 'm' => 60, 's' => 1, _ => 0 };
            // A letter other than h, m or s, or a unit with no digits before it, such as "m" or
            // "1hm", means the text isn't a duration.
            if (unit == 0 || !long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var count))
            {
                return null;
            }
            total += count * unit;
            digits = "";
            units++;
        }
        // Trailing digits with no unit, such as "10", or text with no unit at all, isn't a
        // duration, so an all-digit text is left for Time to read as Unix seconds.
        return digits.Length == 0 && units > 0 ? total : null;
    }

    // ------------------------------------------------------------------------------------------
    //  run: the words before the image are the container, the words after are its command.
    // ------------------------------------------------------------------------------------------

    /// <summary>The spec the distro creates a container from, and how <c>--pull</c> said to get its image.</summary>
    public sealed record RunInfo(ContainerSpec Spec)
    {
        /// <summary>When to pull the image: missing, always, or only one already on the machine.</summary>
        public PullPolicy Pull { get; init; } = PullPolicy.Missing;

        /// <summary><c>-d</c>: start the container and print its ID, rather than waiting on it.</summary>
        public bool Detach { get; init; }
    }

    private static RunInfo ReadRun(
        List<string> words,
        HashSet<string> flags,
        Dictionary<string, List<string>> values,
        string folder,
        string home,
        IReadOnlyDictionary<string, string> environment)
    {
        // Read puts the image first, so an empty list means no word after the options, and an
        // empty first word means an empty image name.
        if (words.Count == 0 || words[0].Length == 0)
        {
            // The container's command is words as well, so "run -d" alone has no image to run.
            throw new UsageError("Name the image to run: dratafen containers run [<option>...] <image> [<command> [<arg>...]].");
        }

        var restartText = First(values, "restart");
        // RestartPolicy.Parse gives null for a policy it doesn't read, which becomes the usage
        // message rather than a missing policy.
        var restart = restartText is not null
                          ? ContainerSpec.RestartPolicy.Parse(restartText)
                            ?? throw new UsageError($"--restart takes no, always, unless-stopped, on-failure or on-failure:<tries>, not “{restartText}”.")
                          : null;
        // With no --pull the image is pulled only when the machine lacks it.
        var pull = PullPolicy.Missing;
        if (First(values, "pull") is { } pullText)
        {
            pull = pullText switch
            {
                "missing" => PullPolicy.Missing,
                "always"  => PullPolicy.Always,
                "never"   => PullPolicy.Never,
                _         => throw new UsageError($"--pull takes missing, always or never, not “{pullText}”."),
            };
        }
        var autoRemove = flags.Contains("rm");
        // Only the policy's name before any ":" is compared, so --rm with --restart on-failure:3
        // is refused while --rm with --restart no is accepted.
        if (autoRemove && restartText?.Split(':', 2)[0] is { } kept and not "no")
        {
            // They can't both hold: a container removed once it ends has nothing left to restart.
            throw new UsageError($"--rm and --restart {kept} don't go together, as a container removed once it ends can't start again: give one of them.");
        }

        var ports = new List<ContainerSpec.Port>();
        // Each -p is read on its own, in order, and the first bad one fails the whole run.
        foreach (var text in values.GetValueOrDefault("publish") ?? new List<string>())
        {
            ports.Add(Port(text));
        }

        var folders = new List<ContainerSpec.Folder>();
        var volumes = new List<ContainerSpec.Volume>();
        foreach (var text in values.GetValueOrDefault("volume") ?? new List<string>())
        {
            // Mount decides between a shared folder and a named volume, and each goes to its own
            // list.
            switch (Mount(text, folder, home))
            {
                case MountInfo.Folder(var named): folders.Add(named); break;
                case MountInfo.Volume(var volume): volumes.Add(volume); break;
            }
        }

        var variables = new List<string>();
        foreach (var text in values.GetValueOrDefault("env") ?? new List<string>())
        {
            // Variable gives null for a bare name this terminal doesn't have, and that name is
            // left out.
            if (Variable(text, environment) is { } variable)
            {
                variables.Add(variable);
            }
        }

        var labels = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var text in values.GetValueOrDefault("label") ?? new List<string>())
        {
            // Text after the first '=' is the value, so a=b=c gives a the value "b=c"; with no '='
            // the label's value is empty, and a later -l with the same name replaces the earlier
            // one.
            var split = text.IndexOf('=');
            var name = split < 0 ? text : text[..split];
            if (name.Length == 0)
            {
                throw new UsageError($"-l takes <name>=<value>, not “{text}”.");
            }
            labels[name] = split < 0 ? "" : text[(split + 1)..];
        }

        var entrypoint = First(values, "entrypoint");
        // The first word is the image and the rest, if any, is the command; with none, Command is
        // null so the image's own command runs.
        var spec = new ContainerSpec(words[0])
        {
            Command = words.Count > 1 ? new List<string>(words.Skip(1)) : null,
            Name = First(values, "name"),
            WorkingDir = First(values, "workdir"),
            User = First(values, "user"),
            Network = First(values, "network"),
            Platform = First(values, "platform"),
            // An empty --entrypoint is how Docker clears the image's entrypoint, rather than replacing it.
            Entrypoint = entrypoint is null ? null : entrypoint.Length > 0 ? new[] { entrypoint } : Array.Empty<string>(),
            Restart = restart,
            AutoRemove = autoRemove,
            PublishAll = flags.Contains("publishAll"),
            AutoPorts = true,
            OpenStdin = flags.Contains("interactive"),
            Tty = flags.Contains("tty"),
            Ports = ports.ToList(),
            Folders = folders.ToList(),
            Volumes = volumes.ToList(),
            Environment = variables.ToList(),
            Labels = labels,
        };
        // The body itself is thrown away; building it is only a check.
        try
        {
            // Resolving its creation body now names a bad option as one of ours, before the daemon sees it.
            _ = ContainerActions.CreateBody(spec);
        }
        catch (ContainerActionError.BadArgument error)
        {
            // Only BadArgument becomes a usage message; other errors from CreateBody pass through
            // as they are.
            throw new UsageError(error.Message);
        }
        return new RunInfo(spec) { Pull = pull, Detach = flags.Contains("detach") };
    }

    // ------------------------------------------------------------------------------------------
    //  The numbers and paths the docker-style options are spelled with, before they're anyone else's.
    // ------------------------------------------------------------------------------------------

    /// <summary>
    /// <c>-p</c> as docker names it: [<c>address:</c>]<c>port:container-port</c>, <c>[v6]:port:…</c> with
    /// brackets around the address, or a container port on its own for a free port on this PC, every one
    /// with an optional <c>/udp</c> (or <c>/tcp</c>) on the end. Port ranges aren't supported.
    /// </summary>
    public static ContainerSpec.Port Port(string text)
    {
        // Built once before the checks, so every malformed form throws the same message.
        var usage = new UsageError(
            $"-p takes [<address>:]<port>:<container's port>[/udp], as -p 8080:80, or the container's port alone for any free one, not “{text}”.");
        // docker writes the protocol after the last colon or bracket, where no port number or address is.
        var body = text;
        var protocol = "tcp";
        // The last '/' is taken as the protocol's mark, and what follows is lowered, so /UDP reads
        // as udp; anything else but tcp or udp is refused.
        if (body.LastIndexOf('/') is >= 0 and var mark)
        {
            protocol = body[(mark + 1)..].ToLowerInvariant();
            body = body[..mark];
            if (protocol is not ("tcp" or "udp"))
            {
                throw usage;
            }
        }
        string? address = null;
        if (body.StartsWith('['))
        {
            // An IP literal is in brackets so its own colons aren't taken for the port separators.
            var close = body.IndexOf(']');
            // After the closing bracket there must be a colon and more text, as in [::1]:8080:80.
            if (close < 0 || close + 1 >= body.Length || body[close + 1] != ':')
            {
                throw usage;
            }
            address = body[1..close];
            body = body[(close + 2)..];
        }
        // After a bracketed address, parts holds only the PC and container ports.
        var parts = body.Split(':').ToList();
        if (address is null && parts.Count == 3)
        {
            // One colon names an address, so a third part means there were two colons and the first was.
            address = parts[0];
            parts.RemoveAt(0);
        }
        if (parts.Count is < 1 or > 2 || (address is not null && parts.Count != 2))
        {
            throw usage;
        }
        // A '-' anywhere in a part is refused as a range, such as 8000-8010:80.
        if (parts.Any(part => part.Contains('-')))
        {
            throw new UsageError($"dratafen publishes one port at a time, not a range (“{text}”): give -p once for each.");
        }
        // The last part is always the container's port.
        if (!int.TryParse(parts[^1], NumberStyles.None, CultureInfo.InvariantCulture, out var containerPort)
            || containerPort is < 1 or > 65535)
        {
            throw usage;
        }
        int? pcPort = null;
        if (parts.Count == 2 && parts[0].Length > 0)
        {
            if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535)
            {
                throw usage;
            }
            pcPort = port;
        }
        // An empty address, as from ::80, becomes null, the same as none given.
        return new ContainerSpec.Port(containerPort, pcPort, protocol, string.IsNullOrEmpty(address) ? null : address);
    }

    /// <summary><c>-v</c> as docker names it: <c>folder-or-volume:path</c> with an optional <c>:ro</c>.</summary>
    public static MountInfo Mount(string text, string folder, string home)
    {
        // A Windows drive path such as C:\src or C:/src keeps its drive colon out of the split:
        // for C:\src:/src:ro the offset is 2 and the parts are C:\src, /src and ro.
        var offset = text.Length >= 3 && char.IsAsciiLetter(text[0]) && text[1] == ':' && (text[2] is '/' or '\\') ? 2 : 0;
        var parts = text[offset..].Split(':').ToList();
        // The drive letter and its colon are put back on the first part after the split.
        parts[0] = text[..offset] + parts[0];
        var readOnly = false;
        if (parts.Count == 3)
        {
            var last = parts[^1];
            parts.RemoveAt(parts.Count - 1);
            // The third part may list several attributes, such as ro,rw; any ro among them makes
            // the mount read-only.
            var attributes = last.Split(',', StringSplitOptions.RemoveEmptyEntries);
            if (attributes.Length == 0 || attributes.Any(each => each is not ("ro" or "rw")))
            {
                throw new UsageError($"-v ends with ro or rw, after its path in the container, not “{last}”.");
            }
            readOnly = attributes.Contains("ro");
        }
        // Two parts remain here at most; one part, or four and more, fails, and so does an empty
        // source or target.
        if (parts.Count != 2 || parts[0].Length == 0 || parts[1].Length == 0)
        {
            throw parts.Count == 1
                ? new UsageError($"-v takes a folder or a volume's name, then its path in the container, as -v \"${{PWD}}:/src\" or -v data:/data (“{text}”): dratafen makes no volume without a name.")
                : new UsageError($"-v takes <folder or volume>:<path>[:ro], as -v \"${{PWD}}:/src\" or -v data:/data, not “{text}”.");
        }
        var (source, where) = (parts[0], parts[1]);
        // A source that's a path shares the folder; anything else is a volume's name.
        var isPath = offset > 0 || source.Contains('/') || source.Contains('\\') || source is (".")
                   || source is ".." or "~";
        if (isPath)
        {
            var absolute = Absolute(source, folder, home);
            // Only a drive path, one with ':' as its second character, is checked against the
            // shared folders; a distro path or a device path is passed on as it is.
            if (absolute.Length >= 2 && absolute[1] == ':' && !ContainerFolders.IsShared(absolute))
            {
                throw new UsageError(
                    $"Containers get folders in your user folder ({ContainerFolders.Shared[0]}) only, not {absolute}: move the files there, or keep them in a volume (-v data:/data).");
            }
            return new MountInfo.Folder(new ContainerSpec.Folder(absolute, where, readOnly));
        }
        return new MountInfo.Volume(new ContainerSpec.Volume(source, where, readOnly));
    }

    /// <summary>
    /// <c>path</c> as made absolute from the folder dratafen was asked from and the user's folder:
    /// <c>~</c> resolves to the user's folder as it would in the terminal, a device path stays as written,
    /// a path beginning with <c>/</c> is the distro's and becomes this PC's where
    /// <see cref="ContainerFolders"/> knows it, and anything else is resolved from the folder.
    /// </summary>
    public static string Absolute(string path, string folder, string home)
    {
        // ~ is read only alone or before a slash, so ~user or a~b are taken as relative paths.
        if (path == "~")
        {
            path = home;
        }
        else if (path.StartsWith("~/", StringComparison.Ordinal) || path.StartsWith("~\\", StringComparison.Ordinal))
        {
            path = Path.Join(home, path[2..]);
        }
        if (path.StartsWith("//./", StringComparison.Ordinal) || path.StartsWith(@"\\.\", StringComparison.Ordinal))
        {
            return path; // A device, as written: container's own notation, no conversion.
        }
        // A distro path that ContainerFolders can't turn into a PC path stays as written.
        if (path.StartsWith('/'))
        {
            return ContainerFolders.PcPath(path) ?? path;
        }
        // Anything else is made absolute against the folder the command was run from, so . and ..
        // resolve from there.
        return Path.GetFullPath(path, folder);
    }

    /// <summary>
    /// A container's environment variable as docker names it: <c>NAME=value</c> as written, or a name on
    /// its own, which takes the value (or absence) this terminal gave it. A name nothing has is skipped,
    /// as docker skips it, so a script that forwards a variable sometimes still runs.
    /// </summary>
    public static string? Variable(string text, IReadOnlyDictionary<string, string> environment)
    {
        var split = text.IndexOf('=');
        var name = split < 0 ? text : text[..split];
        // An empty name, as in =x or -e "", is refused whether a value follows or not.
        if (name.Length == 0)
        {
            throw new UsageError($"-e takes <name>=<value>, or a name alone for this terminal's value, not “{text}”.");
        }
        // NAME= is kept with its empty value, which is not the same as a bare NAME the terminal
        // lacks, which gives null.
        return split >= 0
            ? text
            : environment.TryGetValue(name, out var value) ? name + "=" + value : null;
    }

    /// <summary>What <c>logs</c> was asked to show of a container's output and how it's marked up.</summary>
    public sealed record LogsInfo
    {
        /// <summary><c>-f</c>: everything already written, then what's written as it's written.</summary>
        public bool Follow { get; init; }

        /// <summary><c>-t</c>: begin every line with when docker wrote it.</summary>
        public bool Timestamps { get; init; }

        /// <summary>
        /// <c>--tail</c>: how many lines of the end to show, or <c>all</c> for every line kept.
        /// </summary>
        public string Tail { get; init; } = "all";

        /// <summary>
        /// <c>--since</c>: the time to begin from, as <see cref="ContainersEnginePlan.Time"/> read it: a
        /// duration such as 10m, 1h30m or 30s counts back from when the command is run.
        /// </summary>
        public string? Since { get; init; }
    }

    /// <summary>
    /// What a <c>-v</c> named: a folder, which becomes a share, or a volume's name, which docker writes
    /// bare.
    /// </summary>
    public abstract record MountInfo
    {
        /// <summary>A folder, given or defaulted: it becomes a share into the distro.</summary>
        public sealed record Folder(ContainerSpec.Folder Mounted) : MountInfo;

        /// <summary>A volume's name: Podman's own volume in the distro, nothing of Windows.</summary>
        public sealed record Volume(ContainerSpec.Volume Mounted) : MountInfo;
    }

    /// <summary>How the command's output is printed.</summary>
    public enum OutputInfo
    {
        /// <summary>One line per container, as <c>docker ps</c>.</summary>
        Text,

        /// <summary><c>--json</c>, in the shape the Docker Engine API gives and Docker Desktop writes.</summary>
        Json,

        /// <summary><c>-q</c>: just the IDs, for another <c>containers</c> command to be fed.</summary>
        Quiet,
    }

    /// <summary>
    /// A mistake in the command's line, or a request for its help: <see cref="IsHelp"/> marks <c>-h</c>
    /// and <c>--help</c>.
    /// </summary>
    public sealed class UsageError(string message, bool isHelp = false) : Exception(message)
    {
        /// <summary>The command's own help was asked for; it's shown rather than treated as a mistake.</summary>
        public bool IsHelp { get; } = isHelp;
    }
}
