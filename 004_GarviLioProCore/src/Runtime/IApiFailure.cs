/*
 * Marks an API failure that exposes a string code identifying it.
 */
namespace GarviLio.Pro.Core.Runtime;

public interface IApiFailure { string Code { get; } }
