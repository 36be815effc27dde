using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DrataFen.Source.Service {
    /// <summary>
    /// Keeps one DrataFen window app per user. The first copy holds a per-user mutex and
    /// listens on a per-user pipe; later copies, the agents and the containers switch hand it
    /// one-line messages there ("open {id}", "show", "containers on", ...).
    /// </summary>
    internal sealed class SingleInstanceApplication : IDisposable {
        /// <summary>What a listening copy answers once it has taken a message.</summary>
        private const string Accepted = "ok";

        /// <summary>How long a second copy tries to reach the first.</summary>
        private const int ForwardTimeout = 5000;

        private static readonly UTF8Encoding Utf8 = new(false);

        /// <summary>
        /// One name per user of this PC, so two users' copies never meet. Tests give it one of
        /// their own, so that a copy running beside them isn't met either.
        /// </summary>
        internal static string Name { get; set; } = "DrataFen-" + Environment.UserName;

        private readonly Mutex mutex;
        private readonly CancellationTokenSource stop = new();

        public SingleInstanceApplication() {
            mutex = new Mutex(true, @"Local\" + Name, out bool created);
            IsPrimary = created;
        }

        /// <summary>Whether this is the first copy, the one that listens.</summary>
        public bool IsPrimary { get; }

        /// <summary>Asks the first copy to show its window.</summary>
        public Task ForwardAsync() => Send("show", ForwardTimeout);

        /// <summary>
        /// Hands each message that arrives to <paramref name="handle"/>, off the UI thread, until
        /// disposed.
        /// </summary>
        public void Listen(Func<string, Task> handle) => Task.Run(async () => {
            while (!stop.IsCancellationRequested) {
                // Only this user's processes may connect (and on Windows, only a pipe this user
                // made answers them).
                var pipe = new NamedPipeServerStream(Name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                try {
                    await pipe.WaitForConnectionAsync(stop.Token);
                } catch (OperationCanceledException) {
                    await pipe.DisposeAsync();
                    return;
                }
                _ = Serve(pipe, handle);
            }
        });

        private async Task Serve(NamedPipeServerStream pipe, Func<string, Task> handle) {
            string? message;
            await using (pipe) {
                // A client that connects and says nothing is let go after the same few seconds a
                // forward is given.
                using var limit = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                limit.CancelAfter(ForwardTimeout);
                try {
                    message = await new StreamReader(pipe, Utf8).ReadLineAsync(limit.Token);
                    if (message == null) return;
                    await pipe.WriteAsync(Utf8.GetBytes(Accepted + "\n"), limit.Token);
                    await pipe.FlushAsync(limit.Token);
                } catch (Exception error) when (error is IOException or OperationCanceledException) {
                    return;
                }
            }
            // The sender was answered once the message was taken; what handling does is this
            // copy's own business.
            try { await handle(message); }
            catch (Exception) { }
        }

        /// <summary>
        /// Hands a message to the user's running copy. TimeoutException when none answers within
        /// <paramref name="timeout"/> milliseconds; IOException when the pipe breaks.
        /// </summary>
        public static async Task Send(string message, int timeout) {
            await using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.InOut,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await pipe.ConnectAsync(timeout);
            using var limit = new CancellationTokenSource(timeout);
            try {
                await pipe.WriteAsync(Utf8.GetBytes(message + "\n"), limit.Token);
                await pipe.FlushAsync(limit.Token);
                var reply = await new StreamReader(pipe, Utf8).ReadLineAsync(limit.Token);
                if (reply != Accepted) throw new IOException("DrataFen ended the message without taking it.");
            } catch (OperationCanceledException) {
                throw new TimeoutException("DrataFen didn't take the message within " + timeout + " ms.");
            }
        }

        /// <summary>Whether the owner of a pipe is the user this process runs as.</summary>
        public static bool IsCurrentUser(IdentityReference? owner) {
            using var current = WindowsIdentity.GetCurrent();
            return owner != null && owner == current.User;
        }

        public void Dispose() {
            stop.Cancel();
            mutex.Dispose();
        }
    }
}
