namespace GarviLio.Pro.Core.Runtime;

/// <summary>
/// Members are numbered 0 for Endpoint through 4 for Finalizing, in declaration order.
/// </summary>
public enum StartupStage { Endpoint, License, Service, Compatibility, Finalizing }
