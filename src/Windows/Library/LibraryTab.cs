/*
 * Names the four library tabs, Machines, Remote, Containers and Hub, as a public enum so a tab can
 * be chosen or reported by value.
 */
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Security.Claims;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using DrataFen.Source.Remote;
using DrataFen.Source.Service;

namespace DrataFen.Source.Windows.Library;

public enum LibraryTab { Machines, Remote, Containers, Hub }
