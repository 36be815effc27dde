/*
 * Decides from an exec's exit status and captured output whether the command failed to launch and
 * why, returning null for any case it does not recognize.
 */
using System;
using System.Text;

namespace DrataFen.Source.Containers;

/// <summary>Tells from exec's exit status and output why the command could not be started.</summary>
internal static class ExecStartFailures
{
    public static ExecStartFailure? From(
        int code,
        byte[] output,
        bool isWhole)
    {
        // The output is read only for these three exit codes and only when it was captured whole,
        // so a truncated or ordinary failure always yields null.
        if ((code is 126 or 127 or 255) && isWhole)
        {
            var message = Encoding.UTF8.GetString(output);
            if (message.Contains("crun:", StringComparison.Ordinal)
                && (message.Contains("executable file", StringComparison.Ordinal)
                    || message.Contains("exec", StringComparison.Ordinal)))
            {
                if (message.Contains("not found", StringComparison.Ordinal)
                    || message.Contains("No such file", StringComparison.Ordinal))
                {
                    return ExecStartFailure.NotFound;
                }

                if (message.Contains("permission denied", StringComparison.OrdinalIgnoreCase))
                    return ExecStartFailure.NotExecutable;
            }
        }

        return null;
    }
}
