using System.ComponentModel;
using DrataFen.Source.Machines;

namespace DrataFen.Source.Windows.Library.Machines;

/// <summary>One machine in the list: what it is, what it's doing, and what to do with it.</summary>
public sealed class MachineRowModel : INotifyPropertyChanged
{
   internal MachineRowModel(string folder, HyperVMachineSettings settings)
   {
      Folder = folder;
      Settings = settings;
      Linux = LinuxMachine.Load(folder);
      IsSuspended = MachineService.IsSuspended(folder);
   }

   public event PropertyChangedEventHandler PropertyChanged;

   /// <summary>The VM's folder.</summary>
   public string Folder { get; }

   /// <summary>The VM's settings.</summary>
   internal HyperVMachineSettings Settings { get; private set; }

   /// <summary>What it is for, if Linux is installed on its disk.</summary>
   internal LinuxMachine Linux { get; private set; }

   /// <summary>The VM's Id.</summary>
   public Guid Id => Settings.Id;

   /// <summary>The VM's state as Hyper-V has it, null when it's off.</summary>
   public string State { get; private set; }

   /// <summary>What DrataFen is doing to it, apart from what Hyper-V has it doing.</summary>
   public MachineActivity Activity { get; private set; }

   /// <summary>Why it failed, or null.</summary>
   public string Why { get; private set; }

   /// <summary>What it's saying, for a row that's making one.</summary>
   public string Status { get; private set; }

   /// <summary>The row is a machine being made, rather than one that is.</summary>
   public bool IsUnmade { get; private set; }

   /// <summary>The VM's name</summary>
   public string DisplayName => Settings.Name;

   /// <summary>
   /// For a machine being made, this shows the failure reason, or else its status line, or else a
   /// preparing message. Otherwise it shows Linux setup while a running VM is installing, then
   /// processors and memory in whole GB, e.g. 4096 MB gives 4.
   /// </summary>
   public string Detail
   {
      get
      {
         if (!IsUnmade)
         {
            return string.Format(Locale.Localized("MachineDetail"),
               Linux?.Stage == LinuxStage.Installing && State == nameof(VirtualMachineState.Running) && !IsBusy
                  ? string.Format(Locale.Localized("LinuxInstalling"), Linux.Name) : StateTitle,
               Settings.Processors, Settings.MemoryMB / 1024);
         }
         return Why == null ? Status ?? Locale.Localized("MakingPreparing") : string.Format(Locale.Localized("MakingFailed"), Why);
      }
   }

   /// <summary>Running in Hyper-V, rather than off.</summary>
   public bool IsRunning => State != null;

   /// <summary>Off, but with its memory on a disk, for switching back on.</summary>
   public bool IsSuspended { get; private set; }

   /// <summary>It can be set suspended on its memory.</summary>
   public bool CanSuspend => State == nameof(VirtualMachineState.Running) && !IsBusy && !Settings.Gpu;

   /// <summary>DrataFen is busy with it, so it's not to be touched.</summary>
   public bool IsBusy => Activity != MachineActivity.None;

   /// <summary>It didn't come to be, and stays as its folder.</summary>
   public bool IsFailed => Why != null;

   /// <summary>It's running and not busy.</summary>
   public bool IsUp => State == nameof(VirtualMachineState.Running) && !IsBusy;

   /// <summary>Shut it down when it's running, resume it when it's suspended, otherwise start it.</summary>
   public string PrimaryToolTip => Locale.Localized(IsRunning ? "ShutDown"
      : IsSuspended ? "ResumeMachine" : "StartMachine");

   /// <summary>What the VM is doing in plain words.</summary>
   private string StateTitle => Activity switch
   {
      MachineActivity.Installing => Locale.Localized("InstallingService"),
      MachineActivity.Starting => Locale.Localized("MachineStarting"),
      MachineActivity.Stopping => Locale.Localized("MachineStopping"),
      MachineActivity.Moving => Locale.Localized("MachineMoving"),
      _ => State switch
      {
         nameof(VirtualMachineState.Running) => Locale.Localized("MachineRunning"),
         nameof(VirtualMachineState.Paused) => Locale.Localized("MachinePaused"),
         nameof(VirtualMachineState.Starting) => Locale.Localized("MachineStarting"),
         null => Locale.Localized(IsSuspended ? "MachineSuspended" : "MachineStopped"),
         var state => state,
      },
   };

   /// <summary>Takes new settings, for when the editor has saved them.</summary>
   internal void Reload(HyperVMachineSettings settings)
   {
      Settings = settings;
      Linux = LinuxMachine.Load(Folder);
      IsSuspended = MachineService.IsSuspended(Folder);
      Changed();
   }

   /// <summary>Takes a new state, for when the service has said one.</summary>
   public void Update(string state)
   {
      // A VM counts as suspended only when Hyper-V reports no state, so a running VM never shows
      // as suspended.
      var suspended = state == null && MachineService.IsSuspended(Folder);
      // Nothing is raised when neither value changed, so repeated polls don't redraw the row.
      if (State == state && IsSuspended == suspended)
         return;
      State = state;
      IsSuspended = suspended;
      Linux = LinuxMachine.Load(Folder);
      // The stopping activity ends only once the VM is reported off. End leaves it in place so the
      // row stays busy until then.
      if (Activity == MachineActivity.Stopping && state == null) Activity = MachineActivity.None;
      Changed();
   }

   /// <summary>A row for a machine being made, at the Id it will keep.</summary>
   internal static MachineRowModel Unmade(string folder, HyperVMachineSettings settings)
   {
      // A row being made starts busy, so nothing can act on it before Made clears it.
      var row = new MachineRowModel(folder, settings) { IsUnmade = true };
      row.Begin(MachineActivity.Making);
      return row;
   }

   /// <summary>The machine has been made, and its row is the machine's.</summary>
   public void Made()
   {
      IsUnmade = false;
      Status = null;
      End();
   }

   /// <summary>Its status line, for a row that's about one that's being made.</summary>
   public void Say(string status)
   {
      if (Status == status) return;
      Status = status;
      Changed();
   }

   /// <summary>Marks it as busy with something else, so it can't be touched meanwhile.</summary>
   public void Begin(MachineActivity activity)
   {
      Activity = activity;
      // Starting a new activity clears an earlier failure, so the row no longer shows as failed.
      Why = null;
      Changed();
   }

   /// <summary>Marks it as free again, or as failed when given a reason; a stop in progress stays until the VM is off.</summary>
   public void End(string why = null)
   {
      // A failure always ends the activity, even a stop in progress.
      if (why != null || Activity != MachineActivity.Stopping)
         Activity = MachineActivity.None;
      Why = why;
      Changed();
   }

   /// <summary>
   /// An empty property name tells bindings that every property may have changed, since the derived
   /// ones all depend on the same few values.
   /// </summary>
   private void Changed() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
}
