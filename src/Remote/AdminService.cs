using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace DrataFen.Source.Remote;

/// <summary>
/// The Windows service that runs a computer's administrator commands: DrataFen itself, started by
/// Windows with <c>--admin-service</c>. It takes a command over its pipe only with the password of an
/// administrator of this PC, and runs it with the service's own rights. Installing and removing it
/// goes through an elevated DrataFen.
/// </summary>
internal static class AdminService
{
    private const string ServiceName = "DrataFenAdmin";
    private const string ServiceArgument = "--admin-service";
    private const string InstallArgument = "--admin-service-install";
    private const string RemoveArgument = "--admin-service-remove";
    private const string PipeName = "DrataFen.Admin";
    private const int BatchLogon = 4;
    /// <summary>What is kept of each of a command's outputs.</summary>
    private const int OutputLimit = 1 << 20;

    /// <summary>The command line Windows starts the service with: this program's.</summary>
    private static string? ServiceCommand =>
        Environment.ProcessPath is { } program ? $"\"{program}\" {ServiceArgument}" : null;

    /// <summary>Whether the service is installed, and runs this DrataFen rather than another one's.</summary>
    public static bool IsCurrent
    {
        get
        {
            using var key = Registry.LocalMachine.OpenSubKey(@$"SYSTEM\CurrentControlSet\Services\{ServiceName}");
            return key?.GetValue("ImagePath") is string path && ServiceCommand is { } wanted
                && string.Equals(path, wanted, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>Installs (or points at this program) and starts the service, after Windows' prompt; false when it didn't take.</summary>
    public static bool Install() => Elevated(InstallArgument) && IsCurrent;

    /// <summary>Stops and removes the service, after Windows' prompt; false when it is still there.</summary>
    public static bool Remove() => Elevated(RemoveArgument) && !IsCurrent;

    /// <summary>The service's start modes: run it, install it or remove it. <paramref name="code"/> is the exit code.</summary>
    public static bool HandleIfAsked(string[] arguments, out int code)
    {
        code = 0;
        switch (arguments.FirstOrDefault())
        {
            case ServiceArgument:
                ServiceBase.Run(new Host());
                return true;
            case InstallArgument:
                // An older one, maybe another DrataFen's, goes first; then this program's is made and started.
                Sc("stop", ServiceName);
                Sc("delete", ServiceName);
                code = Sc("create", ServiceName, "binPath=", ServiceCommand!, "start=", "auto", "DisplayName=", "DrataFen Admin Commands") == 0
                       && Sc("start", ServiceName) == 0 ? 0 : 1;
                return true;
            case RemoveArgument:
                Sc("stop", ServiceName);
                code = Sc("delete", ServiceName);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Runs a command as an administrator: the account and password are those of an administrator of
    /// this PC. The answer has exitCode, stdout, stderr and timedOut, or error.
    /// </summary>
    /// <exception cref="AdminServiceException">The service isn't there, or refused the command.</exception>
    public static JsonObject Run(string account, string password, JsonObject request, TimeSpan timeout)
    {
        var asked = (JsonObject)request.DeepClone();
        asked["account"] = account;
        asked["password"] = password;
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut);
            pipe.Connect(5000);
            var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
            writer.WriteLine(asked.ToJsonString());
            var reader = new StreamReader(pipe, Encoding.UTF8);
            var read = reader.ReadLineAsync();
            // The service ends the command at its own timeout; this leaves it a minute more to say so.
            if (!read.Wait(timeout + TimeSpan.FromMinutes(1)) || read.Result is not { } line)
                throw new AdminServiceException(Locale.Localized("AdminServiceNoAnswer"));
            var answer = JsonNode.Parse(line) as JsonObject ?? throw new AdminServiceException(Locale.Localized("AdminServiceNoAnswer"));
            if ((string?)answer["refused"] is { } refused) throw new AdminServiceException(refused);
            return answer;
        }
        catch (System.TimeoutException) { throw new AdminServiceException(string.Format(Locale.Localized("AdminServiceMissing"), ConnectionInfo.ComputerName)); }
        catch (IOException e) { throw new AdminServiceException(e.Message); }
    }

    private static bool Elevated(string argument)
    {
        if (Environment.ProcessPath is not { } program) return false;
        try
        {
            using var process = Process.Start(new ProcessStartInfo(program, argument) { UseShellExecute = true, Verb = "runas" });
            process?.WaitForExit();
            return process?.ExitCode == 0;
        }
        catch (Win32Exception) { return false; } // the prompt was cancelled
    }

    private static int Sc(params string[] arguments)
    {
        var start = new ProcessStartInfo("sc.exe") { UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>The service: a pipe that any signed-in user may open, one command per connection.</summary>
    private sealed class Host : ServiceBase
    {
        private readonly CancellationTokenSource stopping = new();

        public Host() => ServiceName = AdminService.ServiceName;

        protected override void OnStart(string[] args) => new Thread(Serve) { IsBackground = true }.Start();

        protected override void OnStop() => stopping.Cancel();

        private void Serve()
        {
            var security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize, AccessControlType.Allow));
            // The service itself makes each next instance of the pipe, which takes full control of it.
            security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!, PipeAccessRights.FullControl, AccessControlType.Allow));
            while (!stopping.IsCancellationRequested)
            {
                var pipe = NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
                try { pipe.WaitForConnectionAsync(stopping.Token).Wait(); }
                catch (AggregateException) { pipe.Dispose(); return; }
                ThreadPool.QueueUserWorkItem(_ => Answer(pipe));
            }
        }

        private static void Answer(NamedPipeServerStream pipe)
        {
            using (pipe)
            {
                try
                {
                    var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
                    var line = new StreamReader(pipe, Encoding.UTF8).ReadLine();
                    if (line is null || JsonNode.Parse(line) is not JsonObject request) return;
                    writer.WriteLine(Execute(request).ToJsonString());
                }
                catch (Exception e) when (e is IOException or System.Text.Json.JsonException or InvalidOperationException) { }
            }
        }

        private static JsonObject Execute(JsonObject request)
        {
            var account = (string?)request["account"] ?? "";
            if (!IsAdministrator(account, (string?)request["password"] ?? ""))
                return new JsonObject { ["refused"] = string.Format(Locale.Localized("AdminServiceNotAdministrator"), account) };
            var start = new ProcessStartInfo((string?)request["command"] ?? "")
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            foreach (var argument in (request["args"] as JsonArray ?? []).Select(a => (string?)a ?? ""))
                start.ArgumentList.Add(argument);
            if ((string?)request["cwd"] is { } cwd) start.WorkingDirectory = cwd;
            return CommandRun.Run(start, TimeSpan.FromSeconds((int?)request["timeoutSeconds"] ?? 30), OutputLimit, "SYSTEM", true);
        }

        /// <summary>Whether Windows takes the password, and the account is one of this PC's administrators.</summary>
        private static bool IsAdministrator(string account, string password)
        {
            string? domain = ".";
            var slash = account.IndexOf('\\');
            if (slash >= 0) { domain = account[..slash]; account = account[(slash + 1)..]; }
            else if (account.Contains('@')) domain = null;
            // A batch sign-in gives the account's whole token, so an administrator shows as one.
            if (!LogonUser(account, domain, password, BatchLogon, 0, out var token)) return false;
            using (token)
            using (var identity = new WindowsIdentity(token.DangerousGetHandle()))
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }

        [DllImport("advapi32.dll", EntryPoint = "LogonUserW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LogonUser(string user, string? domain, string password, int logonType, int provider, out SafeAccessTokenHandle token);
    }
}
