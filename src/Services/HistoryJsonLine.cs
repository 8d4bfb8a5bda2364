/*
 * Reads one history row, a single JSON object in UTF-8, and turns it into a RunRecord, or returns
 * null if the row differs in any way from the one expected layout. Properties must appear in a
 * fixed order with exact names and token types. One Utf8JsonReader moves forward through the row,
 * and the small helpers each advance it by one property. String values are decoded only after the
 * whole row has passed these checks.
 */
using System.Buffers.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using GachaOps.Core.Models;

namespace GachaOps.Core.Services;

/// <summary>Fast manual reader for RunRecord history rows. It validates every
/// field against RunRecord and rejects missing/unknown data so callers can repair.</summary>
internal static class HistoryJsonLine
{
    public static RunRecord? TryRead(ReadOnlySpan<byte> line)
    {
        var reader = new Utf8JsonReader(line);
        // Each check consumes its tokens in turn, so a missing, reordered or renamed property ends
        // parsing at that point.
        if (!ReadToken(ref reader, JsonTokenType.StartObject) ||
            !ReadProperty(ref reader, "Id"u8, JsonTokenType.String) || !reader.TryGetGuid(out Guid id) ||
            !ReadProperty(ref reader, "ToolId"u8, JsonTokenType.String)) return null;
        // Only these three exact, case-sensitive spellings are accepted; any other tool value
        // rejects the row.
        ToolId? tool = reader.ValueTextEquals("Maa"u8) ? ToolId.Maa : reader.ValueTextEquals("BetterGi"u8) ? ToolId.BetterGi : reader.ValueTextEquals("MaaEnd"u8) ? ToolId.MaaEnd : null;
        if (tool is not { } toolId || !ReadProperty(ref reader, "ToolName"u8, JsonTokenType.String)) return null;
        // Copying the reader saves its current token, so ToolName can be decoded later without
        // stopping the scan.
        Utf8JsonReader toolNameReader = reader;
        if (!ReadProperty(ref reader, "StartedAt"u8, JsonTokenType.String) || !reader.TryGetDateTimeOffset(out DateTimeOffset startedAt) ||
            !ReadProperty(ref reader, "EndedAt"u8, JsonTokenType.String) || !reader.TryGetDateTimeOffset(out DateTimeOffset endedAt) ||
            !ReadProperty(ref reader, "State"u8, JsonTokenType.String) || !TryReadState(ref reader, out RunState state) ||
            !ReadProperty(ref reader, "Message"u8, JsonTokenType.String)) return null;
        // Message is saved the same way as ToolName and decoded only once the row is known to be
        // complete.
        Utf8JsonReader messageReader = reader;
        // LogExcerpt must be an empty array, and Duration must be a string whose value is not
        // read. Read() returning true after EndObject means trailing tokens, which also rejects
        // the row.
        if (!ReadOptionalInt(ref reader, "ExitCode"u8, out int? exitCode) ||
            !ReadProperty(ref reader, "LogExcerpt"u8, JsonTokenType.StartArray) || !ReadToken(ref reader, JsonTokenType.EndArray) ||
            !ReadOptionalGuid(ref reader, "WorkflowRunId"u8, out Guid? workflow) ||
            !ReadOptionalGuid(ref reader, "ParentWorkflowRunId"u8, out Guid? parent) ||
            !ReadOptionalGuid(ref reader, "TaskExecutionId"u8, out Guid? taskExecution) ||
            !ReadOptionalInt(ref reader, "Channel"u8, out int? channel) ||
            !ReadProperty(ref reader, "Duration"u8, JsonTokenType.String) ||
            !ReadToken(ref reader, JsonTokenType.EndObject) || reader.Read()) return null;
        try
        {
            // GetString on a saved reader can throw InvalidOperationException, which the catch
            // below turns into a null row.
            string toolName = toolNameReader.GetString() ?? "";
            string message = messageReader.GetString() ?? "";
            return new(id) { ToolId = toolId, ToolName = toolName, StartedAt = startedAt, EndedAt = endedAt, State = state, Message = message, ExitCode = exitCode, WorkflowRunId = workflow, ParentWorkflowRunId = parent, TaskExecutionId = taskExecution, Channel = channel };
        }
        catch (InvalidOperationException) { return null; }
    }

    private static bool TryReadState(ref Utf8JsonReader reader, out RunState state)
    {
        // The out value is assigned so the fast path below can return without parsing.
        state = RunState.Succeeded;
        // Fast path for the most common value, with no string allocation.
        if (reader.ValueTextEquals("Succeeded"u8)) return true;
        try
        {
            string value = reader.GetString()!;
            // Only the canonical member name is accepted; numeric values are rejected.
            return Enum.TryParse(value, out state) && Enum.GetName(state) == value;
        }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>
    /// The property must be present. A null value gives null, and a number outside Int32, such as
    /// 3000000000, rejects the row.
    /// </summary>
    private static bool ReadOptionalInt(ref Utf8JsonReader reader, scoped ReadOnlySpan<byte> name, out int? value)
    {
        value = null;
        if (!ReadPropertyValue(ref reader, name)) return false;
        // A null token is valid and leaves value null.
        if (reader.TokenType == JsonTokenType.Null) return true;
        if (reader.TokenType != JsonTokenType.Number || !reader.TryGetInt32(out int parsed)) return false;
        value = parsed; return true;
    }

    private static bool ReadOptionalGuid(ref Utf8JsonReader reader, scoped ReadOnlySpan<byte> name, out Guid? value)
    {
        value = null;
        if (!ReadPropertyValue(ref reader, name)) return false;
        if (reader.TokenType == JsonTokenType.Null) return true;
        if (reader.TokenType != JsonTokenType.String || !reader.TryGetGuid(out Guid parsed)) return false;
        value = parsed; return true;
    }

    private static bool ReadProperty(ref Utf8JsonReader reader, scoped ReadOnlySpan<byte> name, JsonTokenType type)
        => ReadPropertyValue(ref reader, name) && reader.TokenType == type;

    /// <summary>
    /// Matches the exact property name and moves onto its value token.
    /// </summary>
    private static bool ReadPropertyValue(ref Utf8JsonReader reader, scoped ReadOnlySpan<byte> name)
        => ReadToken(ref reader, JsonTokenType.PropertyName) && reader.ValueTextEquals(name) && reader.Read();

    private static bool ReadToken(ref Utf8JsonReader reader, JsonTokenType type)
        => reader.Read() && reader.TokenType == type;
}
