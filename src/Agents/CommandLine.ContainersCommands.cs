/*
 * Carries out the container subcommands on the engine: searching Docker Hub, listing an image's
 * tags, inspecting, opening a published port, the per-name lifecycle commands, and creating and
 * running a container either detached or attached. Each method reads the parsed plan, calls
 * actions for engine work, and writes results with Say and hints or failures with Note. Inspect
 * and Each go on after a name fails and return 1 when any did. The run paths return docker-style
 * statuses: 125 or 255 for failures, or the container's own exit code. An attached run sets up its
 * exit watcher, attaches, starts the container and then waits, in that order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using DrataFen.Source.Containers;
using DockerClient = DrataFen.Source.Containers.DockerClient;
using PortLink = DrataFen.Source.Containers.DockerPorts.PortLink;

namespace DrataFen.Source.Agents;

internal static partial class CommandLine
{
  private sealed partial class EngineCommand
  {
    /// <summary>
    /// Docker Hub search: the query is all the names joined with spaces, and the plan's page picks
    /// which page of results comes back.
    /// </summary>
    private void Search()
    {
      string term = string.Join(' ', plan.Names);
      DockerHubPage page = actions.SearchImages(term, plan.Page);
      if (plan.Output == ContainersEnginePlan.OutputInfo.Json)
      {
        // The JSON answer has the query, the page number, Hub's total and every image on the page.
        JsonObject answer = new() { ["query"] = term, ["page"] = plan.Page, ["total"] = page.Total, ["images"] = new JsonArray([.. page.Items.Select(image => (JsonNode)ContainerTools.Json(image))]) };
        // "nextPage" appears only when the engine reports a further page, so its absence means
        // this was the last one.
        if (page.Next is not null) answer["nextPage"] = plan.Page + 1;
        Say(Encoded(answer));
      }
      else if (page.Items.Count == 0) Note($"Docker Hub has no image for “{term}”: try other words, or an image's link or full name for another registry's.");
      else
      {
        // Images with a Registry set come from another registry, and only their reference and
        // architectures are shown; the Hub columns stay blank.
        List<string[]> rows =
        [
          ["NAME", "DESCRIPTION", "STARS", "PULLS", "OFFICIAL", "ARCH"],
          .. page.Items.Select(image => image.Registry is null
            ? new[] { image.Reference, Shortened(image.Description, 45), image.Stars.ToString(CultureInfo.InvariantCulture), Count(image.Pulls), image.Badge == DockerHubImage.BadgeInfo.Official ? "[OK]" : "", string.Join(",", image.Architectures ?? []) }
            : new[] { image.Reference, "", "", "", "", string.Join(",", image.Architectures ?? []) })
        ];
        Say(Columns(rows));
        // When the search term parses as an image link with a registry or a tag, the user gets
        // hints built from the first result.
        ImageLink? term_link = ImageLink.Parse(term);
        if (term_link is not null && page.Items.Count > 0 && (term_link.Registry is not null || term_link.Tag is not null))
        {
          DockerHubImage first = page.Items[0];
          // The typed tag is dropped only when the term named no registry but the first result has
          // one. For example, "nginx:1.25" matched on Hub keeps 1.25 and the hint runs that
          // reference with that tag.
          string? tag = term_link.Registry is null && first.Registry is not null ? null : term_link.Tag;
          Note($"dratafen containers run {(tag is null ? first.Reference : ContainerCreation.Image(first.Reference, tag))} runs it, and dratafen containers tags {first.Reference} lists its tags.");
        }
        if (page.Next is not null) Note($"Page {plan.Page} of Docker Hub's {page.Total}: --page {plan.Page + 1} for the next. dratafen containers tags <image> lists an image's tags.");
      }
    }

    /// <summary>
    /// Lists the tags of the first name, narrowed by the plan's filter, along with the tag the
    /// gallery uses when none is given.
    /// </summary>
    private void Tags()
    {
      (string repository, IReadOnlyList<DockerHubTag> tags, string defaultTag) = actions.ImageTags(plan.Names[0], plan.Filter);
      // Tags from another registry are shown by name only. The arm64/amd64 flags are left out of
      // both the JSON and the table for them.
      bool saysMore = !IsOtherRegistry(repository);
      if (plan.Output == ContainersEnginePlan.OutputInfo.Json) Say(Encoded(new JsonObject { ["image"] = repository, ["defaultTag"] = defaultTag, ["tags"] = new JsonArray(tags.Select(tag =>
      {
        JsonObject entry = saysMore ? new() { ["name"] = tag.Name, ["arm64"] = tag.Arm64, ["amd64"] = tag.Amd64 }
          : new() { ["name"] = tag.Name };
        // Push times are written in UTC with a literal Z, so the result does not depend on the
        // local culture or time zone.
        if (tag.Updated is { } updated) entry["updated"] = updated.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        return entry;
      }).ToArray()) }));
      else
      {
        string wanted = plan.Filter.Length > 0 ? " with “" + plan.Filter + "”" : "";
        if (tags.Count == 0) Note($"No tags of {repository} are listed{wanted}.");
        else if (!saysMore)
        {
          Say([Columns([new[] { "TAG" }, .. tags.Select(tag => new[] { tag.Name })])]);
          Note($"Without a tag, DrataFen's gallery creates {repository}:{defaultTag}.");
        }
        else
        {
          // ARCH lists only the architectures that are present. OfType<string> drops the nulls, so
          // a tag with only Arm64 shows "arm64", and one with neither shows an empty cell.
          List<string[]> rows = [["TAG", "ARCH", "PUSHED"], .. tags.Select(tag => new[] { tag.Name, string.Join(",", new[] { tag.Arm64 ? "arm64" : null, tag.Amd64 ? "amd64" : null }.OfType<string>()), tag.Updated is { } updated ? Ago(updated) : "" })];
          Say(Columns(rows));
          Note($"Without a tag, DrataFen's gallery creates {repository}:{defaultTag}. A tag without amd64 can't run on this PC.");
        }
      }
    }

    /// <summary>
    /// Decides from the first path segment whether a repository names a registry. "nginx" has no
    /// slash and "library/nginx" has no dot, colon or localhost, so both give false. "ghcr.io/a/b"
    /// and "localhost:5000/app" give true. "docker.io/library/nginx" is explicit but is a Hub
    /// alias, so it also gives false.
    /// </summary>
    private static bool IsOtherRegistry(string repository)
    {
      int slash = repository.IndexOf('/');
      // slash <= 0 covers both no slash and a leading slash. Neither leaves a segment to test.
      if (slash <= 0) return false;
      string first = repository[..slash];
      bool explicit_registry = first.Contains('.') || first.Contains(':') || first == "localhost";
      return explicit_registry && first is not "docker.io" and not "index.docker.io" and not "registry-1.docker.io" and not "registry.hub.docker.com";
    }

    /// <summary>
    /// Prints the engine's raw inspect JSON for each name, with all successes in one array even
    /// when other names failed.
    /// </summary>
    private int Inspect()
    {
      int status = 0;
      List<JsonNode> found = [];
      foreach (string name in plan.Names)
      {
        try
        {
          // The name is resolved to a container id first, and the name itself is used when no id
          // comes back.
          string id = actions.Container(name).Id ?? name;
          DockerResponse response = actions.Call("GET", "/containers/" + ContainerActions.Segment(id) + "/json");
          if (!response.IsSuccess) throw actions.Refusal(new DockerAPIError(response), name, ContainerResource.Container);
          found.Add(JsonNode.Parse(response.Body)!);
        }
        catch (ContainerActionError error) { Note(Words(error)); status = 1; }
        catch (Exception error) when (error is System.Text.Json.JsonException or DockerClientError or IOException) { Note(error.Message); status = 1; }
      }
      // Nothing is printed when every name failed; the notes and status 1 report that instead.
      if (found.Count > 0) Say(Pretty(new JsonArray([.. found])));
      return status;
    }

    /// <summary>
    /// Opens a running container's published TCP port in the default browser and prints its URL.
    /// </summary>
    private void Open()
    {
      string name = plan.Names[0];
      ContainerDetails container = actions.Inspect(name);
      // Only ports that carry a Url can be opened; other published ports are left out of every
      // choice below.
      List<PortLink> openable = [.. container.Ports.Where(link => link.Url is not null)];
      // One check covers two problems, and the message says which one applies: not running, or
      // running with nothing to open.
      if (!container.State.Running || openable.Count == 0) throw new ContainerActionError.BadArgument(container.State.Running ? $"“{name}” publishes no TCP port on this PC: run it with -p, such as -p 8080:80." : $"“{name}” isn't running: dratafen containers start {DockerSetup.ShellWord(name)} starts it.");
      PortLink link;
      // NumberStyles.None takes digits only, so "80" parses but "+80" or " 80" does not. A
      // published or a private port can match, so with -p 8080:80 both "8080" and "80" pick the
      // same link. A second name that is not a number falls through to the single-port rule.
      if (plan.Names.Count == 2 && int.TryParse(plan.Names[1], NumberStyles.None, CultureInfo.InvariantCulture, out int port))
      {
        PortLink? hit = openable.FirstOrDefault(each => each.PublicPort == port || each.PrivatePort == port);
        if (hit is null) throw new ContainerActionError.BadArgument($"“{name}” publishes no TCP port {port}: {string.Join(", ", openable.Select(each => each.Title))}.");
        link = hit;
      }
      else if (openable.Count == 1) link = openable[0];
      else throw new ContainerActionError.BadArgument($"“{name}” publishes {string.Join(", ", openable.Select(each => each.Title))}: name the port to open.");
      // Every link in openable has a Url, so this only unwraps it.
      if (link.Url is not { } url) return;
      try { using Process? opened = Process.Start(new ProcessStartInfo(url.OriginalString) { UseShellExecute = true }); } // In a browser.
      catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException) { } // Printed anyway, to copy.
      Say(url.OriginalString);
    }

    /// <summary>
    /// The list argument names the dratafen subcommand that will show once the item is gone.
    /// </summary>
    private static void StillRemoving(string name, string list) => Note($"The container engine is still removing “{name}”, and goes on: dratafen containers {list} says once it's gone.");

    /// <summary>start, stop, restart, rm, rmi and rm-volume, name by name as docker does: each name once done (rmi its untagged and
    /// deleted lines), and a name that fails says why and makes the status 1 while the others go on.</summary>
    private int Each()
    {
      // status becomes 1 on any failure, but the loop still handles every remaining name.
      int status = 0;
      // Set only when a container was actually removed, so unused networks are tidied once, after
      // the loop, and only then.
      bool removed = false;
      foreach (string name in plan.Names)
      {
        try
        {
          switch (plan.Command)
          {
            case "start":
              // Start waits up to 300. If the container is still starting after that, the user
              // gets a note and the command still succeeds.
              if (actions.Start(name, 300).Item2 == StartOutcome.StillStarting) Note($"“{name}” is still starting, as Linux boots or the image unpacks the first time: dratafen containers ps says once it runs.");
              break;
            case "stop":
              if (actions.Stop(name, plan.Seconds, null).Item2 == StopOutcome.StillStopping) Note($"“{name}” is still stopping, and KILL ends it at last: dratafen containers ps -a says once it exited.");
              break;
            case "restart":
              // The restart wait is the stop time plus 35 plus 300. With no time given that is 10
              // + 35 + 300 = 345.
              if (actions.Restart(name, plan.Seconds, (plan.Seconds ?? 10) + 35 + 300).Item2 == RestartOutcome.StillRestarting) Note($"“{name}” is still restarting: dratafen containers ps says once it runs.");
              break;
            case "rm" when plan.Everything:
              ContainerActions.EverythingRemoval everything = actions.RemoveEverything(name, plan.Force, 60);
              // continue skips echoing the name and leaves removed unset, because the container is
              // not gone yet.
              if (everything.Outcome == RemoveOutcome.StillRemoving) { StillRemoving(name, "ps -a"); continue; }
              removed = true;
              foreach (string volume in everything.VolumesRemoving) StillRemoving(volume, "volumes");
              if (everything.ImageRemoving is { } removing) StillRemoving(removing, "images");
              foreach ((string volume, IEnumerable<string> users) in everything.VolumesKept) Note($"The volume “{volume}” stays for {ContainerTools.Names(users)}.");
              if (everything.ImageKept is (string image, IEnumerable<string> imageUsers)) Note($"The image {image} stays for {ContainerTools.Names(imageUsers)}.");
              // Each part that could not be removed sets status 1, but the container's name is
              // still printed below.
              foreach ((string what, ContainerActionError error) in everything.Failed) { Note($"“{what}” stays: {Words(error)}"); status = 1; }
              break;
            case "rm":
              if (actions.Remove(name, plan.Force, plan.Volumes, 60).Item2 == RemoveOutcome.StillRemoving) { StillRemoving(name, "ps -a"); continue; }
              removed = true;
              break;
            case "rmi":
              ImageRemoval removal = actions.RemoveImage(name, plan.Force, 60);
              if (removal.StillRemoving) { StillRemoving(name, "images"); continue; }
              // rmi prints its Untagged and Deleted lines in place of the name, so continue skips
              // the echo.
              Say([.. removal.Untagged.Select(tag => "Untagged: " + tag), .. removal.Deleted.Select(image => "Deleted: " + image)]);
              continue;
            default: // rm-volume
              if (actions.RemoveVolume(name, 60) == RemoveOutcome.StillRemoving) { StillRemoving(name, "volumes"); continue; }
              break;
          }
          // The name is echoed only when its command has finished.
          Say(name);
        }
        catch (ContainerActionError error) { Note(Words(error)); status = 1; }
      }
      // As the remove tool does: the networks dratafen made that no container is on any more go with the last container on them.
      if (removed) try { actions.RemoveUnusedNetworks(5); } catch (ContainerActionError) { }
      // 0 only when every name succeeded.
      return status;
    }

    /// <summary>
    /// Creates the container from the plan's spec, then starts it detached or attached. Failures
    /// become docker-style exit statuses.
    /// </summary>
    private int RunContainer(ContainersEnginePlan.RunInfo run)
    {
      // A with-expression copies the record shallowly. New lists for Environment and Labels keep
      // the additions below out of the plan's spec.
      ContainerSpec spec = run.Spec with { Environment = [.. run.Spec.Environment], Labels = new Dictionary<string, string>(run.Spec.Labels) };
      // The console size is passed only for a TTY run whose input is a console that reports a
      // size.
      if (spec.Tty && TerminalConsole.InputIsConsole() && TerminalConsole.Size() is (int rows, int columns)) spec.ConsoleSize = new ContainerSpec.TerminalSize(rows, columns);
      // ToList materializes the generated settings before the loop adds to spec.Environment, which
      // GeneratedSettings is given, so the loop never enumerates a list while changing it.
      foreach (ContainerCreation.Variable generated in ContainerActions.GeneratedSettings(spec.Image, spec.Environment).ToList())
      {
        spec.Environment.Add(generated.Name + "=" + generated.Value);
        Note($"Made up {generated.Name}={generated.Value}, as {spec.Image} can't start without it: keep it. dratafen containers inspect shows it again.");
      }
      // Lets creation make a network for the container; the name of any network made comes back in
      // MadeNetwork.
      spec.MakesNetwork = true;
      try { actions.RemoveUnusedNetworks(); } catch (ContainerActionError) { } // Tidying is no reason to stop a run of our own.
      CreatedContainer created;
      // Pull progress is given the image name only under PullPolicy.Always; otherwise Progress
      // gets null.
      try { created = actions.Create(spec, run.Pull, null, Progress(run.Pull == PullPolicy.Always ? spec.Image : null)); }
      catch (ContainerActionError error) { return Fail(Words(error), Status(error)); }
      catch (Exception error) when (error is DockerClientError or DockerAPIError or IOException or System.Text.Json.JsonException or OperationCanceledException) { return Fail(error.Message, 125); }
      // Engine warnings go to the error stream, as docker prints them.
      foreach (string warning in created.Warnings) Error("WARNING: " + warning);
      if (created.MadeNetwork is { } network) Note("Made the network “" + network + "” for it: containers on it reach each other by their names.");
      return run.Detach ? Detached(created) : Attached(created, spec);
    }

    /// <summary>
    /// Starts a created container without attaching, prints its id, and notes where its published
    /// ports are reachable.
    /// </summary>
    private int Detached(CreatedContainer created)
    {
      StartOutcome begun;
      try { begun = actions.StartByID(created.Id, created.Name, 300); }
      catch (ContainerActionError error) { return Fail(Words(error), Status(error)); }
      // The id is printed even when the container is still starting, so it can be used right away.
      Say(created.Id);
      if (begun == StartOutcome.StillStarting) { Note("“" + created.Name + "” is still starting, as Linux boots or the image unpacks the first time: dratafen containers ps says once it runs."); return 0; }
      try
      {
        // Listing the ports is a courtesy. If inspect fails, the run still counts as started and
        // returns 0.
        ContainerDetails container = actions.Inspect(created.Id);
        // Each port with a URL shows as that URL → its private port; any other shows its Title.
        if (container.Ports.Count > 0) Note($"“{created.Name}” is at {ContainerTools.Names([.. container.Ports.Select(link => link.Url is { } url ? $"{url.OriginalString} → {link.PrivatePort}" : link.Title)])}.");
      }
      catch (ContainerActionError) { }
      return 0;
    }

    /// <summary>docker run without -d: its output as it runs, the answers to its keys, and, once it stops, its exit status
    /// as ours.</summary>
    private int Attached(CreatedContainer created, ContainerSpec spec)
    {
      // The id is used both as the API address and as the name of the container to wait on.
      string id = created.Id;
      string address = id;
      string name = created.Name;
      ContainerExitWait? watcher = null;
      if (spec.AutoRemove)
      {
        // A container that removes itself is gone the moment it stops, so the deletion is what says it: wait for it
        // before the container can go.
        ContainerExitWait wait = new(address, "removed", actions);
        // If the watcher does not get its head within 15, the run fails before attaching, with the
        // watcher's own failure or TimedOut.
        if (!wait.WaitForHead(15)) { wait.Cancel(); ContainerActionError failed = wait.Failure ?? new ContainerActionError.TimedOut(); return Fail(Words(failed), Status(failed)); }
        watcher = wait;
      }
      // Output, both streams, is streamed from the attach; stdin is added only when the spec opens
      // it.
      List<(string, string)> wanted = [("stream", "1"), ("stdout", "1"), ("stderr", "1")];
      // detachKeys "none" means no key sequence detaches, so every key reaches the container.
      if (spec.OpenStdin) wanted.AddRange([("stdin", "1"), ("detachKeys", "none")]);

      (DockerUpgradedStream channel, byte[] early, int status) attached;
      // Attaching comes before starting, so output the container writes at once is not lost. Bytes
      // read along with the upgrade reply come back as early.
      try { attached = DockerClient.Upgrade("/containers/" + ContainerActions.Segment(address) + "/attach", null, actions.Pipe, wanted); }
      catch (Exception error) when (error is DockerAPIError or DockerClientError or IOException)
      {
        watcher?.Cancel();
        ContainerActionError failed = error is DockerAPIError refusal ? actions.Refusal(refusal, name, ContainerResource.Container) : actions.Failure(error);
        return Fail(Words(failed), Status(failed));
      }
      // The relay gets those early bytes first, then the live channel. It also knows whether the
      // stream is a TTY and whether stdin flows.
      RunRelay output = new(attached.channel, attached.early, spec.Tty, spec.OpenStdin, (id, name), actions);
      output.Begin();
      // Start waits up to 3600 here, since the user is attached and watching.
      try { actions.StartByID(id, name, 3600); }
      catch (Exception error) when (error is ContainerActionError or DockerClientError or IOException or System.Text.Json.JsonException)
      {
        // When the start fails, the relay gets 5 to finish and the watcher is cancelled before the
        // failure is reported.
        output.End(5);
        watcher?.Cancel();
        ContainerActionError failed = error as ContainerActionError ?? new ContainerActionError.Io(error.Message);
        return Fail(Words(failed), Status(failed));
      }
      output.Started();
      // Without auto-remove, the exit is watched as "not-running", which begins only after the
      // start.
      watcher ??= new ContainerExitWait(address, "not-running", actions);
      output.End(null);
      int? exitCode = watcher.Result();
      // An auto-removed container is gone once it stops, so only a kept one is inspected for its
      // exit code.
      if (exitCode is null && !spec.AutoRemove) try { exitCode = actions.Inspect(address).State.ExitCode; } catch (ContainerActionError) { }
      // No exit code from either source gives 125 with a pointer to ps -a.
      if (exitCode is not { } status) return Fail($"“{name}” ended, but the engine didn't say its exit status: dratafen containers ps -a says how it is.", 125);
      return status is >= 0 and <= 255 ? status : 125; // A process convention: past it, 125 and the like are docker's words.
    }

    /// <summary>The exit status for a failure: 255 when the engine is off, not ready, too slow or unreachable, and docker's
    /// 125 for any other.</summary>
    private static int Status(ContainerActionError error) => error is ContainerActionError.EngineOff or ContainerActionError.EngineNotReady or ContainerActionError.TimedOut or ContainerActionError.Io ? 255 : 125;

    /// <summary>Says that the network is gone, and how to make it again: on its own for one a dratafen created.</summary>
    private static string NetworkGone(string network) => $"Its network “{network}” is gone, as docker network prune removes networks no running container is on: dratafen containers start makes it again " +
      $"for a container dratafen made, or docker network create {DockerSetup.ShellWord(network)}.";
  }
}
