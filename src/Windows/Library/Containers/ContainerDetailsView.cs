using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DrataFen.Source;
using DrataFen.Source.Containers;
using static DrataFen.Source.Containers.ContainersStore;

namespace DrataFen.Source.Windows.Library.Containers {
	/// <summary>
	/// The detail pane of the container screen: the container name, a one-line status, the action
	/// buttons and each published port with a button to open it; and below those, the image, the
	/// command, when it was created, which networks it is on and where its files are kept, and then
	/// the container's logs.
	/// </summary>
	public partial class ContainerDetailsView: UserControl, System.Windows.Markup.IComponentConnector {
		/// <summary>The action buttons, set by the screen that owns this pane.</summary>
		internal ContainersActions Actions { get; set; }
		private string? containerID = null;
		/// <summary>The container shown, or absent while the screen shows the "pick a container" note.</summary>
		public string ContainerID {
			get => containerID; 
			set {
				if (value == containerID) {
					return;
				}
				containerID = value;
				details = null;
				isReadingDetails = false;
				// Moving the count on makes a reading still in flight see a different number when
				// it returns, so it drops its answer. Clearing isReadingDetails here lets the new
				// container start its own reading at once, without waiting for the old one.
				detailsRequest += 1; // a reading still running is for the container shown before
				// The logs are only dropped when another container's logs are asked for.
				if (logs?.ContainerID != value) {
					logs?.Stop();
					logs = null;
				}
				// Forces Show to draw even when the snapshot equals the one drawn before, since
				// the ID has changed.
				hasShown = false;
				Update();
			}
		}

