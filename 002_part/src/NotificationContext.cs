using System;

/// <summary>
/// Reports the updater's progress to the user on the console.
/// </summary>
public sealed class NotificationContext
{
    public void Log(string message)
    {
        Console.WriteLine(message);
    }

    public void LogError(string message)
    {
        Console.Error.WriteLine(message);
    }
}
