namespace Jalsavo.Domain.Accounting;

/// <summary>
/// Represents a money object used within Jalsavo.
/// </summary>
public readonly record struct Money
{
    /// <summary>
    /// Both checks run on every construction; default(Money) skips them and holds a null
    /// CurrencyCode.
    /// </summary>
    public Money(decimal amount, string currencyCode)
    {
        if (string.IsNullOrWhiteSpace(currencyCode))
        {
            throw new ArgumentException("Currency code is required.", nameof(currencyCode));
        }

        // Normalizing first makes " usd " and "USD" produce equal Money values, since record
        // equality compares CurrencyCode as a string.
        var normalizedCurrencyCode = currencyCode.Trim().ToUpperInvariant();
        // Length is the only check made after normalizing; the letters themselves are not checked.
        if (normalizedCurrencyCode.Length != 3)
        {
            throw new ArgumentException("Currency code must be a three-letter ISO code.", nameof(currencyCode));
        }

        Amount = amount;
        CurrencyCode = normalizedCurrencyCode;
    }

    /// <summary>
    /// Gets the amount value.
    /// </summary>
    public decimal Amount { get; }

    /// <summary>
    /// Gets the currency code value.
    /// </summary>
    public string CurrencyCode { get; }

    /// <summary>
    /// Executes the zero operation.
    /// </summary>
    /// <param name="currencyCode">The currency Code.</param>
    /// <returns>The zero result.</returns>
    public static Money Zero(string currencyCode) => new(0m, currencyCode);

    /// <summary>
    /// Returns the string representation of this Jalsavo value.
    /// </summary>
    /// <returns>The string representation.</returns>
    public override string ToString() => $"{Amount:0.00} {CurrencyCode}";
}
