namespace GarviLio.Pro.Core.Runtime;

/// <summary>
/// Members are numbered 0 for Settings through 4 for Login, in declaration order.
/// </summary>
public enum StartupStage { Settings, License, Api, Network, Login }
