/*
 * Immutable record carrying an entity's type, its id and its unparsed JSON payload.
 */
namespace Jalsavo.Application.Payroll;

public sealed record PayrollEntitySnapshot(string EntityType, string EntityId, string PayloadJson);
