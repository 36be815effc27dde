/*
 * Enums for an agent's setup state and its configuration style.
 */
using DrataFen.Source.Service;

namespace DrataFen.Source.Windows.Settings;

internal enum AgentSetup { Missing, Current, Outdated }

internal enum AgentStyle { Plain, Stdio, Local, CommandArray }
