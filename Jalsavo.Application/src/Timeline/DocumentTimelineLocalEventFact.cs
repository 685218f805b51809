/*
 * Holds one local document timeline event as an immutable value record.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Jalsavo.Application.Timeline;

/// <summary>
/// Actor and LocalRevision are optional and default to null when omitted.
/// </summary>
public sealed record DocumentTimelineLocalEventFact(global::System.Guid EventId, string Category, string Description, string Layer, global::System.DateTime OccurredAtUtc, string? Actor = null, int? LocalRevision = null);
