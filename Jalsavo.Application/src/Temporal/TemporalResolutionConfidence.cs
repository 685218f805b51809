/*
 * Confidence labels for a temporal resolution, from exact observation to current projection.
 */
namespace Jalsavo.Application.Temporal;

public enum TemporalResolutionConfidence
{
    ExactObserved,
    ObservedNearestBefore,
    ObservedAfterOnly,
    IncompleteRelatedState,
    CurrentProjectionSelected
}
