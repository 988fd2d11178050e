namespace Data.Abstractions;

/// <summary>
/// Marks the payloads that travel in ConsoleAppMessageInfo.Data between the plugin and the Updater.
/// </summary>
public interface IConsoleAppMessageData
{
}
