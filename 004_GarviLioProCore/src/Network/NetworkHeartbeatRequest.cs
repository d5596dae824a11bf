/*
 * Heartbeat payload carrying a machine fingerprint and the app version.
 */
namespace GarviLio.Pro.Core.Network;

public sealed record NetworkHeartbeatRequest(string MachineFingerprint, string AppVersion);
