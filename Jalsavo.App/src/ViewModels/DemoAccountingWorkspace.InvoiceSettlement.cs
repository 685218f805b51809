/*
 * Adds a private, immutable pair of decimal amounts, paid and due, to the partial
 * DemoAccountingWorkspace class, so it is visible only inside that class's partial files.
 */
using Jalsavo.Application.Artifacts;
using Jalsavo.Application.Contacts;
using Jalsavo.Application.Covenants;
using Jalsavo.Application.Entities;
using Jalsavo.Application.Import;
using Jalsavo.Application.Counterparties;
using Jalsavo.Application.FinancialInstruments;
using Jalsavo.Application.Institutions;
using Jalsavo.Application.Locations;
using Jalsavo.Application.LedgerMappings;
using Jalsavo.Application.Organizations;
using Jalsavo.Application.Periods;
using Jalsavo.Application.Persons;
using Jalsavo.Application.Proofs;
using Jalsavo.Application.Reporting;
using Jalsavo.Application.TaxProfiles;
using Jalsavo.Application.TaxRules;
using Jalsavo.Contracts.Models;
using Jalsavo.Domain.Artifacts;
using Jalsavo.Domain.Contacts;
using Jalsavo.Domain.Covenants;
using Jalsavo.Domain.Entities;
using Jalsavo.Domain.Counterparties;
using Jalsavo.Domain.FinancialInstruments;
using Jalsavo.Domain.Institutions;
using Jalsavo.Domain.Locations;
using Jalsavo.Domain.LedgerMappings;
using Jalsavo.Domain.Organizations;
using Jalsavo.Domain.Periods;
using Jalsavo.Domain.Persons;
using Jalsavo.Domain.Proofs;
using Jalsavo.Domain.Reporting;
using Jalsavo.Domain.TaxProfiles;
using Jalsavo.Domain.TaxRules;
using Jalsavo.Integration.GardeVo;
using Jalsavo.Persistence.Sqlite;

namespace Jalsavo.App.ViewModels;

public static partial class DemoAccountingWorkspace
{
    /// <summary>
    /// As a positional record, it compares by value and deconstructs as (paid, due), so two
    /// projections with equal amounts count as equal. Neither amount is checked here. A negative
    /// value, or AmountPaid larger than AmountDue, is stored exactly as given.
    /// </summary>
    private sealed record InvoiceSettlementProjection(decimal AmountPaid, decimal AmountDue);
}
