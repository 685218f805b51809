/*
 * Maps a source dialect to the set of modules a company may use. QuickBooks Online gets every
 * module except Employees, Timesheets and Payroll, and every other dialect gets all of them. Both
 * sets are built once and shared by every profile.
 */
using Jalsavo.Domain.Integration;

namespace Jalsavo.Application.Composition;

public sealed record CompanyModuleCapabilityProfile(
  JalsavoSourceDialect SourceDialect,
  IReadOnlySet<JalsavoModule> Modules)
{
  public bool Includes(JalsavoModule module) => Modules.Contains(module);
}

public static class CompanyModuleCapabilityProfileFactory
{
  /// <summary>
  /// Built from Enum.GetValues, so a newly added module value joins the full profile without any
  /// change here.
  /// </summary>
  private static readonly IReadOnlySet<JalsavoModule> FullProfile =
    Enum.GetValues<JalsavoModule>().ToHashSet();

  private static readonly IReadOnlySet<JalsavoModule> QboProfile =
    FullProfile.Where(module => module is not (
      JalsavoModule.Employees or
      JalsavoModule.Timesheets or
      JalsavoModule.Payroll)).ToHashSet();

  public static CompanyModuleCapabilityProfile ForDialect(JalsavoSourceDialect dialect) => new(
    dialect,
    dialect == JalsavoSourceDialect.QuickBooksOnline ? QboProfile : FullProfile);
}
