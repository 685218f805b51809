/*
 * Projects a locally created item into the invoice item options and the category list, either
 * inserting it or replacing its earlier projection.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Jalsavo.App.ViewModels;

internal static class LocalItemInvoiceProjectionService
{
    public static void Upsert(
        ItemSourceDocumentViewModel item,
        ObservableCollection<InvoiceItemOptionViewModel> invoiceItems,
        ObservableCollection<string> categories)
    {
        // Items whose reference lacks the LOCAL-ITEM- prefix, in any letter case, are left out
        // entirely.
        if (!item.Reference.StartsWith("LOCAL-ITEM-", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Matches on item code ignoring case and skipping placeholder options, so a code that
        // differs only in case replaces the earlier entry.
        var existing = invoiceItems.FirstOrDefault(option => !option.IsPlaceholder &&
            string.Equals(option.Code, item.Code, StringComparison.OrdinalIgnoreCase));
        var projected = new InvoiceItemOptionViewModel(
            item.Code,
            string.IsNullOrWhiteSpace(item.SalesDescription) ? item.Name : item.SalesDescription,
            item.SalesAccountCode,
            item.SalesTaxType,
            item.SalesUnitPrice,
            item.Category,
            IncludeInSalesLines: true,
            IncludeInPurchaseLines: false,
            PurchaseAccountCode: item.PurchaseAccountCode,
            PurchaseTaxType: item.PurchaseTaxType,
            PurchaseUnitPrice: item.PurchaseUnitPrice);

        if (existing is null)
        {
            invoiceItems.Add(projected);
        }
        else
        {
            // Replacing at the same index keeps the option's position in the list.
            invoiceItems[invoiceItems.IndexOf(existing)] = projected;
        }

        // Blank categories are skipped, and a category already present in another letter case
        // isn't added twice.
        if (!string.IsNullOrWhiteSpace(item.Category) &&
            !categories.Contains(item.Category, StringComparer.OrdinalIgnoreCase))
        {
            categories.Add(item.Category);
        }
    }
}
