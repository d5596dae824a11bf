/*
 * Looks up display text by key, with an overload that takes a caller-supplied fallback.
 */
namespace GarviLio.Pro.Core.Localization;

public interface ILocalizer
{
    string GetText(string key);
    string GetText(string key, string fallback);
}
