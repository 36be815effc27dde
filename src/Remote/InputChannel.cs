using System.Globalization;
using System.Runtime.InteropServices;

namespace DrataFen.Source.Remote;

/// <summary>
/// The input channel: the other computer's pointer, wheel and keys, played on this PC. "ptr X Y B"
/// puts the pointer at X, Y of the desktop the screen channel sends (in its pixels) with buttons B held
/// (1 left, 2 right, 4 middle); "wheel DX DY" turns the wheels; "key U d|u" presses or lets go of the
/// key with USB usage U. Input that would reach a window RemoteGuard holds is answered "guarded …", and
/// input Windows won't take (a secure desktop, a window above DrataFen's rights) "refused …".
/// </summary>
internal sealed class InputChannel(LinkLines lines, RemoteControl remote)
{
    private int buttons;
    private bool refused;

    public void Run()
    {
        while (lines.ReadLine(1024) is { } line)
        {
            if (!remote.Settings.Allows(RemoteFeature.Input))
            {
                lines.Send("refused " + RemoteFeature.Input.Refusal(ConnectionInfo.ComputerName));
                return;
            }
            var words = line.Split(' ');
            switch (words[0])
            {
                case "ptr" when words.Length == 4 && Number(words[1]) is { } x && Number(words[2]) is { } y && int.TryParse(words[3], out var held):
                    Pointer(x, y, held);
                    break;
                case "wheel" when words.Length == 3 && int.TryParse(words[1], out var dx) && int.TryParse(words[2], out var dy):
                    if (dy != 0) Play(Mouse(0, 0, WheelFlag, dy));
                    if (dx != 0) Play(Mouse(0, 0, HorizontalWheelFlag, dx));
                    break;
                case "key" when words.Length == 3 && int.TryParse(words[1], out var usage) && words[2] is "d" or "u":
                    Key(usage, words[2] == "d");
                    break;
            }
        }
        // What is still held when the other side goes is let go, so no button or key stays down here.
        if (buttons != 0) Pointer(null, null, 0);
    }

    private void Pointer(double? x, double? y, int held)
    {
        var (left, top, width, height) = ScreenChannel.Desktop;
        if (x is { } px && y is { } py)
        {
            var atX = left + (int)Math.Round(px);
            var atY = top + (int)Math.Round(py);
            // A press on a guarded window doesn't happen; moving over it does.
            if ((held & ~buttons) != 0 && RemoteGuard.Guards(atX, atY))
            {
                lines.Send("guarded " + Locale.Localized("RemoteGuarded"));
                return;
            }
            var normalX = (int)((atX - left) * 65535.0 / Math.Max(1, width - 1));
            var normalY = (int)((atY - top) * 65535.0 / Math.Max(1, height - 1));
            Play(Mouse(normalX, normalY, MoveFlag | AbsoluteFlag | VirtualDesktopFlag, 0));
        }
        foreach (var (bit, down, up) in Buttons)
            if (((held ^ buttons) & bit) != 0)
                Play(Mouse(0, 0, (held & bit) != 0 ? down : up, 0));
        buttons = held;
    }

    private void Key(int usage, bool down)
    {
        if (!Scancodes.TryGetValue(usage, out var code))
            return;
        if (down && RemoteGuard.HasFocus())
        {
            lines.Send("guarded " + Locale.Localized("RemoteGuarded"));
            return;
        }
        var flags = ScancodeFlag | (down ? 0 : KeyUpFlag) | (code > 0xFF ? ExtendedFlag : 0);
        Play(new Input { Type = KeyboardInput, Keyboard = new KeyboardData { Scan = (ushort)(code & 0xFF), Flags = (uint)flags } });
    }

    private void Play(Input input)
    {
        if (SendInput(1, [input], Marshal.SizeOf<Input>()) == 1 || refused)
            return;
        // Said once: the other side keeps showing it until it connects again.
        refused = true;
        lines.Send("refused " + string.Format(Locale.Localized("RemoteInputBlocked"), ConnectionInfo.ComputerName));
    }

    private static Input Mouse(int x, int y, uint flags, int data) =>
        new() { Type = MouseInput, Mouse = new MouseData { X = x, Y = y, Data = data, Flags = flags } };

