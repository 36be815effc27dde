using System.Windows;
using DrataFen.Source.Machines;
using DrataFen.Source.Windows.Machine;

namespace DrataFen.Source.Windows.Library.Machines;

// What the Machines page does through a VM's options (MachineOptions): agents' access, and clones, which leave theirs behind.
public partial class MachinesContentView
{
	partial void AllowAgents(string folder, bool on) => MachineOptions.SetAllowsAgents(folder, on);

	// Copies the VM beside itself under a new name, listed as being made until its disk is copied.
	async partial void Clone(MachineRowModel row)
	{
		MachineClone.Plan plan;
		try { plan = MachineClone.Prepare(row.Folder, "", rows.Select(other => other.DisplayName)); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or MachineServiceException)
		{
			MessageBox.Show(Window.GetWindow(this), e.Message, Locale.Localized("MachineClone"), MessageBoxButton.OK, MessageBoxImage.Warning);
			return;
		}
		var clone = MachineRowModel.Unmade(plan.Folder, plan.Settings);
		rows.Add(clone);
		using var cancel = new CancellationTokenSource();
		Making[plan.Settings.Id] = cancel;
		var lines = new List<string>();
		var percent = -1;
		try
		{
			await Task.Run(() => MachineClone.Make(plan, done =>
			{
				if ((int)(done * 100) is var now && now != percent)
					Dispatcher.BeginInvoke(() => clone.Say(string.Format(Locale.Localized("MachineCloningPercent"), percent = now)));
			}, line => { lock (lines) lines.Add($"{DateTime.Now:HH:mm:ss} {line}"); }, cancel.Token));
			Making.Remove(plan.Settings.Id);
			clone.Made();
			clone.Reload(HyperVMachineSettings.Load(plan.Folder));
		}
		catch (Exception e) when (e is OperationCanceledException or IOException or UnauthorizedAccessException or MachineServiceException)
		{
			// A clone that didn't come to be takes its folder with it.
			Making.Remove(plan.Settings.Id);
			rows.Remove(clone);
			if (e is not OperationCanceledException)
			{
				Log.Error(e);
				MessageBox.Show(Window.GetWindow(this), e.Message, Locale.Localized("MachineClone"), MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}
	}
}
