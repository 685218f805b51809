/*
 * Registers workspace sections under string keys in a caller-supplied dictionary. It first lets
 * SyncWorkspaceFactory add its sections, then adds a read-only "Source reports" section for
 * evidence.
 */
using System.Collections.ObjectModel;

namespace Jalsavo.App.ViewModels;

public static class WorkspaceRouteFactory
{
    public static void EnsureSections(IDictionary<string, WorkspaceSectionViewModel> sections)
    {
        SyncWorkspaceFactory.EnsureSections(sections);

        // TryAdd keeps any section already stored under this key, so an entry registered earlier
        // wins and repeated calls change nothing. A new section starts with empty collections and
        // Unspecified harness, row and bulk kinds.
        sections.TryAdd(
            "Evidence:Source reports",
            new WorkspaceSectionViewModel(
                "Source reports",
                "Saved Xero reports",
                "Immutable captured provider reports.",
                string.Empty,
                new ObservableCollection<StatusCardViewModel>(),
                new ObservableCollection<WorkItemRowViewModel>(),
                new ObservableCollection<DetailMetricViewModel>(),
                new ObservableCollection<InspectorEventViewModel>(),
                "Evidence",
                "Evidence:Source reports",
                WorkspaceHarnessKind.Unspecified,
                OperationsRailHarnessKind.Unspecified,
                ListHarnessKind.Unspecified,
                RowOpenBehaviorKind.Unspecified,
                "",
                BulkActionModelKind.Unspecified));
    }
}
