/*
 * Bundles the provider sync records for a document timeline into one immutable value.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Jalsavo.Application.Sync;

namespace Jalsavo.Application.Timeline;

/// <summary>
/// Attempts is declared non-nullable, whereas Operation, Mapping and Confirmation may each be null.
/// </summary>
public sealed record DocumentTimelineProviderFact(ProviderOutboundOperationRecord? Operation, IReadOnlyList<ProviderOutboundAttemptRecord> Attempts, ProviderRemoteMappingRecord? Mapping, ProviderConfirmationRecord? Confirmation);
