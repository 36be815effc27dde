/*
 * Holds SSH message numbers as byte constants, one per message type the code names. Each value is
 * the type byte that opens an SSH packet's payload, grouped as the protocol groups them:
 * transport, key exchange, user authentication, global requests and channels.
 */
using System.Runtime.CompilerServices;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Diagnostics;
using Microsoft.Win32;
using System.Runtime.Versioning;
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http;

namespace DrataFen.Source.Remote.Ssh;

static class SshMessage
{
    public const byte Disconnect = 1;
    public const byte Ignore = 2;
    public const byte Unimplemented = 3;
    public const byte Debug = 4;
    public const byte ServiceRequest = 5;
    public const byte ServiceAccept = 6;
    /// <summary>
    /// Algorithm negotiation and the switch to new keys; 30 and 31 below are the numbers the ECDH
    /// key exchange method uses.
    /// </summary>
    public const byte KexInit = 20;
    public const byte NewKeys = 21;
    public const byte KexEcdhInit = 30;
    public const byte KexEcdhReply = 31;
    public const byte UserAuthRequest = 50;
    public const byte UserAuthFailure = 51;
    public const byte UserAuthSuccess = 52;
    public const byte UserAuthBanner = 53;
    /// <summary>
    /// 60 and 61 sit in the range each authentication method defines for itself, so one number can
    /// mean different messages under different methods.
    /// </summary>
    public const byte UserAuthMethodReply = 60;
    public const byte UserAuthInfoResponse = 61;
    /// <summary>
    /// Extension info is 7, in the transport range, though listed among the authentication
    /// messages.
    /// </summary>
    public const byte ExtensionInfo = 7;
    /// <summary>
    /// Global requests and their replies apply to the whole connection; 90 and above concern single
    /// channels.
    /// </summary>
    public const byte GlobalRequest = 80;
    public const byte RequestSuccess = 81;
    public const byte RequestFailure = 82;
    public const byte ChannelOpen = 90;
    public const byte ChannelOpenConfirmation = 91;
    public const byte ChannelOpenFailure = 92;
    public const byte ChannelWindowAdjust = 93;
    public const byte ChannelData = 94;
    public const byte ChannelExtendedData = 95;
    public const byte ChannelEof = 96;
    public const byte ChannelClose = 97;
    public const byte ChannelRequest = 98;
    public const byte ChannelSuccess = 99;
    public const byte ChannelFailure = 100;
}
