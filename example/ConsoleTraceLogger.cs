using System;
using NationalInstruments.Skyline.MessageBus.Interfaces;

/// <summary>
/// Writes the library's trace to the standard error, so that the standard output holds only the
/// workspaces.
/// </summary>
public class ConsoleTraceLogger : ITraceLogger
{
    public void Info(string message)
    {
        Console.Error.WriteLine($"info: {message}");
    }

    public void Error(string message)
    {
        Console.Error.WriteLine($"error: {message}");
    }
}
