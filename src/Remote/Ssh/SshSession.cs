/*
 * Groups a remote endpoint with two strings, compared by value as a record.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Windows;

namespace DrataFen.Source.Remote.Ssh;

internal sealed record SshSession(EndPoint Remote, string Account, string SignIn);
