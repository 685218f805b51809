
namespace Jalsavo.Application.Interaction;

// One recovery action the Application owns for a domain-`Failure` result: pure
// display data (label) plus the ActionKey that looks up the UI-boundary handler,
// which does the actual command + refresh.
public sealed record InteractionRecoveryAction(string ActionKey, string Label);
