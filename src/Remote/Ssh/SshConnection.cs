/*
 * Runs one client's SSH session on the thread that calls Run: it exchanges versions, sends its own
 * KEXINIT at once, then reads packets in a loop and hands each to Handle, which sends it by
 * message type to the key exchange, sign-in or channel handlers. The key exchange takes its
 * methods from the client's KEXINIT and answers KEX_ECDH_INIT with a signed reply. It switches the
 * writing keys right away and the reading keys when the client's NEWKEYS arrives. Every other send
 * goes through Send under the gate lock, which holds or blocks payloads while an exchange is in
 * flight and starts a rekey when enough bytes have passed. Exec channels run on their own threads
 * and share the channels dictionary and Send with the reader, and Close ends everything once and
 * tells the ended callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

namespace DrataFen.Source.Remote.Ssh;

/// <summary>
/// One client: its socket, its transport, its key exchange, its sign-in, its
/// channels.
/// </summary>
internal sealed partial class SshConnection : ISshChannelOwner
{
    // Strict key exchange's markers, and the ciphers.

    private const string StrictClient = "kex-strict-c-v00@openssh.com";
    private const string StrictServer = "kex-strict-s-v00@openssh.com";
    private const string Aes128 = "aes128-gcm@openssh.com";
    private const string Aes256 = "aes256-gcm@openssh.com";

    private readonly Socket socket;
    private readonly SshTransport transport;
    private readonly SshHostKey hostKey;
    private readonly ISshHost host;
    private readonly Action<SshConnection> ended;
    /// <summary>
    /// Guards exchanging, sentKexInit, deferred and isClosed, and is held around the transport
    /// writes of Send, SendKexInit and the new keys; senders on other threads wait on it while
    /// exchanging is true.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Payloads the reader thread sent while exchanging; HandleKexReply writes them in order right
    /// after the new keys, so they go out under those keys.
    /// </summary>
    private readonly List<byte[]> deferred = [];

    // Seconds to sign in, counted from connecting.

    private const int SignInSeconds = 30;

    // The most of the client's channels at once, sign-in tries and sign-in
    // requests, and the message numbers the sign-in and the extensions use.

    private const int MostChannels = 16;
    private const int MostTries = 3;
    private const int MostRequests = 20;
    private const byte PublicKeyOk = 60;
    private const byte ExtensionInfo = 7;

    /// <summary>
    /// 1 &lt;&lt; 30 is 1,073,741,824 bytes; Send checks both directions' counts against it after
    /// each write.
    /// </summary>
    internal static long RekeyBytes { get; set; } = 1L << 30;

    /// <summary>
    /// Both KEXINIT payloads are kept exactly as sent, because the exchange hash takes them byte
    /// for byte.
    /// </summary>
    private byte[] serverKexInit = [];
    private byte[] clientKexInit = [];
    /// <summary>
    /// True from our KEXINIT until our NEWKEYS has been written; while it is set, Send defers or
    /// blocks.
    /// </summary>
    private bool exchanging;
    /// <summary>
    /// Keeps SendKexInit and the rekey in Send from sending a second KEXINIT in one exchange.
    /// </summary>
    private bool sentKexInit;
    /// <summary>
    /// True from the client's KEXINIT until its NEWKEYS; Handle uses it to refuse other messages in
    /// between.
    /// </summary>
    private bool clientExchanging;
    /// <summary>
    /// Set by the first NEWKEYS from the client; before that, Handle allows only key exchange
    /// traffic.
    /// </summary>
    private bool initialDone;
    /// <summary>
    /// Fixed by the client's first KEXINIT and handed to the transport with each set of new keys.
    /// </summary>
    private bool strict;
    private string cipherIn = Aes128;
    private string cipherOut = Aes128;
    private readonly DateTime connected = DateTime.UtcNow;
    /// <summary>
    /// Set when the client's guessed first exchange packet won't match the negotiated method, so
    /// HandleKexReply drops it.
    /// </summary>
    private bool skipGuessedPacket;
    private bool clientTakesExtensions;
    /// <summary>
    /// How the account signed in: "password" or the value KeySignIn returned. It is passed to each
    /// session.
    /// </summary>
    private string signIn = "password";

    /// <summary>
    /// Set by HandleKexInit and read by HandleKexReply; a null value means no KEXINIT has been
    /// seen.
    /// </summary>
    private string? kexName;
    /// <summary>
    /// Derived at KEX_ECDH_INIT and kept until the client's NEWKEYS; a non-null value is what makes
    /// NEWKEYS acceptable.
    /// </summary>
    private (byte[] Key, byte[] Nonce)? nextReadingKeys;
    /// <summary>
    /// The first exchange hash. Rekeys keep it, and Derive and the public key signature both use
    /// it.
    /// </summary>
    private byte[]? sessionId;

    // Signed in and open.
    private string? account;
    /// <summary>
    /// Failed password or signature checks; Fail disconnects at MostTries.
    /// </summary>
    private int failures;
    /// <summary>
    /// Every sign-in request counts here, including unsigned key queries and unknown methods.
    /// </summary>
    private int requests;
    /// <summary>
    /// Channel ids start at 0 and only go up, so an id is never reused within a connection.
    /// </summary>
    private uint nextChannel;
    private readonly Dictionary<uint, SshChannel> channels = [];
    /// <summary>
    /// Ids of channels for which DrataFen sent CHANNEL_CLOSE first, so the client's CLOSE in answer
    /// gets no second reply.
    /// </summary>
    private readonly HashSet<uint> closesSent = [];
    /// <summary>
    /// Volatile because Run's loop reads it while Close may set it from another thread.
    /// </summary>
    private volatile bool isClosed;

    public SshConnection(Socket socket,
                          SshHostKey hostKey,
                          ISshHost host,
                          Action<SshConnection> ended)
    {
        this.socket = socket;
        this.hostKey = hostKey;
        this.host = host;
        this.ended = ended;
        // The stream owns the socket, so the transport and the socket end together.
        this.transport = new SshTransport(new NetworkStream(socket, ownsSocket: true));
    }

    // --- Setup ------------------------------------------------------------

    public EndPoint? Remote { get; private set; }

    /// <summary>
    /// account is set only by SignedIn, so this turns true once and stays true.
    /// </summary>
    public bool IsSignedIn => account is not null;

    // The thread that reads; its packets are held during a key exchange.

    private Thread? readerThread;

    /// <summary>
    /// The whole life of this client, on this thread.
    /// </summary>

    public void Run()
    {
        // Recorded before anything is sent, so Send can tell the reader from channel threads.
        this.readerThread = Thread.CurrentThread;

        try
        {
            // The endpoint is read once here, for log lines and sessions, while the socket is
            // certainly open.
            this.Remote = this.socket.RemoteEndPoint;

            // Ten seconds for each read until the client has signed in.

            this.socket.ReceiveTimeout = 10000;

            // Versions have to be exchanged first, because the exchange hash takes both version
            // strings.
            this.transport.ExchangeVersions();

            // DrataFen's KEXINIT, without waiting for the client's.

            this.SendKexInit();

            // When Close runs on another thread it disposes the socket, which makes a blocked Read
            // throw and ends this loop.
            while (!this.isClosed)
            {
                byte[] payload = this.transport.Read();

                // The time for signing in counts from the connection.

                if (this.account is null
                 && (DateTime.UtcNow - this.connected).TotalSeconds > SignInSeconds)
                    throw new SshProtocolException(
                        "Signing in took too long.",
                        SshDisconnectReason.ByApplication);

                // The sign-in deadline is checked only when a packet arrives, so a silent client
                // is ended by the 10-second read timeout instead.
                this.Handle(payload);
            }
        }
        catch (SshProtocolException error)
        {
            // A protocol error gets a DISCONNECT with its reason; a broken link (the other catch)
            // gets only a log line, since nothing can be written.
            this.host.Note($"{this.Remote}: ended, {error.Message}");
            this.Disconnect(error.Reason, error.Message);
        }
        catch (Exception error) when (error is IOException
                                            or SocketException
                                            or ObjectDisposedException
                                            or CryptographicException)
        {
            // The connection ended or broke.

            this.host.Note($"{this.Remote}: ended, {error.GetType().Name}: {error.Message}");
        }
        finally
        {
            // Close runs whichever way the loop ends, and does its work only once.
            this.Close();
        }
    }

    /// <summary>
    /// Checks the message against the state of the key exchange, then sends it by type to its
    /// handler.
    /// </summary>
    private void Handle(byte[] payload)
    {
        // Before the first keys, strict mode refuses everything outside the exchange. Otherwise, a
        // message numbered below ServiceRequest is allowed once the client's KEXINIT is in, and
        // nothing else is allowed before that.
        byte type = payload[0];

        // Before the first keys: the key exchange's own messages, and, unless
        // strict, the transport's housekeeping once the client's KEXINIT is in.

        if (!this.initialDone && type is not SshMessage.KexInit
                                      and not SshMessage.NewKeys
                                      and not SshMessage.KexEcdhInit
                                      && (this.strict || this.clientKexInit.Length == 0
                                                      || type >= SshMessage.ServiceRequest))
            throw new SshProtocolException("The key exchange has to come first.",
                                           SshDisconnectReason.ProtocolError);

        // In the middle of the client's key exchange: only its own packets
        // and the transport's housekeeping.

        if (this.clientExchanging
            && type >= SshMessage.ServiceRequest
            && type is not SshMessage.NewKeys
                    and not SshMessage.KexEcdhInit)
            throw new SshProtocolException(
                "A message came in the middle of a key exchange.",
                SshDisconnectReason.ProtocolError);

        // The reader starts at offset 1, past the type byte.
        var reader = new SshReader(payload, 1);

        switch (type)
        {
            case SshMessage.KexInit:
                // A client's KEXINIT may start an exchange before DrataFen has sent its own, so the
                // handler has to answer with one before it can reply to KEX_ECDH_INIT.
                this.HandleKexInit(payload);
                break;
            case SshMessage.KexEcdhInit:
                // The ECDH init message is answered by HandleKexReply, which also sends the new
                // keys.
                this.HandleKexReply(reader);
                break;
            case SshMessage.NewKeys:
                this.HandleNewKeys();
                break;
            // Thrown as an IOException so that Run logs it as a broken link and sends no
            // DISCONNECT back.
            case SshMessage.Disconnect:
                // The client's end.

                throw new IOException("The client disconnected.");
            case SshMessage.ServiceRequest:
                this.HandleServiceRequest(reader);
                break;
            case SshMessage.UserAuthRequest:
                this.HandleSignIn(reader);
                break;
            case SshMessage.GlobalRequest:
                // DrataFen takes no global requests; a keepalive wants a reply,
                // and gets a failure.

                string name = reader.Utf8();
                bool wantsReply = reader.Bool();

                if (wantsReply)
                    this.Send([SshMessage.RequestFailure]);
                break;
            case SshMessage.Ignore:
            case SshMessage.Debug:
            case SshMessage.Unimplemented:
                // Nothing to do.

                break;
            // Channel messages are one numeric range, and all of them require a signed-in account.
            case >= SshMessage.ChannelOpen and <= SshMessage.ChannelFailure:
                // A channel message.

                if (this.account is null)
                    throw new SshProtocolException("A channel before signing in.",
                                                   SshDisconnectReason.ProtocolError);

                this.HandleChannel(type, reader);
                break;
            default:
                // UNIMPLEMENTED carries the sequence number of the packet just read, so the client
                // can tell which one was refused.
                this.Send(new SshWriter(SshMessage.Unimplemented)
                    .UInt32(this.transport.LastReadSequence)
                    .ToArray());
                break;
        }
    }

    // --- The key exchange -------------------------------------------------

    private byte[] MakeKexInit()
    {
        var cookie = RandomNumberGenerator.GetBytes(16);
        var names = SshKeyExchange.Names.ToList();
        // The strict marker goes only into the exchange list, after the real methods;
        // HandleKexInit never picks it because Create doesn't know it.
        names.Add(StrictServer);

        return new SshWriter(SshMessage.KexInit)
            .Raw(cookie)
            .NameList([.. names])
            .NameList(["ecdsa-sha2-nistp256"])
            .NameList([Aes128, Aes256])
            .NameList([Aes128, Aes256])
            .NameList(["hmac-sha2-256"])
            .NameList(["hmac-sha2-256"])

            // no compression, on either side.

            .NameList(["none"])
            .NameList(["none"])
            .NameList([])
            .NameList([])
            .Bool(false)
            .UInt32(0)
            .ToArray();
    }

    /// <summary>
    /// The client's KEXINIT: the first method on its list that DrataFen has, for the exchange and
    /// each direction's cipher, and then DrataFen's own KEXINIT if it hasn't gone yet.
    /// </summary>
    private void HandleKexInit(byte[] payload)
    {
        if (this.clientExchanging)
            throw new SshProtocolException("A second KEXINIT in one key exchange.",
                                           SshDisconnectReason.ProtocolError);

        // The 16-byte cookie after the type isn't used.

        var reader = new SshReader(payload, 17);
        // Offset 17 is 1 type byte plus the 16-byte cookie.
        string[] exchanges = reader.Utf8().Split(',');
        string[] hostKeys = reader.Utf8().Split(',');
        string[] ciphersIn = reader.Utf8().Split(',');
        string[] ciphersOut = reader.Utf8().Split(',');

        // GCM carries its own tag, so the MAC lists don't matter.

        reader.Utf8();
        reader.Utf8();
        string[] compressionIn = reader.Utf8().Split(',');
        string[] compressionOut = reader.Utf8().Split(',');
        reader.Utf8();
        reader.Utf8();
        bool guessFollows = reader.Bool();

        // Strict key exchange and the extensions count from the client's first KEXINIT only.

        if (!this.initialDone)
        {
            // Read from the first KEXINIT only; a rekey's lists don't change strict mode or
            // extensions.
            this.strict = exchanges.Contains(StrictClient);
            this.clientTakesExtensions = exchanges.Contains("ext-info-c");
        }

        // The client's order wins. For example, if the client lists
        // "curve25519-sha256,ecdh-sha2-nistp256" and this system lacks X25519, Names has no
        // curve25519 entry, so ecdh-sha2-nistp256 is chosen.
        this.kexName = exchanges.FirstOrDefault(SshKeyExchange.Names.Contains)
            ?? throw new SshProtocolException("No key exchange method in common.",
                                              SshDisconnectReason.KeyExchangeFailed);

        if (!hostKeys.Contains(SshHostKey.Algorithm))
            throw new SshProtocolException($"The client doesn't take {SshHostKey.Algorithm} host keys.",
                                           SshDisconnectReason.KeyExchangeFailed);

        // The first list is client to server, which is the direction DrataFen reads; the second,
        // for cipherOut, is what it writes.
        this.cipherIn = ciphersIn.FirstOrDefault(name => name is Aes128 or Aes256)
            ?? throw new SshProtocolException("No cipher in common.", SshDisconnectReason.KeyExchangeFailed);
        this.cipherOut = ciphersOut.FirstOrDefault(name => name is Aes128 or Aes256)
            ?? throw new SshProtocolException("No cipher in common.", SshDisconnectReason.KeyExchangeFailed);

        if (!compressionIn.Contains("none") || !compressionOut.Contains("none"))
            throw new SshProtocolException("DrataFen doesn't compress.", SshDisconnectReason.KeyExchangeFailed);

        // A guessed first exchange packet that follows is wrong when either side's first choice
        // of method or host key differs, and then it is dropped.

        this.skipGuessedPacket = guessFollows
            && (exchanges[0] != SshKeyExchange.Names[0] || hostKeys[0] != SshHostKey.Algorithm);

        this.clientKexInit = payload;
        this.clientExchanging = true;
        // SendKexInit sends nothing if DrataFen's KEXINIT already went, at the start of Run or for
        // a rekey.
        this.SendKexInit();
    }

    /// <summary>
    /// Sends DrataFen's KEXINIT at most once per exchange. Setting exchanging under the gate makes
    /// later sends wait until the new keys are out.
    /// </summary>
    private void SendKexInit()
    {
        lock (this.gate)
        {
            if (this.sentKexInit)
                return;

            this.exchanging = this.sentKexInit = true;
            this.serverKexInit = this.MakeKexInit();
            this.transport.Write(this.serverKexInit);
        }
    }

    /// <summary>
    /// Answers the client's ephemeral value: it computes the shared secret and exchange hash, signs
    /// the hash, sends the reply and NEWKEYS, and sets up the reading keys for when the client's
    /// NEWKEYS arrives.
    /// </summary>
    private void HandleKexReply(SshReader reader)
    {
        if (!this.clientExchanging || this.kexName is null)
            throw new SshProtocolException(
                "KEX_ECDH_INIT out of turn.",
                SshDisconnectReason.ProtocolError);

        if (this.skipGuessedPacket)
        {
            // The wrong guess is dropped; the client then sends the KEX_ECDH_INIT for the method
            // actually negotiated.
            this.skipGuessedPacket = false;
            return;
        }

        var clientValue = reader.String();
        // kexName always comes from Names, and Create knows each of its entries, so kex is not
        // null here.
        var kex = SshKeyExchange.Create(this.kexName);
        var (serverValue, secret) = kex.Respond(clientValue);

        // The exchange hash, as RFC 4253 writes it.

        byte[] hash = SHA256.HashData(new SshWriter()
            .String(this.transport.ClientVersion)
            .String(SshTransport.ServerVersion)
            .String(this.clientKexInit)
            .String(this.serverKexInit)
            .String(this.hostKey.Blob)
            .String(clientValue)
            .String(serverValue)
            .Raw(secret)
            .ToArray());

        // The reading keys use letters 'C' and 'A', and the writing keys 'D' and 'B'; each nonce
        // is 12 bytes.
        byte[] Key(char letter, int length) => Derive(secret, hash, letter, length);

        // Only the first exchange sets the session id; Derive reads it, so it has to be set before
        // any Key call.
        this.sessionId ??= hash;

        // The reply is written straight to the transport under the old keys; exchanging is still
        // true, so other threads' sends wait.
        this.transport.Write(new SshWriter(SshMessage.KexEcdhReply)
            .String(this.hostKey.Blob)
            .String(serverValue)
            .String(this.hostKey.Sign(hash))
            .ToArray());

        // The reading keys take effect with the client's NEWKEYS.

        this.nextReadingKeys = (Key('C', KeyLength(this.cipherIn)),
                                   Key('A', 12));

        var cipherKey = Key('D', KeyLength(this.cipherOut));
        var nonce = Key('B', 12);

        // Under the gate the order is: NEWKEYS with the writing keys, the extension info (only
        // after the first exchange and only if asked for), then the held packets. All of these go
        // under the new keys before any waiting sender wakes.
        lock (this.gate)
        {
            this.transport.WriteNewKeys(cipherKey, nonce, this.strict);
            if (this.clientTakesExtensions && !this.initialDone)
                this.transport.Write(new SshWriter(ExtensionInfo)
                    .UInt32(1)
                    .String("server-sig-algs")
                    .NameList(SshPublicKey.SignatureAlgorithms)
                    .ToArray());

            this.exchanging = this.sentKexInit = false;
            foreach (byte[] held in this.deferred)
                this.transport.Write(held);
            this.deferred.Clear();
            Monitor.PulseAll(this.gate);
        }
    }

    /// <summary>
    /// The client's NEWKEYS switches reading to the keys held since KEX_ECDH_INIT. A NEWKEYS
    /// without them is out of turn.
    /// </summary>
    private void HandleNewKeys()
    {
        if (this.nextReadingKeys is not var (key, nonce))
            throw new SshProtocolException(
                "NEWKEYS out of turn.",
                SshDisconnectReason.ProtocolError);

        this.transport.UseNewReadingKeys(key, nonce, this.strict);
        this.nextReadingKeys = null;
        this.clientExchanging = false;
        this.initialDone = true;
    }

    /// <summary>
    /// 32 bytes for aes256-gcm and 16 for aes128-gcm.
    /// </summary>
    private static int KeyLength(string cipher) =>
        cipher == Aes256 ? 32 : 16;

    /// <summary>
    /// Makes key material as SHA-256 over secret, hash, letter and session id, and extends it by
    /// hashing secret, hash and everything so far until it is long enough. Calls here ask for at
    /// most 32 bytes, which one SHA-256 already gives, so for 12 or 16 bytes the result is just the
    /// prefix.
    /// </summary>
    private byte[] Derive(byte[] secret, byte[] hash, char letter, int length)
    {
        var key = new List<byte>();
        key.AddRange(secret);
        key.AddRange(hash);
        key.Add((byte)letter);
        key.AddRange(this.sessionId!);

        byte[] result = SHA256.HashData(key.ToArray());

        while (result.Length < length)
        {
            var next = new List<byte>();
            next.AddRange(secret);
            next.AddRange(hash);
            next.AddRange(result);
            result = [.. result, .. SHA256.HashData(next.ToArray())];
        }

        return result[..length];
    }

    // --- Sign-in ----------------------------------------------------------

    private void HandleServiceRequest(SshReader reader)
    {
        // Only ssh-userauth is offered, and only before sign-in; anything else ends the
        // connection.
        string name = reader.Utf8();

        if (name != "ssh-userauth" || this.account is not null)
            throw new SshProtocolException(
                $"DrataFen has no service “{name}”.",
                SshDisconnectReason.ServiceNotAvailable);

        this.Send(new SshWriter(SshMessage.ServiceAccept).String(name).ToArray());
    }

    /// <summary>
    /// Handles one USERAUTH_REQUEST. Password and signed key requests either succeed or count as a
    /// failure. An unsigned key query for an accepted key gets PK_OK. Every other outcome ends with
    /// a failure reply that lists publickey and password.
    /// </summary>
    private void HandleSignIn(SshReader reader)
    {
        string user = reader.Utf8();
        string service = reader.Utf8();
        string method = reader.Utf8();

        // Requests after sign-in are dropped without a reply.
        if (this.account is not null)
            return;

        if (service != "ssh-connection")
            throw new SshProtocolException(
                $"DrataFen has no service “{service}”.",
                SshDisconnectReason.ServiceNotAvailable);

        // The 21st request of any kind ends the connection, which caps unsigned key queries that
        // never call Fail.
        if (++this.requests > MostRequests)
            throw new SshProtocolException(
                "Too many authentication failures",
                SshDisconnectReason.NoMoreAuthMethodsAvailable);

        if (method == "password")
        {
            bool changing = reader.Bool();
            string password = reader.Utf8();

            // A password change request is treated as a failure, whatever the password.
            if (changing || !this.host.CheckPassword(user, password))
                this.Fail();
            else
            {
                this.SignedIn(user, "password");
                return;
            }
        }
        else if (method == "publickey")
        {
            bool signed = reader.Bool();
            string algorithm = reader.Utf8();
            byte[] keyBlob = reader.String();
            var key = SshPublicKey.Parse(keyBlob);

            // An unparsable key, or one KeySignIn refuses, skips Fail and gets only the failure
            // reply below.
            if (key is not null && this.host.KeySignIn(user, keyBlob) is { } how)
            {
                if (!signed)
                {
                    // This key would do: the client may sign with it.

                    this.Send(new SshWriter(PublicKeyOk)
                        .String(algorithm)
                        .String(keyBlob)
                        .ToArray());
                    return;
                }

                byte[] signature = reader.String();

                // The byte string the client signed: the session
                // identifier, then the sign-in's packet as the client sent it.

                byte[] signable = new SshWriter()
                    .String(this.sessionId!)
                    .Byte(SshMessage.UserAuthRequest)
                    .String(user)
                    .String(service)
                    .String("publickey")
                    .Bool(true)
                    .String(algorithm)
                    .String(keyBlob)
                    .ToArray();

                if (key.Verify(signable, signature))
                {
                    this.SignedIn(user, how);
                    return;
                }

                // After Fail the code falls through to the failure reply, so the client may try
                // again.
                this.Fail();
            }
        }

        // what is allowed to come next.

        this.Send(new SshWriter(SshMessage.UserAuthFailure)
            .NameList(["publickey", "password"])
            .Bool(false)
            .ToArray());
    }

    /// <summary>
    /// Setting account ends the sign-in deadline in Run, allows channel messages, and raises the
    /// read timeout to 60 seconds.
    /// </summary>
    private void SignedIn(string user, string how)
    {
        this.account = user;
        this.signIn = how;
        this.host.Note($"{this.Remote}: signed in as {user} with {(how == "password" ? "the password" : how == "dratafenKey" ? "DrataFen's key" : "a key")}, {this.kexName}, {this.cipherIn}");

        this.socket.ReceiveTimeout = 60000;
        this.Send([SshMessage.UserAuthSuccess]);
    }

    /// <summary>
    /// Failures 1 and 2 each sleep one second on the reader thread, which delays every packet of
    /// this client; the third ends the connection.
    /// </summary>
    private void Fail()
    {
        this.failures++;

        // a failure's answer, so that trying is slow.

        if (this.failures >= MostTries)
            throw new SshProtocolException(
                "Too many authentication failures",
                SshDisconnectReason.NoMoreAuthMethodsAvailable);

        Thread.Sleep(1000);
    }

    // --- Channels ---------------------------------------------------------

    private void HandleChannel(byte type, SshReader reader)
    {
        if (type == SshMessage.ChannelOpen)
        {
            string kind = reader.Utf8();
            uint peerId = reader.UInt32();
            uint peerWindow = reader.UInt32();
            uint peerMax = reader.UInt32();

            // The channels lock is held while Send takes the gate. Nothing here takes them in the
            // other order.
            lock (this.channels)
            {
                if (kind != "session" || this.channels.Count >= MostChannels)
                {
                    this.Send(new SshWriter(SshMessage.ChannelOpenFailure)
                        .UInt32(peerId)
                        .UInt32(1)
                        .String("DrataFen opens session channels only, for its link.")
                        .String("")
                        .ToArray());
                    return;
                }

                var opened = new SshChannel(this, this.nextChannel++, peerId, peerWindow, peerMax);
                this.channels[opened.Id] = opened;

                this.Send(new SshWriter(SshMessage.ChannelOpenConfirmation)
                    .UInt32(peerId)
                    .UInt32(opened.Id)
                    .UInt32(SshChannel.Window)
                    .UInt32(SshChannel.LongestData)
                    .ToArray());
            }

            return;
        }

        // Messages for an unknown or already removed id are dropped without a reply.
        uint id = reader.UInt32();
        SshChannel? channel;
        lock (this.channels)
            this.channels.TryGetValue(id, out channel);
        if (channel is null)
            return;

        switch (type)
        {
            case SshMessage.ChannelData:
                channel.Receive(reader.String());
                break;
            case SshMessage.ChannelWindowAdjust:
                channel.AddPeerWindow(reader.UInt32());
                break;
            case SshMessage.ChannelEof:
                channel.ReceiveEof();
                break;
            case SshMessage.ChannelClose:
                // this one at once, whether the client or we closed it.

                channel.MarkClosed();
                bool answer;
                lock (this.channels)
                {
                    this.channels.Remove(id);

                    // A close of ours already answers the client's.

                    answer = !this.closesSent.Remove(id);
                }

                if (answer)
                    this.Send(new SshWriter(SshMessage.ChannelClose)
                        .UInt32(channel.PeerId)
                        .ToArray());
                break;
            case SshMessage.ChannelRequest:
                this.HandleRequest(channel, reader);
                break;
        }
    }

    /// <summary>
    /// Accepts only the first "exec" on a channel, then runs its command through the host on a new
    /// background thread. Every other request, including a second exec, gets a failure if a reply
    /// is wanted.
    /// </summary>
    private void HandleRequest(SshChannel channel, SshReader reader)
    {
        string name = reader.Utf8();
        bool wantsReply = reader.Bool();

        bool accept = name == "exec" && channel.Command is null;

        if (accept)
            channel.Command = reader.Utf8();

        if (wantsReply)
            this.Send(new SshWriter(accept ? SshMessage.ChannelSuccess : SshMessage.ChannelFailure)
                .UInt32(channel.PeerId).ToArray());

        if (!accept)
            return;

        // The session is built on the reader thread, before the new thread starts.
        var session = new SshSession(this.Remote, this.account,
                                      this.signIn);
        string command = channel.Command!;

        new Thread(() =>
        {
            try
            {
                this.host.Run(session, command, channel);
            }
            catch (IOException)
            {
                // A client closed. Nothing to tell.
            }
            catch (Exception error)
            {
                this.host.Note($"{this.Remote}: channel {channel.Id} failed, {error}");
            }
            finally
            {
                // Finish runs whether the command ended normally or threw.
                channel.Finish();
            }
        })
        { IsBackground = true, Name = "DrataFen link" }.Start();
    }

    // The channel's end, from its owner's side.

    public void CloseChannel(SshChannel channel)
    {
        // If the id is gone, the client's CLOSE or Close already ended the channel, so nothing is
        // sent.
        lock (this.channels)
        {
            if (!this.channels.ContainsKey(channel.Id))
                return;
            // This records that DrataFen's close went first, so the client's CLOSE that follows isn't
            // answered again.
            this.closesSent.Add(channel.Id);
        }

        this.Send(new SshWriter(SshMessage.ChannelClose).UInt32(channel.PeerId).ToArray());
    }

    // --- Sending ----------------------------------------------------------

    public void Send(byte[] payload)
    {
        // The reader thread can't wait for a key exchange that only its own
        // reading finishes, so its packets are held until the new keys are
        // sent; another thread waits for them.

        bool onReader = Thread.CurrentThread == this.readerThread;

        lock (this.gate)
        {
            if (this.isClosed)
                throw new IOException("The connection is closed.");

            if (this.exchanging)
            {
                if (onReader)
                {
                    this.deferred.Add(payload);
                    return;
                }

                while (this.exchanging && !this.isClosed)
                    Monitor.Wait(this.gate);

                if (this.isClosed)
                    throw new IOException("The connection is closed.");
            }

            this.transport.Write(payload);

            // Rekey once enough has gone either way under the same keys.

            if (this.initialDone && !this.sentKexInit
                && (this.transport.BytesWrittenSinceKeys > RekeyBytes
                    || this.transport.BytesReadSinceKeys > RekeyBytes))
            {
                this.exchanging = this.sentKexInit = true;
                this.serverKexInit = this.MakeKexInit();
                this.transport.Write(this.serverKexInit);
            }
        }
    }


    /// <summary>
    /// Ends the connection, from its own thread or from the server's Dispose: threads waiting to
    /// send wake and fail, the channels read their end, and the server forgets it.
    /// </summary>
    public void Close()
    {
        lock (this.gate)
        {
            // The flag is set and the waiters woken under the gate, so each thread in Send's wait
            // loop wakes and throws, and a second Close returns at once.
            if (this.isClosed)
                return;
            this.isClosed = true;
            Monitor.PulseAll(this.gate);
        }

        List<SshChannel> open;
        lock (this.channels)
        {
            // The channels are copied and cleared under the lock, then marked outside it.
            open = [.. this.channels.Values];
            this.channels.Clear();
        }

        foreach (SshChannel channel in open)
            channel.MarkClosed();

        // Disposing the socket makes the reader's blocked Read throw, if Close came from another
        // thread.
        this.socket.Dispose();
        this.ended(this);
    }

    /// <summary>
    /// Written straight to the transport, bypassing Send, so the message goes out even during a key
    /// exchange. Errors from a link that is already gone are swallowed.
    /// </summary>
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
        catch (Exception error) when (error is IOException or SocketException
                                             or ObjectDisposedException)
        {
            // A client that's already gone.
        }
    }
}
