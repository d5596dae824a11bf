namespace GarviLio.Pro.Api.Responses;

/// <summary>Error body; serialised as {"error": …}, the property Core's clients read.</summary>
public sealed record ApiMessage(string Error);