    private static double? Number(string word) =>
        double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number) ? number : null;

    private static readonly (int Bit, uint Down, uint Up)[] Buttons = [(1, 0x0002, 0x0004), (2, 0x0008, 0x0010), (4, 0x0020, 0x0040)];

    /// <summary>USB keyboard usages (page 7) as the PC's scan codes; an extended key's has 0xE0 in its high byte.</summary>
    private static readonly Dictionary<int, int> Scancodes = Table();

    private static Dictionary<int, int> Table()
    {
        var table = new Dictionary<int, int>();
        // a to z
        int[] letters = [0x1E, 0x30, 0x2E, 0x20, 0x12, 0x21, 0x22, 0x23, 0x17, 0x24, 0x25, 0x26, 0x32, 0x31, 0x18, 0x19, 0x10, 0x13, 0x1F, 0x14, 0x16, 0x2F, 0x11, 0x2D, 0x15, 0x2C];
        for (var i = 0; i < letters.Length; i++) table[0x04 + i] = letters[i];
        // 1 to 9, then 0
        for (var i = 0; i < 10; i++) table[0x1E + i] = 0x02 + i;
        // Enter, Escape, Backspace, Tab, Space, - = [ ] \ # ; ' ` , . / and Caps Lock
        int[] keys = [0x1C, 0x01, 0x0E, 0x0F, 0x39, 0x0C, 0x0D, 0x1A, 0x1B, 0x2B, 0x2B, 0x27, 0x28, 0x29, 0x33, 0x34, 0x35, 0x3A];
        for (var i = 0; i < keys.Length; i++) table[0x28 + i] = keys[i];
        // F1 to F12
        int[] functions = [0x3B, 0x3C, 0x3D, 0x3E, 0x3F, 0x40, 0x41, 0x42, 0x43, 0x44, 0x57, 0x58];
        for (var i = 0; i < functions.Length; i++) table[0x3A + i] = functions[i];
        // Print Screen, Scroll Lock, Pause, Insert, Home, Page Up, Delete, End, Page Down, → ← ↓ ↑, Num Lock
        int[] editing = [0xE037, 0x46, 0x45, 0xE052, 0xE047, 0xE049, 0xE053, 0xE04F, 0xE051, 0xE04D, 0xE04B, 0xE050, 0xE048, 0x45];
        for (var i = 0; i < editing.Length; i++) table[0x46 + i] = editing[i];
        table.Remove(0x48);     // Pause has no scan code of its own to send
        // the keypad: / * - + Enter 1 to 9, 0 and .
        int[] keypad = [0xE035, 0x37, 0x4A, 0x4E, 0xE01C, 0x4F, 0x50, 0x51, 0x4B, 0x4C, 0x4D, 0x47, 0x48, 0x49, 0x52, 0x53];
        for (var i = 0; i < keypad.Length; i++) table[0x54 + i] = keypad[i];
        table[0x64] = 0x56;     // the key beside the left Shift on ISO keyboards
        table[0x65] = 0xE05D;   // Menu
        // Control, Shift, Alt and the Windows key (⌘ on a Mac), left then right
        int[] modifiers = [0x1D, 0x2A, 0x38, 0xE05B, 0xE01D, 0x36, 0xE038, 0xE05C];
        for (var i = 0; i < modifiers.Length; i++) table[0xE0 + i] = modifiers[i];
        return table;
    }

    private const int MouseInput = 0, KeyboardInput = 1;
    private const uint MoveFlag = 0x0001, WheelFlag = 0x0800, HorizontalWheelFlag = 0x1000, VirtualDesktopFlag = 0x4000, AbsoluteFlag = 0x8000;
    private const int ExtendedFlag = 0x0001, KeyUpFlag = 0x0002, ScancodeFlag = 0x0008;

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseData { public int X, Y, Data; public uint Flags, Time; public IntPtr Extra; }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardData { public ushort Key, Scan; public uint Flags, Time; public IntPtr Extra; }

    [StructLayout(LayoutKind.Explicit)]
    private struct Input
    {
        [FieldOffset(0)] public int Type;
        [FieldOffset(8)] public MouseData Mouse;
        [FieldOffset(8)] public KeyboardData Keyboard;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);
}
