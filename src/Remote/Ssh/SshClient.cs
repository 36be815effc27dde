using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace DrataFen.Source.Remote.Ssh;

/// <summary>
/// DrataFen's client end: one line to another computer's SSH server, straight over TCP, through
/// the tunnels helper's tailnet dial, or through a Cloudflare tunnel's WebSocket. Starting it
/// agrees keys and reads the host key; signing in is a separate step, so the caller can compare
/// the key first; then each Exec is a session channel.
/// </summary>
internal sealed class SshClient : ISshChannelOwner
{
    private const string StrictClient = "kex-strict-c-v00@openssh.com";
    private const string StrictServer = "kex-strict-s-v00@openssh.com";
    private const string Aes128 = "aes128-gcm@openssh.com";
    private const string Aes256 = "aes256-gcm@openssh.com";
    private const byte PublicKeyOk = 60;

    private readonly Stream stream;
    private readonly SshTransport transport;
    private readonly TimeSpan timeout;

    // The gate orders writes against a key exchange, as in SshConnection; channels guards the
    // channels and the answers Exec waits for.

    private readonly object gate = new();
    private readonly List<byte[]> deferred = [];
    private readonly Dictionary<uint, SshChannel> channels = [];
    private readonly Dictionary<uint, Opening> openings = [];
    private readonly HashSet<uint> closesSent = [];
    private uint nextChannel;

    private byte[]? sessionId;
    private byte[]? hostKeyBlob;
    private bool strict;
    private bool initialDone;
    private bool exchanging;
    private bool serviceAccepted;
    private volatile bool timedOut;
    private volatile bool isClosed;
    private Thread? readerThread;
    private IReadOnlyList<string> serverTakes = [];

    private SshClient(Stream stream, TimeSpan timeout)
    {
        this.stream = stream;
        this.timeout = timeout;
        this.transport = new SshTransport(stream);
    }

    /// <summary>
    /// The server's host key as OpenSSH shows it, once its signature over the key exchange held.
    /// </summary>
    public string HostKeyFingerprint => SshPublicKey.Fingerprint(this.hostKeyBlob!);

    /// <summary>
    /// What the two ends agreed on, for the log.
    /// </summary>
    public string Settled { get; private set; } = "";

    /// <summary>
    /// Why the line ended, once it has; null while it's up.
    /// </summary>
    public SshClientException? EndedBecause { get; private set; }

    // --- Starting ---------------------------------------------------------

    /// <summary>
    /// Straight to host:port over TCP.
    /// </summary>
    public static SshClient Start(string host, int port, TimeSpan timeout, CancellationToken cancel) =>
        Begin(timeout, cancel, bounded => Connect(host, port, bounded));

    /// <summary>
    /// Through the tunnels helper's dial address: one line with the token and the peer, one line
    /// back, and then the stream is the peer's SSH.
    /// </summary>
    public static SshClient StartThroughTailnet(string dialAddress, string token, string host, int port,
                                                TimeSpan timeout, CancellationToken cancel) =>
        Begin(timeout, cancel, bounded => Dial(dialAddress, token, host, port, bounded));

    /// <summary>
    /// Through the Cloudflare tunnel at host: a WebSocket carries the SSH bytes, with the
    /// Access service token's headers when there is one.
    /// </summary>
    public static SshClient StartThroughCloudflare(string host, IReadOnlyDictionary<string, string> headers,
                                                   TimeSpan timeout, CancellationToken cancel) =>
        Begin(timeout, cancel, bounded => Tunnel(host, headers, bounded));

    private static SshClient Begin(TimeSpan timeout, CancellationToken cancel, Func<CancellationToken, Stream> open)
    {
        Stream stream;
        using (var bounded = CancellationTokenSource.CreateLinkedTokenSource(cancel))
        {
            bounded.CancelAfter(timeout);
            try
            {
                stream = open(bounded.Token);
            }
            catch (OperationCanceledException)
            {
                throw new SshClientException(cancel.IsCancellationRequested ? SshClientFailure.Closed
                                                                              : SshClientFailure.TimedOut, "");
            }
        }

        var client = new SshClient(stream, timeout);
        try
        {
            client.Guarded(cancel, client.Handshake);
        }
        catch
        {
            stream.Dispose();
            throw;
        }

        return client;
    }

