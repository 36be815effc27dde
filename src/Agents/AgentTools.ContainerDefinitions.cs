/*
 * Builds the catalogue of container tools offered to an agent: fifteen definitions, each made by
 * ContainerTool from a tool name, a usage text, an object of argument schemas keyed by argument
 * name, an array of required argument names, and three trailing positional values. Argument
 * schemas are JSON Schema-style objects, some written inline with type, enum, default and
 * maxItems, others built by helpers of the same partial class such as Bounded, Switch and
 * ContainerArgument. The texts name one another: pull, run and exec hand out a jobId that
 * dratafen_container_result reads, so renaming a tool means editing the other texts too.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace DrataFen.Source.Agents;

internal static partial class AgentTools
{
    /// <summary>
    /// Builds new JsonObject instances on every call instead of sharing one set. A JsonNode can be
    /// attached to only one parent, so a shared node placed into a second container would throw
    /// InvalidOperationException; each caller here gets nodes it can attach. The definitions come
    /// out in the order they are written, which is the order any enumeration of this sequence sees
    /// the tools.
    /// </summary>
    private static IEnumerable<JsonObject> ContainerDefinitions()
    {
        // The numeric bounds hold the limits the texts promise. search_images' page runs from 1 to
        // 34 with a default of 1: at 30 per page, page 34 covers results 991 to 1,020, which is
        // enough to reach the 1,000-result cap. exec allows timeoutSeconds from 1 to 3600 (default
        // 30) but waits at most 10 seconds before it answers with a jobId. Every name in a
        // required array, such as exec's container and command or a volume entry's name and
        // containerPath, has a matching key in its schema object, so an added required name needs
        // its key too.
        return
        [
            ContainerTool("dratafen_list_containers",
                "List DrataFen's containers: Linux containers on this PC, in DrataFen's engine (DrataFen's Settings › Containers), with the images and volumes they use, and how the engine is, also while Containers is off. " +
                "engine: state (running, off, downloading, failed, notAnswering or unreachable), dockerHost (the engine's pipe, as DOCKER_HOST names it), linux (running or stopped: Linux starts with the first container, and stops 2 minutes after the last), containersRunning, failure, and next: what to do while it isn't running. " +
                "containers, newest first: id, name, image, state (created, running, paused, restarting, exited or dead), status (as docker ps says it), created, command, ports [{hostPort, containerPort, protocol, url}] on this PC's localhost, the folders and volumes it mounts, its networks, composeProject, madeBy (agent for the ones these tools made, dratafen for dratafen containers run's, and none for the user's own, from docker or Compose), and mine true for the ones you made, through this server: madeBy agent without mine is another agent's, or an earlier session's. images: id, tags, sizeBytes, created, usedBy (containers, stopped ones too). volumes: name, anonymous, usedBy. networks, those someone made (not the engine's bridge, host and none): name, driver, usedBy, madeBy and mine. 200 of each at most (truncated).",
                new JsonObject { ["all"] = new JsonObject { ["type"] = "boolean", ["default"] = true, ["description"] = "Stopped containers too." } },
                [], true, null, null),

            ContainerTool("dratafen_get_container",
                "One container in full: its state {status, running, exitCode once it ended, error (why it didn't start), startedAt, finishedAt, health}, image, command, entrypoint, workingDir, user, ports with their url while it runs, exposedPorts, folders, volumes, networks (each with its address), restartCount, restartPolicy, remove (it goes once it ends), tty, labels, madeBy and mine. environment has its variables' names only: their values can be secrets, such as a database's password. environmentValues true adds variables, each with its value and fromImage (the image sets it), as the container's Settings in DrataFen show them: ask for them in containers you made (mine true) when you need a value, and in others only when the user asked.",
                new JsonObject
                {
                    ["container"] = ContainerArgument(),
                    ["environmentValues"] = Switch("The variables' values too: they can be secrets, so in containers you didn't make (mine isn't true) only when the user asked.")
                }, ["container"], true, null, null),

            ContainerTool("dratafen_pull_image", "Pull a public image from its registry (Docker Hub's without a host), as docker pull does: its linux/amd64 build, which this PC runs (an image without one can't run here, as there's no emulation). Waits waitSeconds for it: done true, with image {id, tags, sizeBytes, platform, upToDate} and each layer's last step, or done false, with the steps so far, downloadedBytes of totalBytes once the registry said its size, and a jobId that dratafen_container_result waits for. The pull goes on either way. A private image needs docker login and docker pull, which the user runs. dratafen_run_container pulls its image itself when it isn't here.",
                new JsonObject
                {
                    ["image"] = ImageArgument("The image, as docker names it: nginx, nginx:alpine, postgres:16, ghcr.io/owner/name:tag, or one with @sha256:…."),
                    ["platform"] = PlatformArgument(),
                    ["waitSeconds"] = WaitArgument(0, 30, "Answer once it's done, waiting this long at most: else with a jobId.")
                }, ["image"], false, false, true),

            ContainerTool("dratafen_search_images",
                "Search Docker Hub's images, as DrataFen's Containers gallery does: page by page, 30 at a time (1,000 at most, as the Hub allows without an account). Without a query, its official images, most pulled first, as the gallery opens on. Each: image (as dratafen_run_container takes it), description, badge (official, verifiedPublisher, openSource or none), stars, pulls, architectures (one without amd64 can't run on this PC), url (its page, when there's one), and known: the ports and settings DrataFen's gallery fills in for the images it knows. A query that's an image's link or full name (https://mcr.microsoft.com/mssql/server:2022-latest, ghcr.io/owner/app:1, docker pull …) answers that image alone, from any registry, once the registry says it has the tag (latest, else its first tag, without one), with its registry and architectures only, as the gallery finds images that aren't on Docker Hub, such as Microsoft's (Docker Hub's microsoft/ pages lead there). It needs neither Containers on nor the engine.",
                new JsonObject
                {
                    ["query"] = Bounded("string", "What to look for, such as postgres or redis. Default: none.", null, 200),
                    ["page"] = Bounded("integer", "Which 30: 1 for the first.", 1, 34, 1)
                }, [], true, null, true),

            ContainerTool("dratafen_get_image_tags",
                "An image's tags on Docker Hub, as Choose Tag… in DrataFen's gallery lists them: the most recently pushed first, 100 at most, each with when it was pushed and whether it has a build for this PC (amd64): one without can't run here. defaultTag is the one the gallery creates with (latest when there's one, else the newest release with an amd64 build). Another registry's lists them by name only, newest versions first, without dates or builds.",
                new JsonObject
                {
                    ["image"] = ImageArgument("The image, such as postgres, bitnami/redis or mcr.microsoft.com/mssql/server: a tag given is left out."),
                    ["filter"] = Bounded("string", "Only tags whose names have this, such as alpine.", null, 128)
                }, ["image"], true, null, true),

            ContainerTool("dratafen_run_container", "Run a container, as docker run does, with nothing else installed: Linux on this PC's processor (linux/amd64 images; there's no emulation for others) in DrataFen's engine, which pulls the image when it isn't here (pull). ports publish its ports on this PC's localhost, each with a url to open. folders mount folders of this PC, in your user folder (C:\\Users\\<name>), by their full paths (C:\\Users\\Ann\\src), at the containerPath each gives (/app), else at the path's Linux form (/c/Users/Ann/src). volumes mount named volumes, whose files are on Linux's own disk: faster than a PC folder for many small files, such as node_modules, which can be a volume inside a mounted folder. Containers that work together go on one network (network), where they reach each other by name and their own ports (db:5432). A name that doesn't resolve: dratafen_get_container's networks says where each container is, and one that runs without the network can't join it, so remove it and run it again with network, if you made it. From a container, host.docker.internal is this PC: the ports containers publish, and its services that listen on all its addresses (0.0.0.0), not those on its localhost only. networkMade says the network was made, as it wasn't there: check its name, if you meant the user's. Without wait, it answers once the container runs (id, name, image, state, ports with url, warnings), or after waitSeconds with a jobId and its phase (pulling, creating or starting, as Linux starts or the image unpacks the first time), which dratafen_container_result waits for. With wait, it answers once the container ends, with its exitCode and the last 24 KiB of its stdout and stderr, or after waitSeconds with its output so far and a jobId to read on with. remove takes it away once it ends, its logs with it: give wait too for its output. A restart policy starts it again while the engine runs, not once the engine starts again (as after signing in again, or a DrataFen update), which brings every container back stopped, and doesn't go with remove. The user's containers, and other agents', are in the same engine: give yours a name, and stop or remove only the ones you made (mine true) or the user asked for. As DrataFen's gallery does: a port without hostPort goes on the same port of this PC when it's free (Auto), publishAll publishes every port the image exposes so, tty keeps an image whose command is a shell (ubuntu) running, and an image that can't start without a password DrataFen knows of gets it made up when env doesn't give it (postgres's POSTGRES_PASSWORD, mysql's and mariadb's root password, SQL Server's MSSQL_SA_PASSWORD: 20 letters and digits). generated says what was made up: tell the user, and dratafen_get_container with environmentValues says it again. A license is never accepted for the user: SQL Server needs ACCEPT_EULA=Y in env, once the user says so. dratafen_search_images finds images on Docker Hub, and others by their link, and dratafen_get_image_tags lists an image's tags.",
                new JsonObject
                {
                    ["image"] = ImageArgument("The image, as docker names it: nginx, nginx:alpine, postgres:16, ghcr.io/owner/name:tag, or one with @sha256:…."),
                    ["name"] = ContainerText("Its name: letters, digits, “_”, “.” and “-”. Without one, the image's (postgres), with -2, -3… after it when another container has it, as DrataFen's gallery names them."),
                    ["command"] = CommandArgument("Instead of the image's command: the program alone, its arguments in args."),
                    ["args"] = ArgsArgument(),
                    ["entrypoint"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["maxItems"] = 64, ["description"] = "Instead of the image's entrypoint: the program and its arguments, [] for none." },
                    ["env"] = NamesArgument("Environment variables, set over the image's."),
                    ["ports"] = ListOf(new JsonObject
                    {
                        ["containerPort"] = Bounded("integer", "The port it listens on in the container.", 1, 65535),
                        ["hostPort"] = Bounded("integer", "Its port on this PC's localhost. Default (Auto, as DrataFen's gallery): the same port when it's free (8000 more below 1024: 8080 for 80), else any free one. The answer's url says which.", 1, 65535),
                        ["protocol"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("tcp", "udp"), ["default"] = "tcp" }
                    }, ["containerPort"], "Ports to publish on this PC's localhost, as docker run -p does."),
                    ["folders"] = ListOf(new JsonObject
                    {
                        ["path"] = ContainerPath("A folder of this PC, by its full path in your user folder (C:\\Users\\<name>), such as C:\\Users\\Ann\\src: made when it isn't there."),
                        ["containerPath"] = ContainerPath("Its absolute path in the container, such as /app. Default: the path's Linux form, /c/Users/Ann/src for C:\\Users\\Ann\\src."),
                        ["readOnly"] = new JsonObject { ["type"] = "boolean", ["default"] = false }
                    }, ["path"], "Folders of this PC to mount, as docker run -v \"C:\\Users\\Ann\\src:/app\" does."),
                    ["volumes"] = ListOf(new JsonObject
                    {
                        ["name"] = ContainerText("The volume: letters, digits, “_”, “.” and “-”, made when it isn't there."),
                        ["containerPath"] = ContainerPath("Its absolute path in the container."),
                        ["readOnly"] = new JsonObject { ["type"] = "boolean", ["default"] = false }
                    }, ["name", "containerPath"], "Named volumes to mount, as docker run -v data:/data does: their files are on Linux's own disk."),
                    ["publishAll"] = Switch("Every port the image exposes too, each on the same port of this PC when it's free, else any free one."),
                    ["tty"] = Switch("A terminal, its input kept open, as DrataFen's gallery runs containers: an image whose command is a shell keeps running."),
                    ["workingDir"] = ContainerPath("Its working folder in the container, an absolute path. Default: the image's."),
                    ["user"] = ContainerText("A user's name or uid[:gid] in the container. Default: the image's."),
                    ["network"] = ContainerText("A network's name: made when it isn't there (networkMade), so the containers you run on it reach each other by their names, as Compose's services do (another container at db:5432), and removed once no container is on it, at a later dratafen_run_container or dratafen_remove_container. Or one the user made (docker network create, or Compose's, named <project>_default), bridge (the default, where containers reach each other by address only), host (Linux's own network: the ports its image exposes, with EXPOSE, are this PC's at the same numbers, and ports publishes others), or none."),
                    ["platform"] = PlatformArgument(),
                    ["pull"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("missing", "always", "never"), ["default"] = "missing", ["description"] = "missing pulls the image when it isn't here, always pulls it first, and never doesn't." },
                    ["restart"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("no", "always", "unless-stopped", "on-failure"), ["default"] = "no", ["description"] = "Whether the engine starts it again when it ends, while the engine runs." },
                    ["labels"] = NamesArgument("Labels, as docker run -l gives them."),
                    ["remove"] = Switch("Remove it once it ends, its logs with it."),
                    ["wait"] = Switch("Run it to its end, and answer its exit code and output."),
                    ["waitSeconds"] = WaitArgument(1, 30, "Answer within this long: else with a jobId.")
                }, ["image"], false, null, true),

            ContainerTool("dratafen_container_exec", "Run a command in a running container, as docker exec does, as its user (or user), without a terminal or input: answers its stdout, stderr and exitCode once it's done, waiting waitSeconds (10 by default), else a jobId for dratafen_container_result, which reads its output as it comes. No implicit shell: pass /bin/sh -c for a script. Exit code 127 means the command isn't in the container or on its PATH, and 126 that it can't run. timeoutSeconds stops it (TERM, then KILL 5 seconds later). In containers you didn't make (mine isn't true), run only what the user asked for: their data is the user's. Ask before changes to external services.",
                new JsonObject
                {
                    ["container"] = ContainerArgument(),
                    ["command"] = CommandArgument("The program alone, a name on the container's PATH or a full path: its arguments go in args."),
                    ["args"] = ArgsArgument(),
                    ["env"] = NamesArgument("Environment variables for the command, set over the container's."),
                    ["workingDir"] = ContainerPath("Its working folder in the container, an absolute path. Default: the container's."),
                    ["user"] = ContainerText("A user's name or uid[:gid] in the container. Default: the container's."),
                    ["timeoutSeconds"] = Bounded("integer", "Seconds before the command is stopped.", 1, 3600, 30),
                    ["waitSeconds"] = WaitArgument(0, 10, "Answer with the result once it's done, waiting this long at most: else with the jobId.")
                }, ["container", "command"], false, null, null),

            ContainerTool("dratafen_container_result", "Read a job of dratafen_pull_image, dratafen_run_container or dratafen_container_exec from this server: waitSeconds waits for it to end (0 by default). Without offsets, stdout and stderr are the last 24 KiB of each (truncated says when more came before). With stdoutOffset and stderrOffset (bytes, 0 at first), it answers the output from there, up to 64 KiB of each, also while the job runs, and the offsets to read from next: waitSeconds then also ends when more output comes. Once the job has ended, read on until both come back empty. cancel stops an exec's command (TERM, then KILL 5 seconds later), a pull, and a run until its container starts (one created already stays, not started: dratafen_remove_container removes it). A run's container that started goes on: dratafen_stop_container stops it. Jobs are kept for 10 minutes after they end or were last read (the latest 16), and end with this server, pulls under way too.",
                new JsonObject
                {
                    ["jobId"] = new JsonObject { ["type"] = "string", ["format"] = "uuid" },
                    ["cancel"] = new JsonObject { ["type"] = "boolean", ["default"] = false },
                    ["waitSeconds"] = Bounded("integer", "", 0, 30, 0),
                    ["stdoutOffset"] = Bounded("integer", "Where to read stdout from, in bytes.", 0, 1073741824),
                    ["stderrOffset"] = Bounded("integer", "Where to read stderr from, in bytes.", 0, 1073741824)
                }, ["jobId"], false, null, null),

            ContainerTool("dratafen_get_container_logs", "A container's output, as docker logs gives it: the last tail lines of its stdout and stderr, in the order they came, terminal colors taken out, 64 KiB at most (the end kept, as truncated says), and next: give it as since for the lines after these, none twice. With since and waitSeconds, it waits that long for new lines while the container runs. missed says more lines came since than tail took: ask with a larger tail. A container that remove took away has no logs: dratafen_run_container's wait gives its output.",
                new JsonObject
                {
                    ["container"] = ContainerArgument(),
                    ["tail"] = Bounded("integer", "Lines.", 1, 10000, 200),
                    ["since"] = Bounded("string", "An earlier answer's next: the lines after those.", 1, 64),
                    ["waitSeconds"] = WaitArgument(0, 0, "With since, wait this long for new lines while it runs.")
                }, ["container"], true, null, null),

            ContainerTool("dratafen_start_container", "Start a stopped container, as docker start does, waiting 30 seconds at most: id, name, state, and ports with their url. The first container after Linux stopped starts Linux, and an image unpacks the first time it runs, which can take longer: starting true says so, and dratafen_get_container says once it runs.",
                new JsonObject { ["container"] = ContainerArgument() }, ["container"], false, false, false),

            ContainerTool("dratafen_stop_container", "Stop a running container, as docker stop does: its stop signal (TERM unless the image says), then KILL after timeout seconds. It waits 30 seconds at most: id, name, state and exitCode, or stopping true while it goes on. One that isn't running says so. " + Mine("Stop"),
                new JsonObject { ["container"] = ContainerArgument(), ["timeout"] = StopTimeout() }, ["container"], false, null, false),

            ContainerTool("dratafen_restart_container", "Stop a container as dratafen_stop_container does, if it runs, then start it again, waiting 30 seconds at most: answers as dratafen_start_container does. " + Mine("Restart"),
                new JsonObject { ["container"] = ContainerArgument(), ["timeout"] = StopTimeout() }, ["container"], false, null, false),

            ContainerTool("dratafen_remove_container", "Remove a container, as docker rm does: force removes a running one at once (KILL), and volumes takes its anonymous volumes with it (named ones stay). everything is DrataFen's Remove Everything: its image (all its names) and its volumes, named ones too, each only when no other container uses it, stopped ones too. The answer says what went (volumesRemoved, imageRemoved) and what stayed for which containers. PC folders it mounts are never touched. It waits 30 seconds at most: removing true says the engine goes on. Networks dratafen_run_container made go once no container is on them (networksRemoved). " + Mine("Remove"),
                new JsonObject
                {
                    ["container"] = ContainerArgument(),
                    ["force"] = Switch("Remove it even while it runs."),
                    ["volumes"] = Switch("Its anonymous volumes too."),
                    ["everything"] = Switch("Its image and volumes too, those no other container uses: what's in its volumes is lost, so only when the user asked.")
                }, ["container"], false, null, false),

            ContainerTool("dratafen_remove_image", "Remove an image, as docker rmi does, only when the user asked. By one of its names, only that name goes while it has others. Used by a running container, it stays, forced too. Used by stopped ones, it needs force, which takes its names only, and it stays for them. Answers untagged and deleted, with what stayed and why.",
                new JsonObject
                {
                    ["image"] = ImageArgument("One of its names, or its ID from dratafen_list_containers."),
                    ["force"] = Switch("Take its names while stopped containers use it.")
                }, ["image"], false, null, false),

            ContainerTool("dratafen_remove_volume", "Remove a named volume and its files, as docker volume rm does, only when the user asked: what's in it is lost. While any container mounts it, a stopped one too, it stays: remove the container first.",
                new JsonObject { ["volume"] = ContainerText("Its name, from dratafen_list_containers.") }, ["volume"], false, null, false)
        ];
    }
}
