/*
 * Checks the game-route map and native Barrack endpoint from a sign-in response and throws
 * InvalidDataException on any mismatch. RequireAdmissionTopology picks one of two transport modes:
 * a direct public Barrack endpoint with no routes, or a route map that goes through
 * RequireNativeMap. RequireNativeMap runs the structural checks before its own name and port
 * rules. None of the checks touch the network or a running client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Brararia.Launcher.Core;

/// Validation that does not need network access or a running game client.
internal static class GameRoutePolicy
{
    /// Enforces the fixed game-route topology advertised by a gateway response.
    /// Individually valid-looking routes are insufficient: duplicate local ports
    /// or listeners cannot safely coexist, and an incomplete map means native
    /// movement and ability roundtrips would stall after this launcher is gone.
    internal const int MaximumRoutes = 256;

    internal static void RequireValidStructure(IReadOnlyList<GameRoute> routes)
    {
        // A map passes only with 1 to 256 routes, ports from 1024 to 65535, names of 1 to 32 ASCII
        // letters, digits, '-' or '_', unique ports, and names unique ignoring case, so "Barrack"
        // and "barrack" collide.
        if (routes is null || routes.Count is < 1 or > MaximumRoutes
            || routes.Any(route => route is null || route.LocalPort is < 1024 or > 65535
                                               || string.IsNullOrEmpty(route.Name)
                                               || route.Name.Length > 32
                                               || route.Name.Any(c => !char.IsAsciiLetterOrDigit(c)
                                                                      && c is not '-' and not '_'))
            || routes.Select(route => route.LocalPort).Distinct().Count() != routes.Count
            || routes.Select(route => route.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count()
               != routes.Count)
            throw new InvalidDataException(
                "Authentication returned an invalid game route map.");
    }

    internal static void RequireNativeMap(IReadOnlyList<GameRoute> routes,
                                          bool directZones = false)
    {
        RequireValidStructure(routes);
        if (directZones)
        {
            // Direct zones admit exactly one route, equal to barrack on 20001; any extra route
            // fails.
            if (routes.Count != 1 || routes[0] != new GameRoute("barrack", 20001))
                throw new InvalidDataException(
                    "Gateway did not authorize Barrack-only admission for direct zones.");
            return;
        }
        // The map needs barrack on 20001 plus at least one other route, and every other name must
        // be "zone-" with a suffix. For example, {barrack:20001, zone-1:20010} passes, while a
        // bare "zone-" or a zone on port 6001, 20002 or 20003 fails.
        if (routes.Count < 2
            || !routes.Any(route => route.Name == "barrack" && route.LocalPort == 20001)
            || routes.Any(route => route.Name != "barrack"
                && (!route.Name.StartsWith("zone-", StringComparison.Ordinal)
                    || route.Name.Length <= "zone-".Length
                    || route.LocalPort is 6001 or 20002 or 20003)))
            throw new InvalidDataException(
                "Gateway did not authorize a verified native player route map.");
    }

    internal static void RequireAdmissionTopology(SignInResponse session)
    {
        if (session.DirectNative)
        {
            // Direct native mode must carry an empty, non-null route list and no direct-zone flag,
            // so both transports can never be active together.
            if (session.DirectZones
                || session.Routes is not { Count: 0 }
                || !IsPublicIpv4(session.NativeBarrackAddress)
                || session.NativeBarrackPort is < 1024 or > 65535)
                throw new InvalidDataException(
                    "Gateway did not authorize a direct native Barrack endpoint.");
            return;
        }
        // A route-map session must leave the native endpoint unset: an empty address and port 0.
        if (!string.IsNullOrEmpty(session.NativeBarrackAddress) || session.NativeBarrackPort != 0)
            throw new InvalidDataException(
                "Gateway returned mixed game transport modes.");
        RequireNativeMap(session.Routes, session.DirectZones);
    }

    internal static void RequirePublicNativeEndpoint(string address, int port)
    {
        if (!IsPublicIpv4(address) || port is < 1024 or > 65535)
            throw new InvalidDataException(
                "Gateway did not authorize a direct native Barrack endpoint.");
    }

    private static bool IsPublicIpv4(string? value)
    {
        // Native Barrack must be a public routable IPv4 literal. A resolver or a
        // local forward could otherwise redirect the already credentialed packet.
        if (string.IsNullOrEmpty(value) || !IPAddress.TryParse(value, out var address)
            || address.AddressFamily != AddressFamily.InterNetwork
            || address.ToString() != value)
            return false;
        var bytes = address.GetAddressBytes();
        var first = bytes[0];
        var second = bytes[1];
        var third = bytes[2];
        // Rejects the private, loopback, link-local, shared, benchmark, documentation and
        // multicast/reserved ranges. Any 192.0.x.x address is rejected, not only single /24
        // blocks.
        var local = first == 0 || first == 10 || first == 127 || first >= 224
            || (first == 100 && second is >= 64 and <= 127)
            || (first == 169 && second == 254)
            || (first == 172 && second is >= 16 and <= 31)
            || (first == 192 && (second == 0 || second == 168))
            || (first == 198 && (second is 18 or 19
                                 || (second == 51 && third == 100)))
            || (first == 203 && second == 0 && third == 113);
        return !local && first != 255;
    }

    /// <summary>
    /// Ignores order. If both maps passed RequireValidStructure, equal counts plus containment mean
    /// they hold the same routes.
    /// </summary>
    internal static bool SameMap(IReadOnlyList<GameRoute> first, IReadOnlyList<GameRoute> second)
        => first.Count == second.Count && first.All(route =>
            second.Any(other => other == route));
}
