/*
 * Four choices: wait, use the service, resume in the foreground, or recover manually.
 */
namespace GarviLio.Pro.Core.Runtime.Handoff;

public enum BackgroundSetupDecision { Wait, UseService, ResumeForeground, ManualRecovery }
