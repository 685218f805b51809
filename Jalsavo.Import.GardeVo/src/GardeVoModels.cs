namespace Jalsavo.Import.GardeVo;

/// <summary>
/// Represents one currency in the normalized GardeVo snapshot shape.
/// </summary>
/// <param name="GardeVoId">The nullable GardeVo record identifier.</param>
/// <param name="Code">The currency code.</param>
/// <param name="Description">The currency description.</param>
/// <param name="SourceKey">The source key used for reconciliation and idempotent replay.</param>
/// <param name="RawXml">The raw GardeVo XML payload captured during export normalization.</param>
public sealed record GardeVoCurrencyRecord(
    int? GardeVoId,
    string? Code,
    string? Description,
    string? SourceKey,
    string? RawXml);

/// <summary>
/// Represents one item in the normalized GardeVo snapshot shape.
/// </summary>
/// <param name="GardeVoId">The nullable GardeVo record identifier.</param>
/// <param name="XeroId">The target Xero item identifier when present.</param>
/// <param name="Code">The item code.</param>
/// <param name="Description">The item description.</param>
/// <param name="PurchaseUnitPrice">The normalized purchase unit price.</param>
/// <param name="SalesUnitPrice">The normalized sales unit price.</param>
/// <param name="PurchaseAccountCode">The purchase account code when present.</param>
/// <param name="SalesAccountCode">The sales account code when present.</param>
/// <param name="PurchaseTaxRate">The purchase tax-rate code or name when present.</param>
/// <param name="SaleTaxRate">The sale tax-rate code or name when present.</param>
/// <param name="SourceKey">The source key used for reconciliation and idempotent replay.</param>
/// <param name="RawXml">The raw GardeVo XML payload captured during export normalization.</param>
public sealed record GardeVoItemRecord(
    int? GardeVoId,
    Guid? XeroId,
    string? Code,
    string? Description,
    decimal? PurchaseUnitPrice,
    decimal? SalesUnitPrice,
    string? PurchaseAccountCode,
    string? SalesAccountCode,
    string? PurchaseTaxRate,
    string? SaleTaxRate,
    string? SourceKey,
    string? RawXml);

/// <summary>
/// Represents one tax rate in the normalized GardeVo snapshot shape.
/// </summary>
/// <param name="GardeVoId">The nullable GardeVo record identifier.</param>
/// <param name="Name">The tax-rate name.</param>
/// <param name="TaxType">The GardeVo tax-rate type.</param>
/// <param name="DisplayTaxRate">The displayed tax rate.</param>
/// <param name="EffectiveRate">The effective tax rate.</param>
/// <param name="Status">The tax-rate status.</param>
/// <param name="Components">The normalized tax-rate components.</param>
/// <param name="SourceKey">The source key used for reconciliation and idempotent replay.</param>
/// <param name="RawXml">The raw GardeVo XML payload captured during export normalization.</param>
public sealed record GardeVoTaxRateRecord(
    int? GardeVoId,
    string? Name,
    string? TaxType,
    decimal? DisplayTaxRate,
    decimal? EffectiveRate,
    string? Status,
    IReadOnlyList<GardeVoTaxComponentRecord> Components,
    string? SourceKey,
    string? RawXml);

/// <summary>
/// Represents one normalized GardeVo tax-rate component.
/// </summary>
/// <param name="GardeVoId">The nullable GardeVo identifier for the component when one exists.</param>
/// <param name="Name">The component name.</param>
/// <param name="Rate">The normalized rate.</param>
/// <param name="IsCompound">Indicates whether the component is compound.</param>
/// <param name="IsNonRecoverable">Indicates whether the component is non-recoverable.</param>
public sealed record GardeVoTaxComponentRecord(
    int? GardeVoId,
    string? Name,
    decimal? Rate,
    bool IsCompound,
    bool IsNonRecoverable);
