/*
 * Drives the main window view model through the demo company in headless Avalonia tests. The tests
 * browse and edit contacts, items, projects, fixed assets and reference details, and check that
 * local edits survive closing and reopening the company file. Each test opens the demo company
 * into a file in its own temporary folder through OpenDemo. Some also show a real view in a
 * window, so that bindings and visible text are exercised. The constructor sets the same company
 * key the persistence tests use, and several tests also open the file with
 * LocalCompanyFileDatabase to check what sync would read.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Jalsavo.App.ViewModels;
using Jalsavo.App.Views;
using Jalsavo.Application.Sync;
using Jalsavo.Persistence.Sqlite;
using Jalsavo.Tests.Persistence;
using Microsoft.Data.Sqlite;

namespace Jalsavo.Tests.Records;

public sealed class RecordsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("jalsavo-records-").FullName;

    public RecordsTests() => Environment.SetEnvironmentVariable("JALSAVO_COMPANY_FILE_KEY", CompanyFileTests.Key);

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, so the pools are cleared
        // before the folder is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }

    private string Demo => Path.Combine(_folder, "demo.jalsavo");

    private MainWindowViewModel OpenDemo()
    {
        // Both paths passed in point into the test folder, so the demo company is written there.
        var viewModel = new MainWindowViewModel(Path.Combine(_folder, "recent.txt"), Demo);
        viewModel.OpenDemoCompanyCommand.Execute(null);
        return viewModel;
    }

    [AvaloniaFact]
    public void J12_ContactsBrowseByPresetAndTabAndOpenADetail()
    {
        var viewModel = OpenDemo();
        var contacts = viewModel.ContactWorkspace;
        // Showing a real ContactWorkspaceView binds the workspace to a live view before the
        // section is selected.
        new Window { Content = new ContactWorkspaceView { DataContext = contacts } }.Show();
        viewModel.SetCurrentSection("Contacts:All Contacts");
        Assert.True(contacts.IsVisible);
        // The full count bounds the Suppliers filter: it must match at least one contact but not
        // all of them.
        var all = viewModel.GetSectionRows("Contacts:All Contacts").Count;

        contacts.SelectFilterCommand.Execute("Suppliers");
        Assert.Equal("Contacts:Suppliers", viewModel.CurrentSectionKey);
        Assert.InRange(viewModel.GetSectionRows(viewModel.CurrentSectionKey).Count, 1, all - 1);
        contacts.SelectFilterCommand.Execute("Archived");
        Assert.Equal("Contacts:Archived Contacts", viewModel.CurrentSectionKey);

        // Switching to the Addresses tab hides the Summary content.
        contacts.SelectTabCommand.Execute(contacts.Tabs.Single(tab => tab.Name == "Addresses"));
        Assert.True(contacts.IsAddressesVisible);
        Assert.False(contacts.IsSummaryVisible);

        // Returns to all contacts before opening the first row on the current page.
        contacts.SelectFilterCommand.Execute("All contacts");
        var row = viewModel.CurrentSectionPageRows[0];
        viewModel.OpenContactCommand.Execute(row);
        Assert.True(viewModel.IsContactDetailModalOpen);
        Assert.Equal(row.Name, viewModel.ContactOverlayDisplayName);
        Assert.NotNull(viewModel.SelectedContactSourceDocument);
    }

    [AvaloniaFact]
    public void J12_ALocalContactIsCreatedUpdatedAndKeptWithItsAuditEvents()
    {
        var viewModel = OpenDemo();
        viewModel.SetCurrentSection("Contacts:All Contacts");

        viewModel.NewContactCommand.Execute(null);
        // Saving a new contact with no name is refused with a validation message and nothing is
        // stored.
        viewModel.SaveContactCommand.Execute(null);
        Assert.Equal("Contact display name is required.", viewModel.ContactValidationStatus);

        viewModel.ContactOverlayDisplayName = "Ann Lee";
        viewModel.ContactOverlayEmail = "ann@example.test";
        viewModel.SaveContactCommand.Execute(null);
        // The saved contact appears in All Contacts straight away, before any reopen.
        var row = viewModel.GetSectionRows("Contacts:All Contacts").Single(item => item.Name == "Ann Lee");
        viewModel.OpenContactCommand.Execute(row);
        viewModel.EditContactCommand.Execute(null);
        viewModel.ContactOverlayDisplayName = "Ann Smith";
        viewModel.SaveContactCommand.Execute(null);

        // Closing and reopening the file shows that the edit was stored, not just held in the view
        // model.
        viewModel.CloseCompanyCommand.Execute(null);
        Assert.True(viewModel.OpenCompanyFileAtPath(Demo, true));
        viewModel.SetCurrentSection("Contacts:Customers");
        // After the reopen, the renamed contact is listed once under Customers.
        row = Assert.Single(viewModel.GetSectionRows("Contacts:Customers"), item => item.Name == "Ann Smith");
        viewModel.OpenContactCommand.Execute(row);
        Assert.Equal("ann@example.test", viewModel.ContactOverlayEmail);
        // Activity is listed newest first, so the update comes before the creation.
        Assert.Equal(["ContactUpdated", "ContactCreated"], viewModel.ContactActivityRows.Select(item => item.Category));
        // Sync publishes the company's local contacts, found under the company file's own id.
        var database = new LocalCompanyFileDatabase(Demo);
        Assert.Contains(database.LoadLocalContactPublishingCandidates(database.GetHeader().CompanyGuid), item => item.DisplayName == "Ann Smith");
    }

    /// <summary>
    /// Selects All Contacts and returns the demo's Bellbird Dental Studio row. Single fails if the
    /// demo data holds none or several.
    /// </summary>
    private WorkItemRowViewModel Bellbird(MainWindowViewModel viewModel)
    {
        viewModel.SetCurrentSection("Contacts:All Contacts");
        return viewModel.GetSectionRows("Contacts:All Contacts").Single(row => row.Name == "Bellbird Dental Studio");
    }

    [AvaloniaFact]
    public void J12_ANewContactShowsNoneOfThePreviousContactsFigures()
    {
        var viewModel = OpenDemo();
        viewModel.OpenContactCommand.Execute(Bellbird(viewModel));
        // Bellbird carries receivables in the demo data, which gives a non-empty figure to clear.
        Assert.Equal("1,640.00", viewModel.ContactReceivablesAmountDisplay);

        // Starting a new contact must reset both figures to "-" rather than keep Bellbird's.
        viewModel.NewContactCommand.Execute(null);
        Assert.Equal(("-", "-"), (viewModel.ContactReceivablesAmountDisplay, viewModel.ContactPayablesAmountDisplay));
    }

    [AvaloniaFact]
    public void J12_AContactsDocumentsTabListsItsDocuments()
    {
        var viewModel = OpenDemo();
        var contacts = viewModel.ContactWorkspace;
        var view = new ContactWorkspaceView { DataContext = contacts };
        var window = new Window { Content = view };
        window.Show();
        viewModel.OpenContactCommand.Execute(Bellbird(viewModel));

        contacts.SelectTabCommand.Execute(contacts.Tabs.Single(tab => tab.Name == "Documents"));
        // UpdateLayout applies the tab switch to the visual tree before its text blocks are read.
        window.UpdateLayout();
        // Only effectively visible text blocks count, so text in hidden tabs cannot satisfy the
        // checks.
        var shown = view.GetVisualDescendants().OfType<TextBlock>().Where(text => text.IsEffectivelyVisible).Select(text => text.Text ?? string.Empty).ToArray();
        Assert.Contains(shown, text => text.StartsWith("INV-0002", StringComparison.Ordinal));
        Assert.Contains("No purchase bills.", shown);
    }

    [AvaloniaFact]
    public void J12_ASavedContactNameAndItemPriceShowInTheirListsAtOnce()
    {
        var viewModel = OpenDemo();
        var contact = Bellbird(viewModel);
        viewModel.OpenContactCommand.Execute(contact);
        viewModel.ContactOverlayDisplayName = "Bellbird Dental Group";
        viewModel.SaveContactCommand.Execute(null);
        // The row in the current list shows the new name right after saving, without a reload.
        Assert.Equal("Bellbird Dental Group", viewModel.CurrentSectionPageRows.Single(row => row.Reference == contact.Reference).Name);

        viewModel.SetCurrentSection("Items:Products & Services");
        viewModel.OpenItemCommand.Execute(viewModel.GetSectionRows(viewModel.CurrentSectionKey).Single(row => row.DisplayReference == "DESK-LAMP"));
        viewModel.ItemOverlaySalesUnitPrice = "91.35";
        viewModel.SaveItemCommand.Execute(null);
        // The item list shows the sales price in its DueState column, formatted as $91.35.
        Assert.Equal("$91.35", viewModel.ItemWorkspace.PageRows.Single(row => row.DisplayReference == "DESK-LAMP").DueState);
    }

    [AvaloniaFact]
    public async Task J12_AContactsDocumentsTabListsTheInvoicesPostedForItBesideItsSourceOnes()
    {
        var viewModel = OpenDemo();
        viewModel.SetCurrentSection("Sales");
        viewModel.RunPrimaryActionCommand.Execute(null);
        viewModel.SelectedInvoiceCustomer = viewModel.InvoiceDraftCatalog.Customers.Single(customer => customer.Name == "Bellbird Dental Studio");
        (viewModel.DraftDescription, viewModel.DraftQuantity, viewModel.DraftUnitAmount) = ("Check-up", "1", "300");
        viewModel.AddInvoiceDraftLineCommand.Execute(null);
        await viewModel.PostInvoiceDraftCommand.ExecuteAsync(null);

        viewModel.OpenContactCommand.Execute(Bellbird(viewModel));
        // The sales documents display holds one document per line.
        var lines = viewModel.ContactDocumentsSalesDisplay.Split(Environment.NewLine);
        Assert.Contains(lines, line => line.StartsWith("INV-0002", StringComparison.Ordinal));
        // The posted local invoice INV-000001 is listed beside the demo's source invoice INV-0002.
        Assert.Contains(lines, line => line.StartsWith("INV-000001", StringComparison.Ordinal) && line.Contains("$330.00"));
    }

    [AvaloniaFact]
    public void J12_ALocalContactThatSyncPublishedIsListedOnlyByItsExportedRow()
    {
        var viewModel = OpenDemo();
        viewModel.SetCurrentSection("Contacts:All Contacts");
        viewModel.NewContactCommand.Execute(null);
        viewModel.ContactOverlayDisplayName = "Pelican Reef Chandlery";
        viewModel.SaveContactCommand.Execute(null);

        // Sync now queues the contact, the bridge creates it, and the source's next export holds it.
        var database = new LocalCompanyFileDatabase(Demo);
        var organisation = database.GetHeader().CompanyGuid;
        // Queues the new local contact as sync would.
        var operation = Assert.Single(new ProviderPublishingCandidateService(database, database).QueueEligibleContacts(organisation, Guid.NewGuid()));
        // Takes the XeroId of the first contact in the demo backup and uses it as the remote id
        // for the queued local contact.
        var exported = DemoAccountingWorkspace.LoadImportResultFromRawXml(DemoAccountingWorkspace.ReadDemoBackupRawXml(), "demo.xml", "records-test").Contacts[0].XeroId!.Value;
        // A confirmed mapping ties the local contact to that exported contact, so after the reopen
        // no LOCAL-CON- row should be listed.
        database.SaveProviderRemoteMapping(new ProviderRemoteMappingRecord(Guid.NewGuid(), organisation, operation.BindingId, "Contact", operation.LocalEntityId,
            operation.RecordAuthority, "XB", "tenant", exported.ToString("D"), "1", RemoteMappingState.Confirmed, DateTime.UtcNow, DateTime.UtcNow));
        viewModel.CloseCompanyCommand.Execute(null);
        Assert.True(viewModel.OpenCompanyFileAtPath(Demo, true));
        viewModel.SetCurrentSection("Contacts:All Contacts");

        Assert.DoesNotContain(viewModel.GetSectionRows("Contacts:All Contacts"), row => row.Reference.StartsWith("LOCAL-CON-", StringComparison.Ordinal));
    }

    [AvaloniaFact]
    public void J13_ItemsFilterOpenATransactionAndKeepAnEdit()
    {
        var viewModel = OpenDemo();
        var items = viewModel.ItemWorkspace;
        new Window { Content = new ItemWorkspaceView { DataContext = items } }.Show();
        viewModel.SetCurrentSection("Items:Products & Services");
        Assert.True(items.IsVisible);
        var all = viewModel.GetSectionRows(viewModel.CurrentSectionKey).ToList();

        // Bought items keeps only rows whose LocalOperationalStatus is "Yes", fewer than the whole
        // list. "All items" restores the full count.
        items.ScopeFilter = "Bought items";
        Assert.All(items.PageRows, row => Assert.Equal("Yes", row.LocalOperationalStatus));
        Assert.True(viewModel.GetSectionRows(viewModel.CurrentSectionKey).Count < all.Count);
        items.ScopeFilter = "All items";
        Assert.Equal(all.Count, viewModel.GetSectionRows(viewModel.CurrentSectionKey).Count);

        // Opens rows in turn until one has activity, which leaves that item open. First throws if
        // no item has any activity.
        var used = all.First(row => { viewModel.OpenItemCommand.Execute(row); return viewModel.ItemActivityRows.Count > 0; });
        new Window { Content = new ItemDetailWorkspaceView { DataContext = viewModel } }.Show();
        Assert.True(viewModel.IsItemDetailModalOpen);
        viewModel.ItemOverlayName = "Renamed item";
        viewModel.SaveItemCommand.Execute(null);
        var usage = viewModel.ItemActivityRows[0];
        // Opening a transaction from the item's activity closes the item modal and selects the
        // source row in its list.
        viewModel.OpenTransactionCommand.Execute(usage);
        Assert.False(viewModel.IsItemDetailModalOpen);
        Assert.Equal(usage.SourceReference, viewModel.SelectedWorkItemRow?.Reference);

        // Reopening the item shows the saved name.
        viewModel.OpenItemCommand.Execute(used);
        Assert.Equal("Renamed item", viewModel.ItemOverlayName);
    }

    [AvaloniaFact]
    public void J13_ItemsWithSavedOverlaysAreListedWithLocalOverlayAlsoAfterReopening()
    {
        var viewModel = OpenDemo();
        var items = viewModel.ItemWorkspace;
        viewModel.SetCurrentSection("Items:Products & Services");
        // The first two references in the list are edited, each with a sales price.
        var edited = viewModel.GetSectionRows(viewModel.CurrentSectionKey).Take(2).Select(row => row.Reference).ToArray();
        foreach (var reference in edited)
        {
            viewModel.OpenItemCommand.Execute(viewModel.GetSectionRows(viewModel.CurrentSectionKey).Single(row => row.Reference == reference));
            viewModel.ItemOverlaySalesUnitPrice = "99.00";
            viewModel.SaveItemCommand.Execute(null);
        }

        // "With local overlay" lists exactly the edited items, in their list order.
        items.LocalStateFilter = "With local overlay";
        Assert.Equal(edited, items.PageRows.Select(row => row.Reference));
        viewModel.CloseCompanyCommand.Execute(null);
        Assert.True(viewModel.OpenCompanyFileAtPath(Demo, true));
        viewModel.SetCurrentSection("Items:Products & Services");
        // After the reopen, the same ItemWorkspace keeps its filter, and each edited row counts
        // exactly one overlay.
        Assert.Equal(edited, items.PageRows.Select(row => row.Reference));
        Assert.All(items.PageRows, row => Assert.Equal(1, row.LocalOverlayCount));
        // "Source only" excludes every item that has an overlay.
        items.LocalStateFilter = "Source only";
        Assert.DoesNotContain(items.PageRows, row => edited.Contains(row.Reference));
    }

    [AvaloniaFact]
    public void J14_ProjectsAreCreatedAndFixedAssetsSearchAndPage()
    {
        var viewModel = OpenDemo();
        viewModel.SetCurrentSection("Projects:Projects");
        Assert.True(viewModel.ProjectWorkspace.IsVisible);
        viewModel.IsProjectEditMode = true;
        // Saving with no project name is refused with a status message.
        viewModel.SaveProjectCommand.Execute(null);
        Assert.Equal("Enter a project name.", viewModel.ProjectEditorStatus);
        viewModel.ProjectEditName = "Office fit-out";
        viewModel.ProjectEditCustomer = "Ann Lee";
        viewModel.SaveProjectCommand.Execute(null);
        Assert.Contains(viewModel.ProjectWorkspace.PageRows, row => row.Name == "Office fit-out");

        viewModel.SetCurrentSection("Fixed Assets:Asset Register");
        var assets = viewModel.FixedAssetWorkspace;
        Assert.True(assets.IsVisible);
        var first = assets.PageRows[0];
        // Searching by the first row's name keeps that row in the results.
        assets.SearchText = first.Name;
        Assert.Contains(first, assets.PageRows);
        assets.SearchText = "no such asset";
        Assert.Empty(assets.PageRows);
        // An empty search result still reports one page.
        Assert.Equal("Page 1 of 1", assets.PageContext);
    }

    [AvaloniaFact]
    public void J14_AnAssetWithoutDetailsStaysInTheRegisterWithItsEffectiveLife()
    {
        // Adds a second asset with no purchase or book details to the demo backup XML.
        var raw = DemoAccountingWorkspace.ReadDemoBackupRawXml().Replace("</FixedAssetSnapshots>",
            "<XeroFixedAssetSnapshot><Id>2</Id><AssetNumber>FA-0002</AssetNumber><AssetName>Delivery van</AssetName><DepreciationMethod>DiminishingValue</DepreciationMethod><EffectiveLifeYears>8</EffectiveLifeYears></XeroFixedAssetSnapshot></FixedAssetSnapshots>");

        // Builds the sections straight from the XML, without a view model or company file.
        var rows = DemoAccountingWorkspace.BuildSections(DemoAccountingWorkspace.LoadImportResultFromRawXml(raw, "assets.xml", "x"))["Fixed Assets:Asset Register"].Rows;

        Assert.Equal(["FA-0001", "FA-0002"], rows.Select(row => row.Reference));
        // With no other details, AmountDue shows the depreciation method and effective life.
        Assert.Equal("DiminishingValue 8 years", rows[1].AmountDue);
    }

    [AvaloniaFact]
    public void AReferenceDetailOpensAndCloses()
    {
        var viewModel = OpenDemo();
        new Window { Content = new ReferenceDetailWorkspaceView { DataContext = viewModel } }.Show();
        viewModel.SetCurrentSection("Ledger");
        var row = viewModel.CurrentSectionPageRows[0];

        // The reference detail keeps the exact row object it was opened with, and closing it
        // clears the open flag.
        viewModel.OpenReferenceDetailCommand.Execute(row);
        Assert.True(viewModel.IsReferenceDetailModalOpen);
        Assert.Same(row, viewModel.SelectedReferenceDetailRow);
        viewModel.CloseReferenceDetailCommand.Execute(null);
        Assert.False(viewModel.IsReferenceDetailModalOpen);
    }
}
