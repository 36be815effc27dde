/*
 * Enums for a computer's connection phase, network route and sign-in method.
 */
using System.Collections.Frozen;
using System.Text.Json;

namespace DrataFen.Source.Models;

public enum ComputerPhase { Connecting, Connected, Failed }

public enum ComputerRoute { Tailscale, Cloudflare }

public enum ComputerSignIn { Password, Key }
