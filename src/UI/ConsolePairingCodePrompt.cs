namespace SellerBot.Agent.UI;

/// <summary>
/// The pairing prompt on the console, since these machines have no Windows desktop for the modal
/// dialogs.
/// </summary>
public sealed class ConsolePairingCodePrompt : IPairingCodePrompt
{
    public string? PromptForCode(string? errorMessage = null)
    {
        if (!string.IsNullOrWhiteSpace(errorMessage))
            Console.WriteLine(errorMessage);

        Console.Write("Enter the pairing code (blank to quit): ");
        var code = Console.ReadLine();
        return string.IsNullOrWhiteSpace(code) ? null : code.Trim();
    }

    public void ShowInstallationError(string message)
    {
        Console.WriteLine("Installation Error");
        Console.WriteLine(message);
        Console.WriteLine("Press Enter to close.");
        Console.ReadLine();
    }
}
