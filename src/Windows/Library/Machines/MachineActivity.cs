/*
 * Enums for Ubuntu edition, Linux setup stage, and a machine's current activity, with None when
 * idle.
 */
using System.Threading.Channels;
using DrataFen.Source.Service;
using DrataFen.Theme;

namespace DrataFen.Source.Windows.Library.Machines;

enum UbuntuEdition { Desktop, Server }

enum LinuxStage { Installing, Account, Ready }

public enum MachineActivity { None, Making, Installing, Starting, Stopping, Moving }
