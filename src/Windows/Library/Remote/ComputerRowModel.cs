using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DrataFen.Source.Models;

namespace DrataFen.Source.Windows.Library.Remote;

// One row of the Computers list: a saved computer paired with its connection state.
public sealed class ComputerRowModel : INotifyPropertyChanged
{
    public ComputerRowModel(Computer computer, ComputerState? state, bool canConnect)
    {
        Computer = computer;
        State = state;
        CanConnect = canConnect;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The row's identity for selection and lookup; it follows Computer, so it only changes if
    /// Update is given a different computer.
    /// </summary>
    public Guid Id => Computer.Id;
    public Computer Computer { get; private set; }
    public ComputerState? State { get; private set; }

    // Whether a connection can be made to the computer.
    public bool CanConnect { get; }

    public string DisplayName => Computer.DisplayName;

    // The saved address with what sign-in remembers and how the connection stands.
    public string Detail => string.Join(" · ", Computer.Address,
        SignInTitle, StateTitle);

    // The computer's operating system and remote version, when known.
    public string? DetailToolTip => Computer.System is { } system
        ? system + " · DrataFen Remote " + Computer.RemoteVersion
        : null;

    // Why the connection failed, for the tooltip beneath the problem symbol.
    public string? Why => State?.Phase == ComputerPhase.Failed ? State.Why : null;

    public bool IsConnecting => State?.Phase == ComputerPhase.Connecting;
    public bool IsConnected => State?.Phase == ComputerPhase.Connected;
    public bool IsFailed => State?.Phase == ComputerPhase.Failed;

    // Trying or connected, which is what the remove button and Delete key watch for.
    public bool IsLinked => IsConnecting || IsConnected;

    // What the primary button at the row's end does, as its tooltip.
    public string PrimaryToolTip => Locale.Localized(IsLinked ? "Disconnect" : "Connect");

    /// <summary>
    /// Any sign-in other than a key is shown as a password.
    /// </summary>
    string SignInTitle => Locale.Localized(Computer.SignIn == ComputerSignIn.Key
        ? "SignInKey" : "SignInPassword");

    /// <summary>
    /// A null state, with no phase at all, falls through to the not-connected title.
    /// </summary>
    string StateTitle => Locale.Localized(State?.Phase switch
    {
        ComputerPhase.Connecting => "Connecting",
        ComputerPhase.Connected => "Connected",
        ComputerPhase.Failed => "CouldntConnect",
        _ => "NotConnected"
    });

    // Picks up a connection's state without replacing the row, so the list keeps its place.
    // An unchanged state raises nothing.
    public void Update(Computer computer, ComputerState? state)
    {
        // Rows are compared by reference and by record equality of the state, so a store that
        // hands back the same objects causes no redraw.
        if (Computer == computer && State == state) return;
        Computer = computer;
        State = state;
        // An empty property name tells bindings that every property may have changed, so Detail,
        // Why, the Is flags and the tooltip all refresh from one raise.
        OnPropertyChanged(string.Empty);
    }

    void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