    private static Stream Connect(string host, int port, CancellationToken cancel)
    {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            socket.ConnectAsync(host, port, cancel).AsTask().GetAwaiter().GetResult();
        }
        catch (SocketException error)
        {
            socket.Dispose();
            throw new SshClientException(SshClientFailure.Unreachable, error.Message, null, error.SocketErrorCode, null);
        }
        catch
        {
            socket.Dispose();
            throw;
        }

        return new NetworkStream(socket, ownsSocket: true);
    }

    private static Stream Dial(string dialAddress, string token, string host, int port, CancellationToken cancel)
    {
        // The helper gives its address as it was asked for it, "tcp:127.0.0.1:port".
        string address = dialAddress.StartsWith("tcp:", StringComparison.Ordinal) ? dialAddress[4..] : dialAddress;
        int colon = address.LastIndexOf(':');

        Stream stream;
        try
        {
            stream = Connect(address[..colon].Trim('[', ']'), int.Parse(address[(colon + 1)..]), cancel);
        }
        catch (SshClientException error) when (error.Kind == SshClientFailure.Unreachable)
        {
            throw new SshClientException(SshClientFailure.Tunnel, error.Detail, null, error.SocketError, null);
        }

        try
        {
            using (cancel.Register(stream.Dispose))
            {
                var ask = new JsonObject { ["token"] = token, ["host"] = host, ["port"] = port };
                stream.Write(Encoding.UTF8.GetBytes(ask.ToJsonString() + "\n"));
                stream.Flush();

                // The answer, {"ok":true} or {"ok":false,"code":"refused","error":"…"}, then SSH.

                var line = new List<byte>();
                Span<byte> one = stackalloc byte[1];
                while (line.Count < 4096)
                {
                    if (stream.Read(one) == 0)
                        throw new SshClientException(SshClientFailure.Tunnel, "The tailnet dial ended.");
                    if (one[0] == '\n')
                        break;
                    line.Add(one[0]);
                }

                JsonNode? answer = JsonNode.Parse(line.ToArray());
                if ((bool?)answer?["ok"] != true)
                    throw new SshClientException(SshClientFailure.Tunnel, (string?)answer?["error"] ?? "", null, null,
                                                 (string?)answer?["code"]);
            }
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException or System.Text.Json.JsonException
                                            or InvalidOperationException)
        {
            stream.Dispose();
            cancel.ThrowIfCancellationRequested();
            throw new SshClientException(SshClientFailure.Tunnel, error.Message);
        }
        catch
        {
            stream.Dispose();
            throw;
        }

        return stream;
    }

    private static Stream Tunnel(string host, IReadOnlyDictionary<string, string> headers, CancellationToken cancel)
    {
        var socket = new ClientWebSocket();
        socket.Options.CollectHttpResponseDetails = true;
        foreach (var (name, value) in headers)
            socket.Options.SetRequestHeader(name, value);

        try
        {
            socket.ConnectAsync(new Uri($"wss://{host}/"), cancel).GetAwaiter().GetResult();
        }
        catch (WebSocketException error)
        {
            HttpStatusCode status = socket.HttpStatusCode;
            socket.Dispose();

            // An answer that isn't the switch to a WebSocket is Access or Cloudflare saying no.

            if (status is not 0 and not HttpStatusCode.SwitchingProtocols)
                throw new SshClientException(SshClientFailure.Tunnel, error.Message, null, null,
                                             $"http-{(int)status}");

            SocketException? failed = error.InnerException as SocketException
                                   ?? error.InnerException?.InnerException as SocketException;
            throw new SshClientException(SshClientFailure.Unreachable, error.Message, null, failed?.SocketErrorCode, null);
        }
        catch
        {
            socket.Dispose();
            throw;
        }

        return WebSocketStream.Create(socket, WebSocketMessageType.Binary, ownsWebSocket: true);
    }

    /// <summary>
    /// Runs a step of the setup within the timeout, which ends the stream when it runs out, and
    /// turns what went wrong into the failure the caller reports.
    /// </summary>
    private void Guarded(CancellationToken cancel, Action step)
    {
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        bounded.CancelAfter(this.timeout);
        using var registration = bounded.Token.Register(() =>
        {
            this.timedOut = !cancel.IsCancellationRequested;
            this.stream.Dispose();
        });

        try
        {
            step();

            // A timeout that fell just as the step ended has still cut the stream.

            registration.Dispose();
            if (bounded.IsCancellationRequested)
                throw new SshClientException(cancel.IsCancellationRequested ? SshClientFailure.Closed
                                                                              : SshClientFailure.TimedOut, "");
        }
        catch (SshClientException)
        {
            throw;
        }
        catch (SshProtocolException error) when (!bounded.IsCancellationRequested)
        {
            this.Disconnect(error.Reason, error.Message);
            throw new SshClientException(SshClientFailure.Protocol, error.Message);
        }
        catch (Exception error) when (error is IOException or SocketException or ObjectDisposedException
                                            or CryptographicException or WebSocketException
                                            or SshProtocolException)
        {
            throw cancel.IsCancellationRequested ? new SshClientException(SshClientFailure.Closed, "")
                : this.timedOut ? new SshClientException(SshClientFailure.TimedOut, "")
                : new SshClientException(SshClientFailure.Dropped, error.Message);
        }
    }

    private void Handshake()
    {
        try
        {
            this.transport.ExchangeVersionsAsClient();
        }
        catch (SshProtocolException error)
        {
            throw new SshClientException(SshClientFailure.NotSsh, error.Message);
        }

        byte[] own = this.MakeKexInit();
        this.transport.Write(own);
        this.Exchange(own, this.NextOf(SshMessage.KexInit));
    }

    // --- The key exchange -------------------------------------------------

    private byte[] MakeKexInit()
    {
        // The extension info and strict key exchange are asked for in the first KEXINIT only.

        List<string> exchanges = [.. SshClientKeyExchange.Names];
        if (this.sessionId is null)
            exchanges.AddRange(["ext-info-c", StrictClient]);

        return new SshWriter(SshMessage.KexInit)
            .Raw(RandomNumberGenerator.GetBytes(16))
            .NameList(exchanges)
            .NameList(SshPublicKey.SignatureAlgorithms)
            .NameList([Aes128, Aes256])
            .NameList([Aes128, Aes256])
            .NameList(["hmac-sha2-256"])
            .NameList(["hmac-sha2-256"])
            .NameList(["none"])
            .NameList(["none"])
            .NameList([])
            .NameList([])
            .Bool(false)
            .UInt32(0)
            .ToArray();
    }

    /// <summary>
    /// One key exchange from both KEXINITs to both NEWKEYS: the first method on this end's list
    /// that the server has, the host key's signature over the exchange hash checked, and a rekey
    /// held to the same host key.
    /// </summary>
    private void Exchange(byte[] own, byte[] serverKexInit)
    {
        var reader = new SshReader(serverKexInit, 17);
        string[] exchanges = reader.Utf8().Split(',');
        string[] hostKeys = reader.Utf8().Split(',');
        string[] ciphersOut = reader.Utf8().Split(',');
        string[] ciphersIn = reader.Utf8().Split(',');

        if (this.sessionId is null)
            this.strict = exchanges.Contains(StrictServer);

        string kexName = SshClientKeyExchange.Names.FirstOrDefault(exchanges.Contains)
            ?? throw new SshClientException(SshClientFailure.NoCommonAlgorithm, string.Join(", ", exchanges));
        string hostKeyName = SshPublicKey.SignatureAlgorithms.FirstOrDefault(hostKeys.Contains)
            ?? throw new SshClientException(SshClientFailure.NoCommonAlgorithm, string.Join(", ", hostKeys));
        string cipherOut = new[] { Aes128, Aes256 }.FirstOrDefault(ciphersOut.Contains)
            ?? throw new SshClientException(SshClientFailure.NoCommonAlgorithm, string.Join(", ", ciphersOut));
        string cipherIn = new[] { Aes128, Aes256 }.FirstOrDefault(ciphersIn.Contains)
            ?? throw new SshClientException(SshClientFailure.NoCommonAlgorithm, string.Join(", ", ciphersIn));

        using var kex = SshClientKeyExchange.Create(kexName)!;
        byte[] clientValue = kex.ClientValue;
        this.transport.Write(new SshWriter(SshMessage.KexEcdhInit).String(clientValue).ToArray());

        var reply = new SshReader(this.NextOf(SshMessage.KexEcdhReply), 1);
        byte[] blob = reply.String();
        byte[] serverValue = reply.String();
        byte[] signature = reply.String();
        byte[] secret = kex.Finish(serverValue);

        byte[] hash = SHA256.HashData(new SshWriter()
            .String(this.transport.ClientVersion)
            .String(this.transport.PeerServerVersion)
            .String(own)
            .String(serverKexInit)
            .String(blob)
            .String(clientValue)
            .String(serverValue)
            .Raw(secret)
            .ToArray());

        if (SshPublicKey.Parse(blob) is not { } key
            || new SshReader(signature).Utf8() != hostKeyName
            || !key.Verify(hash, signature))
            throw new SshClientException(SshClientFailure.BadHostKey, "The host key's signature doesn't hold.");

        if (this.hostKeyBlob is not null && !this.hostKeyBlob.AsSpan().SequenceEqual(blob))
            throw new SshClientException(SshClientFailure.HostKeyChanged, "The host key changed in a rekey.");

        this.hostKeyBlob = blob;
        this.sessionId ??= hash;

        byte[] Key(char letter, int length) => Derive(secret, hash, this.sessionId, letter, length);

        lock (this.gate)
        {
            this.transport.WriteNewKeys(Key('C', KeyLength(cipherOut)), Key('A', 12), this.strict);

            // What the reader thread held during a rekey goes out under the new keys.

            this.exchanging = false;
            foreach (byte[] held in this.deferred)
                this.transport.Write(held);
            this.deferred.Clear();
            Monitor.PulseAll(this.gate);
        }

        this.NextOf(SshMessage.NewKeys);
        this.transport.UseNewReadingKeys(Key('D', KeyLength(cipherIn)), Key('B', 12), this.strict);
        this.initialDone = true;
        this.Settled = $"{kexName}, {hostKeyName}, {cipherOut}";
    }

    private static int KeyLength(string cipher) =>
        cipher == Aes256 ? 32 : 16;

    // RFC 4253 §7.2, as SshConnection derives them.

    private static byte[] Derive(byte[] secret, byte[] hash, byte[] sessionId, char letter, int length)
    {
        byte[] result = SHA256.HashData([.. secret, .. hash, (byte)letter, .. sessionId]);

        while (result.Length < length)
            result = [.. result, .. SHA256.HashData([.. secret, .. hash, .. result])];

        return result[..length];
    }

    // --- Reading ----------------------------------------------------------

    /// <summary>
    /// The next packet that isn't the transport's own housekeeping.
    /// </summary>
    private byte[] Next()
    {
        while (true)
        {
            byte[] payload = this.transport.Read();
            byte type = payload[0];
            var reader = new SshReader(payload, 1);

            // Strict key exchange takes nothing but the exchange before the first keys.

            if (this.strict && !this.initialDone
                && type is not (SshMessage.KexInit or SshMessage.NewKeys or SshMessage.KexEcdhReply or SshMessage.Disconnect))
                throw new SshProtocolException("A message came before the first keys.", SshDisconnectReason.ProtocolError);

            switch (type)
            {
                case SshMessage.Ignore:
                case SshMessage.Debug:
                case SshMessage.Unimplemented:
                case SshMessage.UserAuthBanner:
                    continue;
                case SshMessage.Disconnect:
                {
                    uint reason = reader.UInt32();
                    string why = reader.Utf8();

                    // The server giving up on the sign-in tries is a failed sign-in.

                    throw new SshClientException(
                        reason == (uint)SshDisconnectReason.NoMoreAuthMethodsAvailable ? SshClientFailure.SignIn
                                                                                        : SshClientFailure.Disconnected,
                        why);
                }
                case SshMessage.ExtensionInfo:
                    for (uint count = reader.UInt32(); count > 0; count--)
                    {
                        string name = reader.Utf8();
                        string value = reader.Utf8();
                        if (name == "server-sig-algs")
                            this.serverTakes = value.Split(',');
                    }
                    continue;
                case SshMessage.GlobalRequest:
                    reader.Utf8();
                    if (reader.Bool())
                        this.Send([SshMessage.RequestFailure]);
                    continue;
                default:
                    return payload;
            }
        }
    }

    private byte[] NextOf(byte type)
    {
        byte[] payload = this.Next();
        if (payload[0] != type)
            throw new SshProtocolException($"Message {payload[0]} came where {type} belongs.",
                                           SshDisconnectReason.ProtocolError);
        return payload;
    }

    // --- Sign-in ----------------------------------------------------------

    /// <summary>
    /// Signs in as account with the password, or with the first of the keys the server takes.
    /// </summary>
    /// <exception cref="SshClientException">SignIn when the server took none, with the methods
    /// it named; else the line's failure.</exception>
    public void SignIn(string account, SshCredential credential, Action<string>? log)
    {
        bool done = false;
        IReadOnlyList<string> methods = [];

        try
        {
            this.Guarded(default, () =>
            {
                if (!this.serviceAccepted)
                {
                    this.Send(new SshWriter(SshMessage.ServiceRequest).String("ssh-userauth").ToArray());
                    this.NextOf(SshMessage.ServiceAccept);
                    this.serviceAccepted = true;
                }

                if (credential is SshCredential.Password password)
                {
                    this.Send(this.Request(account, "password").Bool(false).String(password.Value).ToArray());
                    done = this.Answered(out methods);
                    return;
                }

                foreach (SshClientKey key in ((SshCredential.Keys)credential).Candidates)
                {
                    string algorithm = key.Algorithm(this.serverTakes);

                    // Asked first without a signature, so an agent isn't asked to sign for a key
                    // the server won't take.

                    this.Send(this.Request(account, "publickey").Bool(false).String(algorithm).String(key.Blob).ToArray());
                    byte[] answer = this.Next();
                    if (answer[0] != PublicKeyOk)
                    {
                        methods = Failure(answer);
                        log?.Invoke($"{key.Source}: not taken");
                        continue;
                    }

                    byte[] signature;
                    try
                    {
                        signature = key.Sign(new SshWriter()
                            .String(this.sessionId!)
                            .Raw(this.Request(account, "publickey").Bool(true).String(algorithm).String(key.Blob).ToArray())
                            .ToArray(), algorithm);
                    }
                    catch (SshKeyFileException refused)
                    {
                        log?.Invoke(refused.Message);
                        continue;
                    }

                    this.Send(this.Request(account, "publickey").Bool(true).String(algorithm).String(key.Blob)
                        .String(signature).ToArray());
                    if (done = this.Answered(out methods))
                        return;
                    log?.Invoke($"{key.Source}: signature refused");
                }
            });
        }
        catch (SshClientException failure)
        {
            // Only a refusal, below, leaves the line up for another try.

            this.End(failure);
            throw;
        }

        if (!done)
            throw new SshClientException(SshClientFailure.SignIn, "The server took none of the sign-ins.", methods, null, null);

        // Signed in: from now on a thread of its own reads.

        this.readerThread = new Thread(this.Run) { IsBackground = true, Name = "DrataFen ssh client" };
        this.readerThread.Start();
    }

    private SshWriter Request(string account, string method) =>
        new SshWriter(SshMessage.UserAuthRequest).String(account).String("ssh-connection").String(method);

    // True on success; on failure, the methods the server would go on with.

    private bool Answered(out IReadOnlyList<string> methods)
    {
        byte[] answer = this.Next();
        methods = [];
        if (answer[0] == SshMessage.UserAuthSuccess)
            return true;
        methods = Failure(answer);
        return false;
    }

    private static IReadOnlyList<string> Failure(byte[] answer)
    {
        if (answer[0] != SshMessage.UserAuthFailure)
            throw new SshProtocolException($"Message {answer[0]} came in place of a sign-in answer.",
                                           SshDisconnectReason.ProtocolError);
        return new SshReader(answer, 1).Utf8().Split(',', StringSplitOptions.RemoveEmptyEntries);
    }

    // --- Channels ---------------------------------------------------------

    /// <summary>
    /// A session channel running command on the server, once the server has said it runs.
    /// </summary>
    public SshChannel Exec(string command, TimeSpan timeout)
    {
        long deadline = Environment.TickCount64 + (long)timeout.TotalMilliseconds;
        var opening = new Opening();
        uint id;
        lock (this.channels)
        {
            if (this.isClosed || this.readerThread is null)
                throw this.EndedBecause ?? new SshClientException(SshClientFailure.Closed, "");
            id = this.nextChannel++;
            this.openings[id] = opening;
        }

        try
        {
            this.SendOrEnded(new SshWriter(SshMessage.ChannelOpen)
                .String("session")
                .UInt32(id)
                .UInt32(SshChannel.Window)
                .UInt32(SshChannel.LongestData)
                .ToArray());
            this.Wait(() => opening.Channel is not null || opening.Refused is not null, deadline);

            if (opening.Refused is { } refused)
                throw new SshClientException(SshClientFailure.Protocol, refused);

            SshChannel channel = opening.Channel!;
            this.SendOrEnded(new SshWriter(SshMessage.ChannelRequest)
                .UInt32(channel.PeerId)
                .String("exec")
                .Bool(true)
                .String(command)
                .ToArray());

            try
            {
                this.Wait(() => opening.Runs is not null, deadline);
            }
            catch
            {
                this.CloseChannel(channel);
                throw;
            }

            if (opening.Runs is false)
            {
                this.CloseChannel(channel);
                throw new SshClientException(SshClientFailure.Protocol, $"The server won't run “{command}”.");
            }

            return channel;
        }
        finally
        {
            lock (this.channels)
                this.openings.Remove(id);
        }
    }

    // Waits on the reader thread's answers until the condition holds, the line ends or time runs out.

    private void Wait(Func<bool> answered, long deadline)
    {
        lock (this.channels)
        {
            while (!answered())
            {
                if (this.isClosed)
                    throw this.EndedBecause ?? new SshClientException(SshClientFailure.Closed, "");
                long left = deadline - Environment.TickCount64;
                if (left <= 0)
                    throw new SshClientException(SshClientFailure.TimedOut, "The server didn't answer.");
                Monitor.Wait(this.channels, (int)Math.Min(left, int.MaxValue));
            }
        }
    }

    private void SendOrEnded(byte[] payload)
    {
        try
        {
            this.Send(payload);
        }
        catch (IOException)
        {
            throw this.EndedBecause ?? new SshClientException(SshClientFailure.Closed, "");
        }
    }

    // The channel's end, from this side; the server's CLOSE that answers it isn't answered again.

    public void CloseChannel(SshChannel channel)
    {
        lock (this.channels)
        {
            if (!this.channels.ContainsKey(channel.Id) || !this.closesSent.Add(channel.Id))
                return;
        }

        try
        {
            this.Send(new SshWriter(SshMessage.ChannelClose).UInt32(channel.PeerId).ToArray());
        }
        catch (IOException)
        {
            // The line is gone, and the channel with it.
        }
    }

    /// <summary>
    /// The reader thread, from signing in to the end of the line.
    /// </summary>
    private void Run()
    {
        SshClientException? because = null;
        try
        {
            while (!this.isClosed)
                this.Handle(this.Next());
        }
        catch (SshClientException error)
        {
            because = error;
        }
        catch (SshProtocolException error)
        {
            because = new SshClientException(SshClientFailure.Protocol, error.Message);
            this.Disconnect(error.Reason, error.Message);
        }
        catch (Exception error) when (error is IOException or SocketException or ObjectDisposedException
                                            or CryptographicException or WebSocketException)
        {
            because = new SshClientException(SshClientFailure.Dropped, error.Message);
        }
        finally
        {
            this.End(because);
        }
    }

    private void Handle(byte[] payload)
    {
        byte type = payload[0];
        var reader = new SshReader(payload, 1);

        if (type == SshMessage.KexInit)
        {
            // The server's rekey: this end's KEXINIT goes out under the gate, so that no other
            // thread's packet follows it before NEWKEYS.

            byte[] own;
            lock (this.gate)
            {
                this.exchanging = true;
                own = this.MakeKexInit();
                this.transport.Write(own);
            }

            this.Exchange(own, payload);
            return;
        }

        if (type is SshMessage.RequestSuccess or SshMessage.RequestFailure)
            return;

        if (type == SshMessage.ChannelOpen)
        {
            // DrataFen opens its channels itself and takes none from the server.

            reader.Utf8();
            this.Send(new SshWriter(SshMessage.ChannelOpenFailure)
                .UInt32(reader.UInt32())
                .UInt32(1)
                .String("DrataFen takes no channels from the server.")
                .String("")
                .ToArray());
            return;
        }

        if (type is < SshMessage.ChannelOpenConfirmation or > SshMessage.ChannelFailure)
        {
            this.Send(new SshWriter(SshMessage.Unimplemented).UInt32(this.transport.LastReadSequence).ToArray());
            return;
        }

        uint id = reader.UInt32();
        SshChannel? channel;
        Opening? opening;
        lock (this.channels)
        {
            this.channels.TryGetValue(id, out channel);
            this.openings.TryGetValue(id, out opening);

            switch (type)
            {
                case SshMessage.ChannelOpenConfirmation when opening is not null && channel is null:
                    uint peerId = reader.UInt32();
                    channel = new SshChannel(this, id, peerId, reader.UInt32(), reader.UInt32());
                    this.channels[id] = channel;
                    opening.Channel = channel;
                    Monitor.PulseAll(this.channels);
                    return;
                case SshMessage.ChannelOpenFailure when opening is not null:
                    reader.UInt32();
                    opening.Refused = reader.Utf8();
                    Monitor.PulseAll(this.channels);
                    return;
                case SshMessage.ChannelSuccess or SshMessage.ChannelFailure when opening is not null:
                    opening.Runs = type == SshMessage.ChannelSuccess;
                    Monitor.PulseAll(this.channels);
                    return;
            }
        }

        if (channel is null)
            return;

        switch (type)
        {
            case SshMessage.ChannelData:
                channel.Receive(reader.String());
                break;
            case SshMessage.ChannelExtendedData:
                reader.UInt32();
                channel.ReceiveErrors(reader.String());
                break;
            case SshMessage.ChannelWindowAdjust:
                channel.AddPeerWindow(reader.UInt32());
                break;
            case SshMessage.ChannelEof:
                channel.ReceiveEof();
                break;
            case SshMessage.ChannelClose:
                channel.MarkClosed();
                bool answer;
                lock (this.channels)
                {
                    this.channels.Remove(id);
                    answer = !this.closesSent.Remove(id);
                }

                if (answer)
                    this.Send(new SshWriter(SshMessage.ChannelClose).UInt32(channel.PeerId).ToArray());
                break;
            case SshMessage.ChannelRequest:
                string name = reader.Utf8();
                bool wantsReply = reader.Bool();
                if (name == "exit-status")
                    channel.ReceiveExitStatus((int)reader.UInt32());
                else if (wantsReply)
                    this.Send(new SshWriter(SshMessage.ChannelFailure).UInt32(channel.PeerId).ToArray());
                break;
        }
    }

    // --- Sending and ending -----------------------------------------------

    public void Send(byte[] packet)
    {
        // As in SshConnection: the reader thread holds its packets during a rekey, another thread
        // waits for it to end.

        bool onReader = Thread.CurrentThread == this.readerThread;

        lock (this.gate)
        {
            if (this.isClosed)
                throw new IOException("The connection is closed.");

            if (this.exchanging)
            {
                if (onReader)
                {
                    this.deferred.Add(packet);
                    return;
                }

                while (this.exchanging && !this.isClosed)
                    Monitor.Wait(this.gate);

                if (this.isClosed)
                    throw new IOException("The connection is closed.");
            }

            try
            {
                this.transport.Write(packet);
            }
            catch (Exception error) when (error is SocketException or ObjectDisposedException or WebSocketException)
            {
                throw new IOException("The connection is closed.", error);
            }
        }
    }

    /// <summary>
    /// Ends the line from this side; what was waiting on it ends as closed.
    /// </summary>
    public void Close()
    {
        lock (this.gate)
        {
            if (this.isClosed)
                return;
            this.EndedBecause ??= new SshClientException(SshClientFailure.Closed, "");
        }

        this.Disconnect(SshDisconnectReason.ByApplication, "Closed.");
        this.End(null);
    }

    private void End(SshClientException? because)
    {
        lock (this.gate)
        {
            this.EndedBecause ??= because ?? new SshClientException(SshClientFailure.Dropped, "");
            this.isClosed = true;
            Monitor.PulseAll(this.gate);
        }

        List<SshChannel> open;
        lock (this.channels)
        {
            open = [.. this.channels.Values];
            this.channels.Clear();
            Monitor.PulseAll(this.channels);
        }

        foreach (SshChannel channel in open)
            channel.MarkClosed();

        this.stream.Dispose();
    }

    // A last, best-effort message.

    private void Disconnect(SshDisconnectReason reason, string why)
    {
        try
        {
            this.transport.Write(new SshWriter(SshMessage.Disconnect)
                .UInt32((uint)reason)
                .String(why)
                .String("")
                .ToArray());
        }
        catch (Exception error) when (error is IOException or SocketException or ObjectDisposedException
                                             or WebSocketException)
        {
            // Already gone.
        }
    }

    // What Exec waits for from the reader thread.

    private sealed class Opening
    {
        public SshChannel? Channel;
        public string? Refused;
        public bool? Runs;
    }
}
