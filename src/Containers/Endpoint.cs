/*
 * Holds one container network attachment as an immutable record, renders it as a plan line, and
 * chooses the default-gateway attachment.
 */
using System.Collections.Generic;
using System.Linq;

namespace DrataFen.Source.Containers
{
    internal sealed record Endpoint(
        string Id,
        string NetworkID,
        string NetworkName,
        string Bridge,
        IPv4 Address,
        Subnet Subnet,
        IPv4 Gateway,
        string Mac,
        string Interface,
        string HostVeth,
        int Mtu,
        bool IsInternal,
        int GatewayPriority)
    {
        /// <summary>
        /// Fields are space-separated in a fixed order, with the subnet prefix appended to the
        /// address after a slash.
        /// </summary>
        public string PlanLine =>
            $"endpoint {HostVeth} {Interface} {Mac} {Address}/{Subnet.Prefix} {Bridge} {Mtu}";

        /// <summary>
        /// Highest priority wins and ties fall to the ordinal-first network name; null when empty
        /// or all internal.
        /// </summary>
        public static Endpoint? GatewayOf(IEnumerable<Endpoint> endpoints) =>
            endpoints
                .Where(static endpoint => !endpoint.IsInternal)
                .OrderByDescending(static endpoint => endpoint.GatewayPriority)
                .ThenBy(static endpoint => endpoint.NetworkName, System.StringComparer.Ordinal)
                .FirstOrDefault();
    }
}
