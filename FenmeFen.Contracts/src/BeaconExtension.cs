#nullable enable
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace FenmeFen.Contracts;

/// <summary>
/// Structure for agent_event_ledger reads and writes.
/// Only <see cref="Chain"/> is required; all other members are optional.
/// </summary>
public sealed record BeaconExtension
{
    #region Properties

    /// <summary>
    /// Caller-supplied action code.
    /// </summary>
    [JsonPropertyName("action_code")]
    public string? ActionCode { get; init; }

    /// <summary>
    /// Caller result of the recorded action.
    /// </summary>
    [JsonPropertyName("result")]
    public string? Result { get; init; }

    /// <summary>
    /// Business layer timestamp.
    /// Reflects when the event occurred in the real world.
    /// </summary>
    [JsonPropertyName("occurred_time")]
    public string? OccurredTime { get; init; }

    /// <summary>
    /// Storage layer timestamp.
    /// Reflects when the layer recorded the event.
    /// </summary>
    [JsonPropertyName("recorded_time")]
    public string? RecordedTime { get; init; }

    /// <summary>
    /// Scope claims presented on a write, or resolved scope on a read.
    /// null means no scope.
    /// </summary>
    [JsonPropertyName("scope")]
    public BeaconScope? Scope { get; init; }

    /// <summary>
    /// Optional orchestrator identity when a caller writes on behalf of a different subject.
    /// </summary>
    [JsonPropertyName("on_behalf_of")]
    public string? OnBehalfOf { get; init; }

    /// <summary>
    /// Hash-chain identification.
    /// </summary>
    [JsonPropertyName("chain")]
    public required BeaconChain Chain { get; init; }

    /// <summary>
    /// Integrity anchor of the row.
    /// </summary>
    [JsonPropertyName("integrity")]
    public BeaconIntegrity? Integrity { get; init; }

    /// <summary>
    /// Indicates whether this row is a terminator stub instead of a content-bearing row.
    /// Defaults to false when omitted.
    /// </summary>
    [JsonPropertyName("stub")]
    public bool Stub { get; init; } = false;

    /// <summary>
    /// Retention cut flag. Defaults to false when omitted.
    /// </summary>
    [JsonPropertyName("retention_cut")]
    public bool RetentionCut { get; init; } = false;

    /// <summary>
    /// Flow end flag. Defaults to false when omitted.
    /// </summary>
    [JsonPropertyName("flow_end")]
    public bool FlowEnd { get; init; } = false;

    /// <summary>
    /// Cut details, related to <see cref="RetentionCut"/>.
    /// </summary>
    [JsonPropertyName("cut")]
    public BeaconCut? Cut { get; init; }

    /// <summary>
    /// Chain terminator, related to <see cref="FlowEnd"/>.
    /// </summary>
    [JsonPropertyName("end")]
    public BeaconFlowEnd? End { get; init; }

    #endregion

    #region Constructors

    /// <summary>
    /// Declaring the copy constructor below stops the compiler from generating a parameterless one,
    /// so this keeps object initializers and System.Text.Json deserialization working. Callers must
    /// still set Chain, and deserialization rejects JSON without "chain".
    /// </summary>
    public BeaconExtension() { }

    /// <summary>Copy constructor — produces a field-identical instance.</summary>
    [SetsRequiredMembers]
    private BeaconExtension(BeaconExtension original)
    {
        // Every with expression copies through this constructor, so a property added to the record
        // must also be assigned here, or copies fall back to its default. Nested records are
        // shared by reference, not cloned.
        ActionCode = original.ActionCode;
        Result = original.Result;
        OccurredTime = original.OccurredTime;
        RecordedTime = original.RecordedTime;
        Scope = original.Scope;
        OnBehalfOf = original.OnBehalfOf;
        Chain = original.Chain;
        Integrity = original.Integrity;
        // Without these three assignments the property initializers would reset copies to false,
        // whatever the original held.
        Stub = original.Stub;
        RetentionCut = original.RetentionCut;
        FlowEnd = original.FlowEnd;
        Cut = original.Cut;
        End = original.End;
    }

    #endregion
}
