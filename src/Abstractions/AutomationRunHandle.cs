/*
 * Bundles a started process with its start time, log source and log checkpoint; disposing the
 * handle disposes only the process and leaves the other values as they are.
 */
using System;
using System.Diagnostics;
using GachaOps.Core.Services;

namespace GachaOps.Core.Abstractions;

public sealed class AutomationRunHandle(Process process, DateTimeOffset startedAt, LogSource logSource, LogCheckpoint checkpoint) : IDisposable
{
    public Process Process { get; } = process;
    public DateTimeOffset StartedAt { get; } = startedAt;
    public LogSource LogSource { get; } = logSource;
    public LogCheckpoint Checkpoint { get; } = checkpoint;

    public void Dispose()
    {
        Process.Dispose();
    }
}
