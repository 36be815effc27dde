/*
 * Names the eight settings panes, from BaseOS to About, as a public enum used to pick or report a
 * pane.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using DrataFen.Source.Service;
using DrataFen.Theme;

namespace DrataFen.Source.Windows.Settings;

public enum SettingsPane { BaseOS, Locations, VirtualMachines, Remote, Containers, AIAgents, License, About }
