/*
 * Three immutable records hold display text for local overlay changes; every field, amounts and
 * timestamps included, is a string, so formatting happens before construction.
 */
namespace Jalsavo.App.ViewModels;

public sealed record ProjectBillingIntentOverlayViewModel(
    string LocalEntityId,
    string Kind,
    string AmountDisplay,
    string Note,
    string ModifiedAt);

public sealed record ProjectAssignmentOverlayViewModel(
    string LocalEntityId,
    string AssignedTo,
    string Visibility,
    string ModifiedAt);

/// <summary>
/// Unlike the other two records, this one has no LocalEntityId and is keyed by EntityType.
/// </summary>
public sealed record ReferenceDataReviewOverlayViewModel(
    string EntityType,
    string ReviewState,
    string DefaultAccountCode,
    string DefaultTaxType,
    string MappingNote,
    string ModifiedAt);
