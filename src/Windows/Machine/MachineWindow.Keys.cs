using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Interop;

namespace DrataFen.Source.Windows.Machine;

internal sealed partial class MachineWindow
{
	/// <summary>
	/// Runs key, keydown, keyup, text and wait lines of the agents' input language as the PC's own
	/// keyboard, with the window forward and its screen holding the keyboard, so they go where the
	/// VM's keyboard would.
	/// </summary>
	private async Task<JsonObject> Keys(IReadOnlyList<string> lines)
	{
		// Ubuntu's screen takes no keys of the PC's: DrataFen Tools in it press them.
		if (linux)
		{
			await tools.Input(lines);
			return new JsonObject { ["ok"] = true };
		}
		if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
		Activate();
		// A mask holds the user's keys back, not the agent's.
		var masked = !screen.IsEnabled;
		screen.IsEnabled = true;
		try
		{
			if (screen.Children[0] is HwndHost host) SetFocus(host.Handle);
			return await Press(lines);
		}
		finally { screen.IsEnabled = !masked; }
	}

	private async Task<JsonObject> Press(IReadOnlyList<string> lines)
	{
		foreach (var line in lines)
		{
			var space = line.IndexOf(' ');
			var (word, rest) = space < 0 ? (line, "") : (line[..space], line[(space + 1)..]);
			switch (word)
			{
				case "wait" when int.TryParse(rest, out var milliseconds):
					await Task.Delay(Math.Clamp(milliseconds, 0, 10000));
					break;
				case "text":
					foreach (var character in rest)
						Send(Unicode(character, false), Unicode(character, true));
					break;
				case "key" or "keydown" or "keyup":
				{
					var keys = new List<ushort>();
					foreach (var name in rest.Split('+', StringSplitOptions.RemoveEmptyEntries))
					{
						if (KeyCode(name) is not { } code) return new JsonObject { ["ok"] = false, ["error"] = $"No key is called \"{name}\". Nothing more was done." };
						keys.Add(code);
					}
					// Down in the order given, up in reverse, as a person's hands would.
					var presses = new List<Input>();
					if (word != "keyup") presses.AddRange(keys.Select(key => Virtual(key, false)));
					if (word != "keydown") presses.AddRange(keys.AsEnumerable().Reverse().Select(key => Virtual(key, true)));
					Send([.. presses]);
					break;
				}
				default:
					return new JsonObject { ["ok"] = false, ["error"] = $"Only keys, text and waits go through the VM's window, not \"{line}\". Nothing more was done." };
			}
			// The screen sends what it's given every 20 ms, so each step waits that long.
			await Task.Delay(20);
		}
		return new JsonObject { ["ok"] = true };
	}

	/// <summary>A key's virtual-key code from its name in the agents' input language.</summary>
	private static ushort? KeyCode(string name)
	{
		var key = name.ToLowerInvariant();
		if (key.Length == 1 && char.IsAsciiLetterOrDigit(key[0])) return char.ToUpperInvariant(key[0]);
		if (key.Length is 2 or 3 && key[0] == 'f' && int.TryParse(key[1..], out var number) && number is >= 1 and <= 24) return (ushort)(0x6F + number);
		return key switch
		{
			"ctrl" or "control" => 0x11, "shift" => 0x10, "alt" => 0x12, "win" or "windows" or "meta" or "super" => 0x5B,
			"enter" or "return" => 0x0D, "tab" => 0x09, "escape" or "esc" => 0x1B, "space" => 0x20,
			"backspace" => 0x08, "delete" or "del" => 0x2E, "insert" => 0x2D, "home" => 0x24, "end" => 0x23,
			"pageup" => 0x21, "pagedown" => 0x22, "left" => 0x25, "up" => 0x26, "right" => 0x27, "down" => 0x28,
			_ => null,
		};
	}

	private static Input Virtual(ushort key, bool up) =>
		new() { Type = 1, Keyboard = new KeyboardInput { Key = key, Flags = up ? 2u : 0u } };

	private static Input Unicode(char character, bool up) =>
		new() { Type = 1, Keyboard = new KeyboardInput { Scan = character, Flags = 4u | (up ? 2u : 0u) } };

	private static void Send(params Input[] inputs)
	{
		if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>()) != inputs.Length)
			throw new InvalidOperationException("Windows didn't take the keys: " + Marshal.GetLastPInvokeErrorMessage());
	}

	[DllImport("user32.dll")]
	private static extern nint SetFocus(nint window);

	[DllImport("user32.dll", SetLastError = true)]
	private static extern uint SendInput(uint count, Input[] inputs, int size);

	/// <summary>INPUT with its keyboard member, padded to the size of the mouse member it shares a union with.</summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct Input
	{
		public uint Type;
		public KeyboardInput Keyboard;
		private readonly long padding;
	}

	[StructLayout(LayoutKind.Sequential)]
	private struct KeyboardInput
	{
		public ushort Key;
		public ushort Scan;
		public uint Flags;
		public uint Time;
		public nint Extra;
	}
}
