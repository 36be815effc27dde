using DrataFen.Source.Windows.Machine;

namespace DrataFen.Source.Windows.Library.Machines;

// The VM's own window, which MachineWindow (#14) is.
public partial class MachinesContentView
{
	partial void ShowWindow(MachineRowModel row) => MachineWindow.Open(row.Folder);
}
