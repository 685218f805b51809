/*
 * Holds the interval and overall timeout for polling export jobs, defaulting to 2 seconds and 10
 * minutes; Validate enforces a positive interval and a timeout of at least one interval.
 */
namespace Jalsavo.Integration.GardeVo;

public sealed record GardeVoBridgeExportPollingOptions(TimeSpan PollInterval, TimeSpan Timeout)
{
    public static GardeVoBridgeExportPollingOptions Default { get; } = new(
        PollInterval: TimeSpan.FromSeconds(2),
        Timeout: TimeSpan.FromMinutes(10));

    public void Validate()
    {
        if (PollInterval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(PollInterval), "The export poll interval must be positive.");
        }

        // For example, a 5-second interval with a 3-second timeout throws, while equal values
        // pass.
        if (Timeout <= TimeSpan.Zero || Timeout < PollInterval)
        {
            throw new ArgumentOutOfRangeException(
                nameof(Timeout),
                "The export timeout must be at least one poll interval.");
        }
    }
}
