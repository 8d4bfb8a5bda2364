/*
 * Keeps the current run's records in memory and appends each one to a history store in the
 * background, one save at a time. Record stamps the parent run id set by BeginRun, adds the record
 * and extends a task chain whose tail WaitForWritesAsync returns. Save failures go to the crash
 * log rather than being thrown.
 */
using GachaOps.Core.Models;

namespace GachaOps.Core.Services;

public sealed class WorkflowRunHistory(
    HistoryStore historyStore,
    CrashLogStore crashLogStore,
    Func<RunRecord, Task>? onRecordSaved = null,
    Func<Task>? onSaveFailed = null)
{
    private readonly object _gate = new();
    private readonly List<RunRecord> _records = [];
    /// <summary>
    /// Tail of the write chain; it completes true only if every write chained since the last
    /// BeginRun saved.
    /// </summary>
    private Task<bool> _lastWrite = Task.FromResult(true);
    private Guid? _parentWorkflowRunId;

    public void BeginRun(Guid? parentWorkflowRunId)
    {
        lock (_gate)
        {
            // Later records chain from a fresh completed task, so they do not wait on writes still
            // pending from the previous run.
            _lastWrite = Task.FromResult(true);
            _records.Clear();
            _parentWorkflowRunId = parentWorkflowRunId;
        }
    }

    public void Record(RunRecord record)
    {
        // Writes are chained in call order.
        Task<bool> previous;
        lock (_gate)
        {
            if (_parentWorkflowRunId is { } parentWorkflowRunId)
                record = record with { ParentWorkflowRunId = parentWorkflowRunId };
            _records.Add(record);
            previous = _lastWrite;
            _lastWrite = Task.Run(async () =>
            {
                var previousSaved = await previous.ConfigureAwait(false);
                // Saves even when an earlier write failed, but the result stays false after any
                // failure: if the second of three writes fails, the third's task yields false.
                return await PersistAsync(record).ConfigureAwait(false) && previousSaved;
            });
        }
    }

    public IReadOnlyList<RunRecord> GetRecords()
    {
        lock (_gate)
            return _records.ToArray();
    }

    public Task<bool> WaitForWritesAsync()
    {
        lock (_gate)
            return _lastWrite;
    }

    public async Task WaitForShutdownAsync(Task? activeWorkflow)
    {
        if (activeWorkflow is not null)
        {
            try
            {
                // Any exception, cancellation included, is logged instead of thrown, so pending
                // writes are still awaited.
                await activeWorkflow.ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                crashLogStore.TryWrite("WorkflowShutdown", exception);
            }
        }

        await WaitForWritesAsync().ConfigureAwait(false);
    }

    private async Task<bool> PersistAsync(RunRecord record)
    {
        try
        {
            await historyStore.AppendAsync(record).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation yields false without a crash log entry or the failure callback.
            return false;
        }
        catch (Exception exception)
        {
            crashLogStore.TryWrite("History", exception);
            if (onSaveFailed is not null)
            {
                try
                {
                    await onSaveFailed().ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception notifyException)
                {
                    crashLogStore.TryWrite("HistoryCallback", notifyException);
                }
            }
            return false;
        }

        // Errors from this callback are logged but never turn a completed save into false.
        if (onRecordSaved is not null)
        {
            try
            {
                await onRecordSaved(record).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                crashLogStore.TryWrite("HistoryCallback", exception);
            }
        }

        return true;
    }
}
