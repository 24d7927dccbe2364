/*
 * Immutable record types carrying an exit route plan, the outcome of installing client routes, and
 * installed bypass pins with their underlay gateway.
 */
using System.Collections.Generic;

namespace Melmera.Device;

public sealed record ExitRoutePlan(
    string InterfaceName,
    string TunnelLocalIp,
    IReadOnlyList<string> BypassHostIps,
    bool AllowLan);

public readonly record struct ClientRouteResult(
    bool RoutesInstalled,
    IReadOnlyList<string> InstalledPins,
    string UnderlayGateway);

public readonly record struct BypassPinState(IReadOnlyList<string> Installed, string UnderlayGateway);
