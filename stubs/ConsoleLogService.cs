// Stands in for the SDM host's log service, which can't be had here: each line goes to the console.
using System;
using SDM.Core.Abstractions;

namespace SDM.Core;

public sealed class ConsoleLogService : ILogService
{
    public void Info(string message) => Console.WriteLine($"[INFO] {message}");

    public void Warn(string message) => Console.WriteLine($"[WARN] {message}");
}
