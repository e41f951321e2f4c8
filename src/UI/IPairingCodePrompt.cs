namespace SellerBot.Agent.UI;

/// <summary>Prompts the user for a pairing code and shows installation errors.</summary>
public interface IPairingCodePrompt
{
    /// <summary>Show the pairing-code modal dialog; returns the code entered, or <c>null</c> if dismissed/blank.</summary>
    string? PromptForCode(string? errorMessage = null);

    /// <summary>Show an Installation Error modal with the given message, and block until it is dismissed.</summary>
    void ShowInstallationError(string message);
}
