/*
 * Shows the user a titled question and returns whether they confirmed it.
 */
namespace GarviLio.Pro.Core.Services;

public interface IUserPromptService
{
    bool ConfirmQuestion(string message, string title);
}