		private readonly ContainersStore store = ContainersStore.Shared;
		private bool hasShown = false;
		private Snapshot? shown = null; // what the pane shows now, so a change can be redrawn instead of repeated
		private readonly DispatcherTimer ticker = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) }; // refreshes how long the container has run

		// What the pane reads about the container that the listing does not name, kept with what it was
		// read for: how long the container has been running, and the ports it publishes.
		private DetailsRead? details = null;
		private bool isReadingDetails = false;
		private int detailsRequest = 0; // so a reading left unfinished when the container changes is dropped

		private bool isStopped = false; // so nothing is drawn or read after Stop
		private LogFollower? logs = null;
		private bool logFollowsEnd = true; // whether the last line is the bottom of the box, so the log follows it down

		public ContainerDetailsView() {
			InitializeComponent();
			store.Changed += Update;
			ticker.Tick += (_, _) => RefreshStatus();
			IsVisibleChanged += (_, _) => VisibilityChanged();
			LogBox.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(LogScrolled));
			// The log box takes the height that the parts above it leave.
			Scroll.SizeChanged += (_, _) => FitLogs();
			TopParts.SizeChanged += (_, _) => FitLogs();
		}

		/// <summary>
		/// Sets the height of the log box to the space the parts above left, less its margins, but no
		/// less than 260.
		/// </summary>
		private void FitLogs() {
			// For example, a viewport of 900, a top part of 500, a top margin of 16 and a log
			// bottom margin of 16 give 368. Below 260 the page scrolls instead.
			double available = Math.Max(260, Math.Floor(
				Scroll.ViewportHeight - TopParts.ActualHeight - TopParts.Margin.Top - LogArea.Margin.Bottom));
			// Setting the height raises SizeChanged again, so a change under one pixel is ignored
			// to end that loop.
			if (Math.Abs(LogArea.Height - available) < 1) {
				return;
			}
			LogArea.Height = available;
		}

		private void LogScrolled(object sender, ScrollChangedEventArgs e) {
			// Extent/viewport only change when the data does; the offset moving alone is the user.
			if (e.ExtentHeightChange == 0 && e.ViewportHeightChange == 0) {
				// The 4 pixels absorb rounding, so a box scrolled to within a hair of the bottom
				// still counts as following the end.
				logFollowsEnd = e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 4;
			} else if (logFollowsEnd) {
				LogBox.ScrollToEnd();
			}
		}

		/// <summary>Tears this pane down: the screen stopped showing it.</summary>
		public void Stop() {
			isStopped = true;
			store.Changed -= Update;
			ticker.Stop();
			logs?.Stop();
			logs = null;
		}

		private void VisibilityChanged() {
			if (isStopped) {
				return;
			}
			if (!IsVisible) {
				logs?.Stop();
				logs = null;
				ticker.Stop();
			} else {
				// Becoming visible redraws even an unchanged snapshot, because hiding stopped the
				// logs and the ticker, and only Show restarts them.
				hasShown = false;
				Update();
			}
		}

		private void Update() {
			if (isStopped) {
				return;
			}
			Container? container = containerID == null ? null : store.Find(containerID);
			if (container == null) {
				Show(null);
				return;
			}
			// A container with no recorded changes counts as 0, so it is read once and then only
			// after its first change.
			ReadDetails(container, store.Changes.GetValueOrDefault(containerID!, 0));
			Show(new Snapshot(container, store.BusyStates.TryGetValue(containerID!, out Busy busy) ? busy : null, DetailsOf(containerID!)));
		}

		/// <summary>
		/// Reads the details again each time the store records a change to the container. What was
		/// read before keeps the line filled while it is read.
		/// </summary>
		private async void ReadDetails(Container container, int events) {
			if (details != null && details.Container.Equals(container) && details.Events == events) {
				return;
			}
			if (isReadingDetails) {
				return; // the one in flight is for this, or a later change will start another
			}
			isReadingDetails = true;
			int request = detailsRequest;
			DockerContainerDetails? answer;
			try {
				answer = await store.Details(container.Id);
			} catch (ContainersStore.Failure) {
				answer = null; // the listing fills the space
			}
			// A stale reading returns without touching isReadingDetails, because the setter
			// already reset it for the new container, and a newer reading may now hold it.
			if (request != detailsRequest || isStopped) {
				return; // what the pane is asking about has changed since
			}
			isReadingDetails = false;
			// This also catches a container set away and then back during the await, which leaves
			// the request count unchanged.
			if (containerID != container.Id) {
				return;
			}
			// If the read failed, the earlier answer for this container is kept rather than
			// blanked. The events count is still recorded, so the failed change is not read again
			// in a loop.
			details = new DetailsRead(container, events, answer ?? DetailsOf(container.Id));
			Update();
		}

		/// <summary>The details the pane last read of a container, if any.</summary>
		private DockerContainerDetails? DetailsOf(string id) => details is { Container.Id: var instanceID, Answer: var answer } &&
			instanceID == id ? answer : null;

		private void Show(Snapshot? snapshot) {
			// The store's change only says something changed; nothing is drawn again while what the
			// pane shows is the same.
			if (hasShown && Equals(snapshot, shown)) {
				return;
			}
			hasShown = true;
			shown = snapshot;
			Placeholder.Visibility = snapshot == null ? Visibility.Visible : Visibility.Collapsed;
			Scroll.Visibility = snapshot == null ? Visibility.Collapsed : Visibility.Visible;
			// Without Actions the buttons cannot be built, so the pane stays as it is and nothing
			// is read or ticked.
			if (snapshot == null || Actions == null) {
				ticker.Stop();
				logs?.Stop();
				logs = null;
				return;
			}
			(Container container, Busy? busy, DockerContainerDetails? answer) = snapshot;
			NameText.Text = container.Name; StatusText.Text = StatusLine(container, busy, answer);
			// Ticks while the status line tells a time that moves on.
			if (container.State is ContainersStore.ContainerState.Running or ContainersStore.ContainerState.Dead or ContainersStore
				.ContainerState.Exited) {
				ticker.Start();
			} else {
				ticker.Stop();
			}
			ShowButtons(container, busy, Actions);
			ShowPorts(container, answer, Actions);
			ShowDetails(container, answer);
			if (logs != null && logs.ContainerID != container.Id) {
				logs.Stop();
				logs = null;
			}
			// The follower for the same container is reused. Follow itself decides whether its
			// reading has to start over.
			logs ??= new LogFollower(this, container.Id);
			if (IsVisible) {
				// Hidden panes do not read logs. VisibilityChanged redraws when the pane is shown
				// again, and that reaches this line.
				logs.Follow(container.IsRunning);
			}
		}

		private void RefreshStatus() {
			// Only the status text is redrawn on a tick, from the snapshot already shown, without
			// a new read.
			if (shown is { Container: var container, Busy: var busy, Details: var answer }) {
				StatusText.Text = StatusLine(container, busy, answer);
			}
		}

		/// <summary>
		/// Which actions are offered for the container's state: start, or stop and restart; a terminal
		/// when running; and the settings and remove buttons always. While an action is under way only
		/// settings can be pressed, and also stop and remove while the container is starting.
		/// </summary>
		private void ShowButtons(Container container, Busy? busy, ContainersActions actions) {
			Buttons.Children.Clear();
			string id = container.Id;
			// Starting is the one busy state in which stop and remove stay pressable, so a start
			// can be called off.
			bool isStarting = busy == Busy.Starting;
			bool isReady = busy == null;
			if (container.IsRunning || isStarting) {
				Buttons.Children.Add(PaneButton("ContainerStop", isReady| isStarting, () => actions.Stop(id)));
				if (container.IsRunning) {
					Buttons.Children.Add(PaneButton("ContainerRestart", isReady, () => actions.Restart(id)));
				}
			} else {
				Buttons.Children.Add(PaneButton("ContainerStart", isReady, () => actions.Start(id)));
			}
			// The terminal needs the Running state itself, while stop and restart follow
			// IsRunning.
			if (container.State == ContainersStore.ContainerState.Running) {
				Button terminalButton = PaneButton("ContainerTerminal", isReady, () => actions.Terminal(id)); terminalButton.ToolTip = Locale.Localized("ContainerOpenTerminal");
				Buttons.Children.Add(terminalButton);
			}
			// Settings stay enabled in every state, including while an action is under way.
			Buttons.Children.Add(PaneButton("ContainerSettingsEllipsis", true, () => actions.Settings(id)));
			Buttons.Children.Add(PaneButton("ContainerRemoveEllipsis", isReady | isStarting, () => actions.Remove(id)));
		}

		/// <summary>A button of the pane, enabled or not; <paramref name="action"/> runs when it is pressed.</summary>
		private static Button PaneButton(string key, bool isEnabled, Action action) {
			Button button = new Button { Content = Locale.Localized(key),
				IsEnabled = isEnabled,
				Margin = new Thickness(0, 0, 8, 6) };
			button.SetResourceReference(StyleProperty, "SmallPushButtonStyle");
			button.Click += (_, _) => action();
			return button;
		}

		/// <summary>The ports the container publishes, one row each; when there are none, a note while it runs.</summary>
		private void ShowPorts(Container container, DockerContainerDetails? answer, ContainersActions actions) {
			PortsPanel.Children.Clear();
			IReadOnlyList<DockerPorts.PortLink> links;
			if (answer != null) {
				links = DockerPorts.Links(container.Summary, answer);
			} else {
				// Until the details arrive the listing's ports are shown, so the rows do not
				// appear late.
				links = container.Ports; // the answer about them hasn't arrived — the listing is of the same ones
			}
			if (links.Count == 0) {
				// A stopped container with no ports hides the whole section instead of showing the
				// note.
				bool isRunning = container.State == ContainersStore.ContainerState.Running;
				PortsHeading.Visibility = isRunning ? Visibility.Visible : Visibility.Collapsed;
				PortsPanel.Visibility = PortsHeading.Visibility;
				if (isRunning) {
					TextBlock note = new TextBlock {
						Text = Locale.Localized("ContainerNoPorts"),
						FontSize = 12,
						TextWrapping = TextWrapping.Wrap };
					note.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
					PortsPanel.Children.Add(note);
				}
				return;
			}
			PortsHeading.Visibility = Visibility.Visible;
			PortsPanel.Visibility = Visibility.Visible;
			foreach (DockerPorts.PortLink link in links) {
				// The mapping as text fills what the button leaves.
				DockPanel row = new DockPanel { Margin = new Thickness(0, 0, 0, 6),
					LastChildFill = true };
				Uri url = link.Url;
				if (url != null) {
					Button openButton = PaneButton("ContainerOpen", true, () => actions.OpenPort(url)); openButton.Margin = new Thickness(8, 0, 0, 0);
					openButton.ToolTip = url.AbsoluteUri;
					DockPanel.SetDock(openButton, Dock.Right);
					row.Children.Add(openButton);
				}
				TextBlock text = new TextBlock { Text = link.Title,
					FontFamily = new FontFamily("Consolas"),
					FontSize = 12,
					VerticalAlignment = VerticalAlignment.Center,
					TextTrimming = TextTrimming.CharacterEllipsis };
				row.Children.Add(text);
				PortsPanel.Children.Add(row);
			}
		}

		/// <summary>
		/// What the container is and how it is set up below its buttons: its image, the command it runs, when it was
		/// created, which networks it is on and where its files are kept. The ports are shown by
		/// <see cref="ShowPorts"/>.
		/// </summary>
		private void ShowDetails(Container container, DockerContainerDetails? answer) {
			DetailsGrid.Children.Clear();
			DetailsGrid.RowDefinitions.Clear();
			List<(string, string)> rows = [(Locale.Localized("ContainerImage"), container.Image)];
			string command = Command(container, answer);
			if (command.Length > 0) {
				rows.Add((Locale.Localized("ContainerCommand"), command));
			}
			if ((answer?.CreatedDate ?? container.Created) is { } created) {
				rows.Add((Locale.Localized("ContainerCreated"), created.ToLocalTime()
						.ToString("g", CultureInfo.CurrentCulture)));
			}
			// Without networks of its own, the network mode it runs in.
			IReadOnlyList<string> networks = container.Networks.Count > 0 ? container.Networks : new[] { answer?.HostConfig?.NetworkMode ?? container.Summary
				.HostConfig?.NetworkMode }.OfType<string>().ToList();
			if (networks.Count > 0) {
				rows.Add((Locale.Localized("ContainerNetworks"), string.Join("\n", networks)));
			}
			List<string> mounts = (answer?.Mounts ?? container.Mounts).Select(MountLine).ToList();
			if (mounts.Count > 0) {
				rows.Add((Locale.Localized("ContainerMounts"), string.Join("\n", mounts)));
			}
			for (int index = 0; index < rows.Count; index++) {
				DetailsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				TextBlock label = new TextBlock { Text = rows[index]
						.Item1 };
				label.SetResourceReference(StyleProperty, "PaneLabel");
				Grid.SetRow(label, index);
				TextBox text = new TextBox { Text = rows[index]
						.Item2 };
				text.SetResourceReference(StyleProperty, "PaneValue");
				Grid.SetRow(text, index); Grid.SetColumn(text, 1);
				DetailsGrid.Children.Add(label);
				DetailsGrid.Children.Add(text);
			}
		}

		/// <summary>The status line: whatever the container is doing, then how long it has run and whether it is healthy.</summary>
		private static string StatusLine(Container container, Busy? busy, DockerContainerDetails? answer) {
			if (busy != null) {
				return ContainerWords.Busy((Busy)busy);
			}
			DockerContainerDetails.StateInfo? state = answer?.State;
			string run;
			switch (container.State) {
				// A running container with no start time yet falls to the default, the plain state
				// word.
				case ContainersStore.ContainerState.Running when state?.StartedDate is { } started:
					run = string.Format(Locale.Localized("ContainerRunningFor"), ContainerWords.Duration(started)); break;
				// The exit code from the details wins over the listing's. Without both a finish
				// time and a code, the default is used.
				case ContainersStore.ContainerState.Exited or ContainersStore.ContainerState.Dead when state?.FinishedDate is { } finished &&
						(state.ExitCode ?? container.ExitCode) is int code:
					run = string.Format(Locale.Localized("ContainerExitedAgo"), ContainerWords.Ago(finished), code.ToString(CultureInfo
								.InvariantCulture));
					break;
				case ContainersStore.ContainerState.Created when container.Created is { } created:
					run = string.Format(Locale.Localized("ContainerCreatedAgo"), ContainerWords.Ago(created)); break;
				default:
					run = ContainerWords.State(container); break;
			}
			string? health = state?.Health?.Status ?? container.Health;
			if (health == null) {
				return run;
			}
			string healthWord;
			switch (health) {
				case "healthy":
					healthWord = Locale.Localized("ContainerHealthy"); break;
				case "unhealthy":
					healthWord = Locale.Localized("ContainerUnhealthy"); break;
				case "starting":
					healthWord = Locale.Localized("ContainerHealthStarting"); break;
				default:
					// A health value with no word of its own is shown as the engine gave it.
					healthWord = health; break;
			}
			return string.Format(Locale.Localized("ContainerStatusHealth"), run, healthWord);
		}

		/// <summary>The entrypoint and the command the container runs with, the way the engine runs it.</summary>
		private static string Command(Container container, DockerContainerDetails? answer) {
			if (answer?.Config is not { } configuration) {
				return container.Command;
			}
			// The entrypoint comes first, then Cmd, as the engine joins them. For example,
			// ["sh","-c"] and ["echo hi"] read as sh -c "echo hi".
			IReadOnlyList<string> words = [.. configuration.Entrypoint ?? [], ..configuration.Cmd ?? []];
			if (words.Count == 0) {
				return container.Command;
			}
			// A word with a space is quoted, so it reads as one.
			return string.Join(" ", words.Select(word => word.Contains(' ') ? "\"" + word + "\"" : word));
		}

		/// <summary>One mount: the volume's name or the host path, and where it is in the container.</summary>
		private static string MountLine(DockerContainerSummary.Mount mount) {
			// A volume is shown by its name, falling back to its source. A bind mount is shown by
			// its host path, empty when absent.
			string from = mount.Type == "volume" ? DockerText.VolumeName(mount.Name ?? mount.Source ?? "") : mount.Source ?? "";
			return from + " → " + mount.Destination;
		}

		/// <summary>
		/// What the pane read about a container, kept with the container and the count of its changes
		/// that it was read for, so it is read again only when one of them differs.
		/// </summary>
		private sealed record DetailsRead(Container Container, int Events, DockerContainerDetails? Answer);

		/// <summary>The rest of what the pane shows of a container, kept to know when to draw it again.</summary>
		private sealed record Snapshot(Container Container, Busy? Busy, DockerContainerDetails? Details);
		private sealed class LogFollower
		{
			public LogFollower(ContainerDetailsView view, string containerID) { pane = view; lines = new LinkedList<string>(); ContainerID = containerID; }

			public string ContainerID { get; }

			private TextBox Box => pane.LogBox;

			private const int LineLimit = 500;      // the lines asked for and kept in the box

			private const int ByteLimit = 1024 * 1024;
			private readonly ContainerDetailsView pane;
			private readonly LinkedList<string> lines;
			private int bytes;
			private DockerStreamHandle? stream;
			private bool follows;
			private DispatcherTimer? placeholderTimer;

			/// <summary>Shows the container's logs; a running one's are followed until <see cref="Stop"/>.</summary>
			public void Follow(bool isRunning) {
				// A reading already running is kept unless the container has just started while
				// the old reading was not following. Then it starts over so new lines keep coming.
				if (stream != null && (!isRunning || follows)) {
					return; // asked again with what it was asked with — the reading is what it has to be
				}
				stream?.Cancel();
				Clear();
				follows = isRunning;
				stream = pane.store.Logs(ContainerID, LineLimit, isRunning, Append, failure => {
					// Once the stream ends or fails, the next Follow of a running container reads
					// again.
					follows = false;
					// Logs already shown are left as they are.
					if (lines.Count > 0) {
						return;
					}

					if (failure != null) {
						pane.LogPlaceholder.Text = failure.Message;
					}
					ShowPlaceholder();
				});
			}

			/// <summary>Stops the reading.</summary>
			public void Stop() {
				stream?.Cancel();
				stream = null;
				placeholderTimer?.Stop();
			}
			/// <summary>
			/// Empties the box. The note that there is no output waits a moment, so it does not flash
			/// before the first lines arrive.
			/// </summary>
			private void Clear() {
				lines.Clear();
				bytes = 0;
				Box.Clear();
				pane.logFollowsEnd = true; // back to the end
				pane.LogPlaceholder.Visibility = Visibility.Collapsed;
				pane.LogPlaceholder.Text = Locale.Localized("ContainerNoOutput");
				placeholderTimer?.Stop();
				placeholderTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
				placeholderTimer.Tick += (_, _) => {
					placeholderTimer.Stop();
					// No note is shown after Stop, since the stream is then null.
					if (lines.Count == 0 && stream != null) {
						ShowPlaceholder();
					}
				};
				placeholderTimer.Start();
			}

			private void ShowPlaceholder() {
				placeholderTimer?.Stop();
				pane.LogPlaceholder.Visibility = Visibility.Visible;
			}

			/// <summary>Adds the lines read, keeping the length and the size of the box in mind.</summary>
			private void Append(List<string> more) {
				// Lines arriving after Stop or a restart of the reading are dropped here, because
				// Stop sets stream to null.
				if (more.Count == 0 || stream == null) {
					return; // nothing read, or the reading was stopped
				}

				StringBuilder added = new StringBuilder();
				foreach (string line in more) {
					lines.AddLast(line);
					// The byte count is UTF-8 plus one for the newline, matching what is added to
					// the box.
					bytes += Encoding.UTF8.GetByteCount(line) + 1;	// the row and its line break
					added.Append(line).Append('\n');
				}
				// Past the limits the oldest lines go, and the box is filled again once.
				bool trimmed = false;
				// With 500 lines kept, 3 more drop the 3 oldest. One line over 1 MiB empties the
				// list, since the loop stops only at zero lines.
				while (lines.Count > 0 && (lines.Count > LineLimit || bytes > ByteLimit)) {
					bytes -= Encoding.UTF8.GetByteCount(lines.First.Value) + 1;
					lines.RemoveFirst(); trimmed = true;
				}
				// Trimming rewrites the whole box once per batch; otherwise only the new text is
				// appended, which costs less.
				if (trimmed) {
					StringBuilder kept = new StringBuilder();
					foreach (string line in lines) {
						kept.Append(line).Append('\n');
					}
					Box.Text = kept.ToString();
				} else {
					Box.AppendText(added.ToString());
				}
				// Lines have arrived, so the pending "no output" note is called off.
				pane.LogPlaceholder.Visibility = Visibility.Collapsed;
				placeholderTimer?.Stop();
				if (pane.logFollowsEnd) {
					Box.ScrollToEnd();
				}
			}
		}
	}
}
