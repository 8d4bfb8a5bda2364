/*
 * Tests cover the persistence services: the JSON-lines run history, which is read back both
 * through HistoryJsonLine's fast reader and through the store's full reader; the queued
 * WorkflowRunHistory writer, which reports failed saves to the crash log; the crash log itself;
 * and the settings store's handling of a protected authorization code it cannot decrypt. Each test
 * works in a fresh folder from TestFolder.Create, so no files carry over between tests.
 */
using System.Text;
using GachaOps.Core.Models;
using GachaOps.Core.Services;

namespace GachaOps.Core.Tests;

public class StoreTests
{
    /// <summary>
    /// Builds a failed MAA run record with a new WorkflowRunId on each call, and the optional log
    /// lines become LogExcerpt, so a call with only a message gives an empty excerpt.
    /// </summary>
    static RunRecord Record(string message, params string[] log) => new()
    {
        ToolId = ToolId.Maa, ToolName = "MAA", StartedAt = DateTimeOffset.Now.AddMinutes(-3), EndedAt = DateTimeOffset.Now,
        State = RunState.Failed, Message = message, ExitCode = 2, LogExcerpt = log, WorkflowRunId = Guid.NewGuid(), Channel = 1
    };

    [Fact]
    public async Task History_reads_back_through_fast_path_and_deserializer_and_skips_broken_lines()
    {
        var store = new HistoryStore(TestFolder.Create());
        var plain = Record("未完成");
        await store.AppendAsync(plain);
        var fast = HistoryJsonLine.TryRead(Encoding.UTF8.GetBytes(File.ReadAllLines(store.FilePath)[0]));
        // Record equality compares arrays by reference, so the expected value borrows the fast
        // reader's LogExcerpt and every other field must match exactly.
        Assert.Equal(plain with { LogExcerpt = fast!.LogExcerpt }, fast);

        // A malformed line sits between two valid records, and ReadAllAsync has to skip it and
        // return only the two good records in their original order.
        File.AppendAllText(store.FilePath, "{\"Id\":broken\n");
        var withLog = Record("有日志", "line 1", "line 2");
        await store.AppendAsync(withLog);

        var records = await store.ReadAllAsync();
        Assert.Equal([plain.Id, withLog.Id], records.Select(r => r.Id));
        Assert.Equal(withLog.LogExcerpt, records[1].LogExcerpt);
    }

    [Fact]
    public async Task Run_history_saves_in_call_order_and_reports_a_failed_save()
    {
        var root = TestFolder.Create();
        var history = new WorkflowRunHistory(new HistoryStore(root), new CrashLogStore(root));
        // All twenty records are queued without awaiting, so reading them back in the same Id
        // order shows that the writes ran in call order.
        var records = Enumerable.Range(0, 20).Select(i => Record($"任务 {i}")).ToArray();
        foreach (var record in records) history.Record(record);
        Assert.True(await history.WaitForWritesAsync());
        Assert.Equal(records.Select(r => r.Id), (await new HistoryStore(root).ReadAllAsync()).Select(r => r.Id));

        // A plain file is passed as the history folder, so the store cannot create its file
        // beneath it; the failure must come back as false and appear in crash.log under the real
        // root.
        var blocked = Path.Combine(root, "file");
        File.WriteAllText(blocked, "");
        var failing = new WorkflowRunHistory(new HistoryStore(blocked), new CrashLogStore(root));
        failing.Record(Record("无法保存"));
        Assert.False(await failing.WaitForWritesAsync());
        Assert.Contains("\"Source\":\"History\"", File.ReadAllText(Path.Combine(root, "crash.log")));
    }

    [Fact]
    public void Crash_log_writes_a_record_and_never_throws()
    {
        var root = TestFolder.Create();
        var crashLog = new CrashLogStore(root);
        crashLog.TryWrite("Test", new InvalidOperationException("broken"));
        Assert.Contains("InvalidOperationException: broken", File.ReadAllText(crashLog.FilePath));

        File.WriteAllText(Path.Combine(root, "file"), "");
        // The crash log is rooted at a file here, so writing fails, and the test passes only if
        // TryWrite lets no exception escape.
        new CrashLogStore(Path.Combine(root, "file")).TryWrite("Test", new IOException());
    }

    [Fact]
    public void Stored_authorization_code_is_unavailable_here_and_kept_unless_replaced()
    {
        // On this non-Windows machine no stored code can be decrypted.
        var path = Path.Combine(TestFolder.Create(), "settings.json");
        File.WriteAllText(path, """{ "QqEmail": { "Enabled": true, "ProtectedAuthorizationCode": "AQID" } }""");
        var store = new SettingsStore(path);
        var loaded = store.Load();
        Assert.Equal("", loaded.QqEmail.AuthorizationCode);
        Assert.True(loaded.QqEmail.CredentialUnavailable);

        // Saving the loaded settings unchanged must keep the undecryptable protected value as it
        // was rather than dropping it.
        store.Save(loaded);
        Assert.Equal("AQID", store.Load().QqEmail.ProtectedAuthorizationCode);

        var saved = File.ReadAllText(path);
        // A new code would have to be encrypted, which throws here, and the next assertion checks
        // that the failed save left the file untouched.
        Assert.Throws<IOException>(() => store.Save(loaded with { QqEmail = loaded.QqEmail with { AuthorizationCode = "new" } }));
        Assert.Equal(saved, File.ReadAllText(path));
    }
}
