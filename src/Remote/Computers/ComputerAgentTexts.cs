using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using DrataFen.Source.Models;

namespace DrataFen.Source.Remote.Computers;

/// <summary>
/// What an agent is told about a computer: why it isn't connected, why its commands or copies won't work,
/// and how it looks while disconnected.
/// </summary>
internal static class ComputerAgentTexts
{
    /// <summary>
    /// The same wording serves as both execution notes of a disconnected computer, so it names the
    /// tool that connects it.
    /// </summary>
    public static string NotConnected(string name)
        => $"“{name}” isn't connected: dratafen_start_vm connects it.";

    /// <summary>Why a computer's commands wouldn't run, or null when they would: updating first, settings second.</summary>
    public static string? CommandsProblem(ComputerHello hello, string name)
    {
        // A DrataFen too old to take commands at all needs updating, and a settings toggle can't
        // help, so that reason comes first.
        if (!hello.TakesCommands)
            return $"{Named(hello)} on “{name}” doesn't run agents' commands: ask the user to update DrataFen there.";
        return hello.Features.Contains("commands") ? null : CommandsOff(hello, name);
    }

    /// <summary>Why a computer's copies wouldn't work: one DrataFen old enough to have no copying: updating is the only way forward.</summary>
    public static string NoCopies(ComputerHello hello, string name)
        => $"{Named(hello)} on “{name}” doesn't take dratafen cp's copies: ask the user to update DrataFen there.";

    /// <summary>
    /// Also used when copies are refused, since the same setting gates both commands and copying;
    /// the wording differs because Mac and Windows name the toggle differently.
    /// </summary>
    public static string CommandsOff(ComputerHello hello, string name)
    {
        string toggle = hello.IsMac ? "“Run commands as “" + hello.Account + "”” in DrataFen Settings › Remote Control" : "Run Commands in DrataFen's Remote Control";
        return $"“{name}” doesn't let DrataFen run commands or copy files: " +
               $"ask the user to turn on {toggle} there, then connect again (dratafen_stop_vm, then dratafen_start_vm).";
    }

    /// <summary>
    /// Admin commands need the account's password; with key sign-in no password is kept, so the
    /// advice is to switch sign-in, not to type one in.
    /// </summary>
    public static string NoPassword(Computer computer) => computer.SignIn == ComputerSignIn.Key
        ? $"DrataFen signs in to “{computer.DisplayName}” with an SSH key, so it keeps no password of “{computer.Account}” there, " +
          $"which each administrator command takes: ask the user to sign in to it with the account's password instead, in its " +
          $"Edit… in DrataFen's Remote section."
        : $"DrataFen doesn't keep the password of “{computer.Account}” on “{computer.DisplayName}”, " +
          $"which each administrator command there takes: ask the user to type it in the computer's Edit… in " +
          $"DrataFen's Remote section.";

    /// <summary>
    /// Shaped like a connected computer's description, with every execution flag false, so an agent
    /// reads both kinds the same way.
    /// </summary>
    public static JsonObject Disconnected(Computer computer)
    {
        string note = NotConnected(computer.DisplayName);
        return new JsonObject
        {
            ["kind"] = "computer",
            ["backend"] = "dratafen-remote",
            ["id"] = computer.Id.ToString(),
            ["name"] = computer.DisplayName,
            ["address"] = computer.Address,
            ["system"] = computer.System,
            ["dratafenRemote"] = computer.RemoteVersion,
            ["state"] = "disconnected",
            ["snapshots"] = false,
            ["executionAvailable"] = false,
            ["executionNote"] = note,
            ["adminExecutionAvailable"] = false,
            ["adminExecutionNote"] = note,
        };
    }

    /// <summary>A duration the way people say it: in hours or minutes when it is whole ones, otherwise in seconds.</summary>
    public static string Spoken(int seconds)
    {
        // Hours are tried before minutes, so 7200 says "2 hours" rather than "120 minutes"; 90
        // falls through to "90 seconds". Zero is divisible by both and says "0 hours".
        if (seconds % 3_600 == 0)
            return seconds == 3_600 ? "an hour" : $"{seconds / 3_600} hours";
        if (seconds % 60 == 0)
            return seconds == 60 ? "a minute" : $"{seconds / 60} minutes";
        return $"{seconds} seconds";
    }

    /// <summary>
    /// An empty version reads as plain "DrataFen" rather than "DrataFen " with a trailing space.
    /// </summary>
    private static string Named(ComputerHello hello)
        => string.IsNullOrEmpty(hello.Version) ? "DrataFen" : "DrataFen " + hello.Version;
}
