/*
 * Immutable records hold a verification result: status, failure code, UTC time and a list of named
 * checks.
 */
using System;
using System.Collections.Generic;

namespace Jalsavo.Application.SourceEvidence;

public sealed record CanonicalSourceVerificationAttestation(
    string SourceKind,
    string Status,
    DateTime VerifiedAtUtc,
    string FailureCode,
    IReadOnlyList<CanonicalSourceVerificationCheck> Checks);

public sealed record CanonicalSourceVerificationCheck(string Name, string Status, string Detail);

/// <summary>
/// Pairs source provenance with a reason string for evidence left unmapped.
/// </summary>
public sealed record CanonicalUnmappedSourceEvidence(CanonicalSourceProvenance Provenance, string Reason);
