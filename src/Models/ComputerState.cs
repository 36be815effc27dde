using System.Diagnostics.CodeAnalysis;

namespace DrataFen.Source.Models;

/// <summary>Represents a computer's current state.</summary>
/// <param name="Phase">Sets the property <see cref="Phase"/>.</param>
/// <param name="Why">Sets the property <see cref="Why"/>.</param>
public sealed record ComputerState(
    ComputerPhase Phase,
    string? Why = null);
