/*
 * The main window's code-behind connects a MainWindowViewModel to the desktop. When such a view
 * model becomes the DataContext, its file and folder picker hooks are pointed at the platform
 * StorageProvider. Pointer and key input on navigation controls is forwarded to view model
 * commands, and three drag splitters are driven through shared drag state: a press records which
 * splitter, the pointer X and the starting width, each move sets the matching view model width
 * from that start, and release clears the state. Pickers return a local path, or null when the
 * platform lacks a dialog or the user cancels.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Jalsavo.App.Services;
using Jalsavo.App.ViewModels;
using Jalsavo.Persistence.Sqlite;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Jalsavo.Integration.GardeVo;
using Jalsavo.Integration.Xero;
using Jalsavo.Import;
using Avalonia.Interactivity;

namespace Jalsavo.App.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Which splitter is being dragged; None means no drag is active, and MoveWorkspaceSplitter
        /// ignores pointer moves while it holds that value.
        /// </summary>
        private WorkspaceSplitterKind _activeWorkspaceSplitter;
        /// <summary>
        /// Pointer X in window coordinates at the press. Each move measures its offset from here
        /// rather than from the previous move, so it sets an absolute width.
        /// </summary>
        private double _splitterStartX;
        /// <summary>
        /// The width that was current at the press, to which each move's offset is applied.
        /// </summary>
        private double _splitterStartWidth;

        public MainWindow()
        {
            InitializeComponent();
            // The view model can be assigned after construction, so the hooks are wired on every
            // DataContext change. A context of any other type leaves them untouched.
            DataContextChanged += (_, _) => WireDesktopFileServices();
            SizeChanged += (_, _) => UpdateInvoiceListLayoutMode();
            // Enter anywhere in the window closes an open navigation submenu overlay.
            KeyDown += OnMainWindowKeyDown;
        }

        internal void FocusWorkspaceSearch()
        {
            WorkspaceSearchBox.Focus();
            // Selecting all after focusing lets typing replace the existing query.
            WorkspaceSearchBox.SelectAll();
        }

        /// <summary>
        /// Each hook is assigned with = rather than added, so repeated DataContext changes replace
        /// the delegates instead of stacking them.
        /// </summary>
        private void WireDesktopFileServices()
        {
            if (DataContext is not MainWindowViewModel viewModel)
            {
                return;
            }

            viewModel.SaveRenderedInvoiceFileHandlerAsync = SaveRenderedInvoiceFileAsync;
            viewModel.OpenCompanyFilePickerHandlerAsync = OpenCompanyFileAsync;
            viewModel.OpenGardeVoBackupPickerHandlerAsync = OpenGardeVoBackupAsync;
            viewModel.OpenGardeVoImportSourcePickerHandlerAsync = OpenGardeVoImportSourceAsync;
            // The lambda captures this view model so the bridge dialog reads that instance's
            // company file location.
            viewModel.OpenGardeVoBridgeConnectionHandlerAsync = () => OpenGardeVoBridgeConnectionAsync(viewModel);
            viewModel.OpenCompanyLogoPickerHandlerAsync = OpenCompanyLogoAsync;
            viewModel.SaveCompanyFilePickerHandlerAsync = SaveCompanyFileAsync;
            // Dashboard and write-off exports share SaveExportAsync and differ only in the dialog
            // title.
            viewModel.SaveDashboardExportPickerHandlerAsync = name => SaveExportAsync("Save dashboard export", name);
            viewModel.OpenDashboardLogsFolderHandler = TryOpenPath;
            viewModel.SaveWriteOffCsvPickerHandlerAsync = name => SaveExportAsync("Export Write-offs", name);
            // Layout values are pushed at once, since SizeChanged may not fire again after a new
            // view model is attached.
            UpdateInvoiceListLayoutMode();
        }

        private void UpdateInvoiceListLayoutMode()
        {
            if (DataContext is MainWindowViewModel viewModel)
            {
                // The comparison is strict: a width of 1440 gives the compact layout, while
                // exactly 1500 does not.
                viewModel.IsCompactInvoiceListLayout = Bounds.Width < 1500d;
                viewModel.ShellAvailableWidth = Bounds.Width;
            }
        }

        private void OnNavigationSubItemClick(object? sender, RoutedEventArgs e)
        {
            // The sub item comes from the clicked button's own DataContext. The event is marked
            // handled only when the command ran; otherwise it keeps bubbling.
            if (sender is Button { DataContext: NavigationSubItemViewModel item } &&
                DataContext is MainWindowViewModel viewModel &&
                viewModel.SelectNavigationSubItemCommand.CanExecute(item))
            {
                viewModel.SelectNavigationSubItemCommand.Execute(item);
                e.Handled = true;
            }
        }

        private void OnRecentCompanyDoubleTapped(object? sender, TappedEventArgs e)
        {
            // A double tap on a recent company opens it through the same command, subject to its
            // CanExecute.
            if (DataContext is MainWindowViewModel viewModel &&
                viewModel.OpenSelectedCompanyFileCommand.CanExecute(null))
            {
                viewModel.OpenSelectedCompanyFileCommand.Execute(null);
                e.Handled = true;
            }
        }

        private void OnThemeColourHexGotFocus(object? sender, GotFocusEventArgs e)
        {
            // Focus shows the flyout attached to the hex field itself.
            if (sender is Control control)
            {
                Avalonia.Controls.Primitives.FlyoutBase.ShowAttachedFlyout(control);
            }
        }

        private void OnThemeColourHexTapped(object? sender, TappedEventArgs e)
        {
            if (sender is Control control)
            {
                // Tapping shows the same flyout and marks the tap handled so it stops bubbling.
                Avalonia.Controls.Primitives.FlyoutBase.ShowAttachedFlyout(control);
                e.Handled = true;
            }
        }

        private void OnNavigationItemPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // The navigation item is taken from the pressed control's DataContext, and the press
            // is consumed only if the command could run.
            if (sender is Control { DataContext: NavigationItemViewModel item } &&
                DataContext is MainWindowViewModel viewModel &&
                viewModel.ActivateNavigationItemCommand.CanExecute(item))
            {
                viewModel.ActivateNavigationItemCommand.Execute(item);
                e.Handled = true;
            }
        }

        private void OnNavigationSubmenuBackdropPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // A press on the backdrop closes the submenu overlay when the command allows it.
            if (DataContext is MainWindowViewModel viewModel &&
                viewModel.CloseNavigationSubmenuOverlayCommand.CanExecute(null))
            {
                viewModel.CloseNavigationSubmenuOverlayCommand.Execute(null);
                e.Handled = true;
            }
        }

        private void OnNavigationSubmenuPanelPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Presses inside the submenu panel are marked handled so they stop bubbling to
            // ancestor handlers.
            e.Handled = true;
        }

        private void OnNavigationSubmenuKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter is marked handled here, so the window-level KeyDown handler, which was
                // subscribed without handled events, does not run the same close a second time.
                CloseNavigationOverlayFromInput();
                e.Handled = true;
            }
        }

        private void OnMainWindowKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter is left unhandled here, so other listeners still receive it.
                CloseNavigationOverlayFromInput();
            }
        }

        /// <summary>
        /// This close is shared by both Enter handlers. It does nothing when there is no view model
        /// or the command reports it cannot run.
        /// </summary>
        private void CloseNavigationOverlayFromInput()
        {
            if (DataContext is MainWindowViewModel viewModel &&
                viewModel.CloseNavigationSubmenuOverlayCommand.CanExecute(null))
            {
                viewModel.CloseNavigationSubmenuOverlayCommand.Execute(null);
            }
        }

        private void OnNavigationPanelSplitterPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (DataContext is not MainWindowViewModel viewModel)
            {
                return;
            }

            // Each splitter press passes the width it controls as the drag's starting width.
            BeginWorkspaceSplitter(sender, e, WorkspaceSplitterKind.WorkspaceRail, viewModel.WorkspaceNavigationRailWidth);
        }

        private void OnNavigationPanelSplitterPointerMoved(object? sender, PointerEventArgs e)
        {
            MoveWorkspaceSplitter(e);
        }

        private void OnSelectorPaneSplitterPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (DataContext is not MainWindowViewModel viewModel)
            {
                return;
            }

            BeginWorkspaceSplitter(sender, e, WorkspaceSplitterKind.Selector, viewModel.SelectorPaneWidth);
        }

        private void OnSelectorPaneSplitterPointerMoved(object? sender, PointerEventArgs e)
        {
            MoveWorkspaceSplitter(e);
        }

        private void OnContextRailSplitterPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (DataContext is not MainWindowViewModel viewModel)
            {
                return;
            }

            BeginWorkspaceSplitter(sender, e, WorkspaceSplitterKind.ContextRail, viewModel.ContextRailWidth);
        }

        private void OnContextRailSplitterPointerMoved(object? sender, PointerEventArgs e)
        {
            MoveWorkspaceSplitter(e);
        }

        /// <summary>
        /// One release handler serves all three splitters. Resetting the kind stops further moves
        /// from resizing, and releasing the capture returns pointer events to whatever lies under
        /// the pointer.
        /// </summary>
        private void OnWorkspaceSplitterPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            _activeWorkspaceSplitter = WorkspaceSplitterKind.None;
            e.Pointer.Capture(null);
            e.Handled = true;
        }

        private void BeginWorkspaceSplitter(
            object? sender,
            PointerPressedEventArgs e,
            WorkspaceSplitterKind kind,
            double currentWidth)
        {
            // A sender that is not a Control leaves the previous drag state unchanged.
            if (sender is not Control control)
            {
                return;
            }

            _activeWorkspaceSplitter = kind;
            // Position is measured against the window, not the splitter, because the splitter
            // itself shifts as the widths change during the drag.
            _splitterStartX = e.GetPosition(this).X;
            _splitterStartWidth = currentWidth;
            // Capturing the pointer keeps move events arriving at the splitter even when the
            // pointer leaves its narrow hit area.
            e.Pointer.Capture(control);
            e.Handled = true;
        }

        private void MoveWorkspaceSplitter(PointerEventArgs e)
        {
            if (_activeWorkspaceSplitter == WorkspaceSplitterKind.None ||
                DataContext is not MainWindowViewModel viewModel)
            {
                return;
            }

            // Example: press at X 400 with width 260, then move to 430, giving a delta of 30. The
            // rail and selector become 290, and the context rail becomes 230 because it subtracts
            // the delta, so dragging right narrows it.
            var delta = e.GetPosition(this).X - _splitterStartX;
            switch (_activeWorkspaceSplitter)
            {
                case WorkspaceSplitterKind.WorkspaceRail:
                    viewModel.WorkspaceNavigationRailWidth = _splitterStartWidth + delta;
                    break;
                case WorkspaceSplitterKind.Selector:
                    viewModel.SelectorPaneWidth = _splitterStartWidth + delta;
                    break;
                case WorkspaceSplitterKind.ContextRail:
                    viewModel.ContextRailWidth = _splitterStartWidth - delta;
                    break;
            }

            e.Handled = true;
        }

        /// <summary>
        /// Returns null when the platform cannot open files, when the picker is cancelled, or when
        /// the chosen item has no local path.
        /// </summary>
        private async Task<string?> OpenCompanyFileAsync()
        {
            if (!StorageProvider.CanOpen)
            {
                return null;
            }

            // SaveCompanyFileAsync builds the same company file type, so changes to patterns or
            // identifiers belong in both places.
            var fileType = new FilePickerFileType("Jalsavo company file")
            {
                Patterns = ["*.jalsavo"],
                MimeTypes = ["application/vnd.jalsavo.company"],
                AppleUniformTypeIdentifiers = ["com.gardevo.jalsavo.company"]
            };

            // The picker starts in the default company files folder, which is created if it is
            // missing.
            var defaultFolder = await TryGetCompanyFilesFolderAsync();
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Open Jalsavo Company File",
                AllowMultiple = false,
                FileTypeFilter = [fileType],
                SuggestedStartLocation = defaultFolder
            });

            return files.FirstOrDefault()?.TryGetLocalPath();
        }

        private async Task<string?> OpenGardeVoImportSourceAsync(GardeVoImportSourceKind sourceKind)
        {
            // Only the two named kinds get dedicated pickers. Every other kind falls through to
            // the combined backup or datapack picker.
            return sourceKind switch
            {
                GardeVoImportSourceKind.SingleSnapshot => await OpenGardeVoSnapshotBackupAsync(),
                GardeVoImportSourceKind.SyntheticBackup => await OpenJalsavoSyntheticBackupAsync(),
                _ => await OpenGardeVoBackupAsync()
            };
        }

        private async Task<string?> OpenGardeVoSnapshotBackupAsync()
        {
            if (!StorageProvider.CanOpen)
            {
                return null;
            }

            var fileType = new FilePickerFileType("GardeVo XML snapshot")
            {
                Patterns = ["*.xml"],
                MimeTypes = ["application/xml", "text/xml"],
                AppleUniformTypeIdentifiers = ["public.xml"]
            };

            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Import Individual GardeVo Snapshot",
                AllowMultiple = false,
                FileTypeFilter = [fileType]
            });

            return files.FirstOrDefault()?.TryGetLocalPath();
        }

        /// <summary>
        /// A synthetic backup is chosen as a folder rather than a file, so only a folder picker is
        /// shown.
        /// </summary>
        private async Task<string?> OpenJalsavoSyntheticBackupAsync()
        {
            if (!StorageProvider.CanOpen)
            {
                return null;
            }

            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Import Full Jalsavo Synthetic Backup Folder",
                AllowMultiple = false
            });

            return folders.FirstOrDefault()?.TryGetLocalPath();
        }

        private async Task<string?> OpenGardeVoBackupAsync()
        {
            if (!StorageProvider.CanOpen)
            {
                return null;
            }

            var fileType = new FilePickerFileType("GardeVo XML backup or Jalsavo datapack")
            {
                Patterns = ["*.xml", "*.json"],
                MimeTypes = ["application/xml", "text/xml", "application/json"],
                AppleUniformTypeIdentifiers = ["public.xml", "public.json"]
            };

            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Import GardeVo Backup or Jalsavo Datapack",
                AllowMultiple = false,
                FileTypeFilter = [fileType]
            });

            // If the file picker is cancelled or yields no local path, a folder picker follows, so
            // a datapack can be a single JSON file or a folder. Cancelling both returns null.
            var selectedPath = files.FirstOrDefault()?.TryGetLocalPath();
            if (!string.IsNullOrWhiteSpace(selectedPath))
            {
                return selectedPath;
            }

            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Select Jalsavo Datapack Folder",
                AllowMultiple = false
            });

            return folders.FirstOrDefault()?.TryGetLocalPath();
        }

        private async Task<string?> OpenCompanyLogoAsync()
        {
            if (!StorageProvider.CanOpen)
            {
                return null;
            }

            // Only PNG, JPEG and SVG logos are offered.
            var fileType = new FilePickerFileType("Company logo")
            {
                Patterns = ["*.png", "*.jpg", "*.jpeg", "*.svg"],
                MimeTypes = ["image/png", "image/jpeg", "image/svg+xml"],
                AppleUniformTypeIdentifiers = ["public.png", "public.jpeg", "public.svg-image"]
            };

            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Select Company Logo",
                AllowMultiple = false,
                FileTypeFilter = [fileType]
            });

            return files.FirstOrDefault()?.TryGetLocalPath();
        }

        /// <summary>
        /// The current company file is opened to read its GUID and source dialect for the dialog.
        /// After a successful import, the view model reopens the same path so it reloads the
        /// imported data.
        /// </summary>
        private async Task OpenGardeVoBridgeConnectionAsync(MainWindowViewModel viewModel)
        {
            var database = new LocalCompanyFileDatabase(viewModel.CompanyFileLocation);
            database.OpenExisting();
            var header = database.GetHeader();
            var imported = await ShowGardeVoBridgeConnectionDialogAsync(viewModel.CompanyFileName, viewModel.CompanyFileLocation, header.CompanyGuid, header.SourceDialect);
            if (imported)
            {
                viewModel.OpenCompanyFileAtPath(viewModel.CompanyFileLocation, false);
            }
        }

        internal async Task CreateCompanyFromGardeVoAsync(MainWindowViewModel viewModel)
        {
            // The file name suggested to the save picker is then passed through
            // CompanyFilePickerNaming, and the resulting path comes back normalized.
            var path = await SaveCompanyFileAsync("new-jalsavo-company.jalsavo");
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            // The save dialog may have confirmed an overwrite, but an existing file is refused
            // here so that a new database is never created over an existing company.
            if (File.Exists(path))
            {
                viewModel.StartScreenStatus = "Choose a new file name for the GardeVo company. Existing company files are never overwritten.";
                return;
            }

            var fileName = Path.GetFileNameWithoutExtension(path);
            var database = new LocalCompanyFileDatabase(path);
            // A blank file name falls back to "New company" for the first argument and, for the
            // second, to "company-" followed by a 32-digit hex GUID (the N format). The remaining
            // arguments are fixed for every company created this way.
            database.OpenOrCreate(
                string.IsNullOrWhiteSpace(fileName) ? "New company" : fileName,
                string.IsNullOrWhiteSpace(fileName) ? $"company-{Guid.NewGuid():N}" : fileName,
                "AU",
                "AUD",
                7,
                "AU-GST");
            var header = database.GetHeader();
            var imported = await ShowGardeVoBridgeConnectionDialogAsync(fileName, path, header.CompanyGuid, header.SourceDialect);
            if (imported)
            {
                viewModel.OpenCompanyFileAtPath(path, false);
            }
            else
            {
                // The dialog did not import, so the just-created file is removed. Only IOException
                // is caught, in which case the file stays and its path is reported; other
                // exceptions propagate.
                try
                {
                    File.Delete(path);
                }
                catch (IOException)
                {
                    viewModel.StartScreenStatus = $"GardeVo setup was cancelled. The empty file remains at {path}.";
                }
            }
        }

        private async Task<string?> SaveCompanyFileAsync(string suggestedFileName)
        {
            if (!StorageProvider.CanSave)
            {
                return null;
            }

            var fileType = new FilePickerFileType("Jalsavo company file")
            {
                Patterns = ["*.jalsavo"],
                MimeTypes = ["application/vnd.jalsavo.company"],
                AppleUniformTypeIdentifiers = ["com.gardevo.jalsavo.company"]
            };

            var defaultFolder = await TryGetCompanyFilesFolderAsync();
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Create Jalsavo Company File",
                SuggestedFileName = CompanyFilePickerNaming.SuggestedNameWithoutExtension(suggestedFileName),
                DefaultExtension = "jalsavo",
                FileTypeChoices = [fileType],
                SuggestedFileType = fileType,
                SuggestedStartLocation = defaultFolder,
                ShowOverwritePrompt = true
            });

            var selectedPath = file?.TryGetLocalPath();
            // A cancelled or non-local choice gives null, and any other path goes through
            // NormalizeSelectedPath before it is returned.
            return string.IsNullOrWhiteSpace(selectedPath) ? null : CompanyFilePickerNaming.NormalizeSelectedPath(selectedPath);
        }

        private async Task<string?> SaveExportAsync(string title, string suggestedFileName)
        {
            // The default extension comes from the suggested name: "writeoffs.csv" gives "csv",
            // and a name without an extension gives an empty one. With no save support, the method
            // returns null without showing a dialog.
            var file = StorageProvider.CanSave
                ? await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = title,
                    SuggestedFileName = suggestedFileName,
                    DefaultExtension = Path.GetExtension(suggestedFileName).TrimStart('.'),
                    ShowOverwritePrompt = true
                })
                : null;
            return file?.TryGetLocalPath();
        }

        private async Task<RenderedInvoiceFileResult> SaveRenderedInvoiceFileAsync(RenderedInvoiceFileRequest request)
        {
            if (!StorageProvider.CanSave)
            {
                // When there is no save dialog or the dialog is cancelled, the method returns a
                // result instead of throwing. The final argument is true only in the cancelled
                // case.
                return new RenderedInvoiceFileResult(
                    false,
                    false,
                    null,
                    "This platform does not expose a save dialog.",
                    false);
            }

            // The file type and patterns come entirely from the request, so the caller decides the
            // format and extension.
            var fileType = new FilePickerFileType(request.FileTypeName)
            {
                Patterns = request.Patterns,
                MimeTypes = request.MimeTypes,
                AppleUniformTypeIdentifiers = request.AppleUniformTypeIdentifiers
            };

            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = $"Save {request.FileTypeName}",
                SuggestedFileName = request.SuggestedFileName,
                DefaultExtension = request.Extension,
                FileTypeChoices = [fileType],
                SuggestedFileType = fileType,
                ShowOverwritePrompt = true
            });

            if (file is null)
            {
                return new RenderedInvoiceFileResult(false, false, null, "The save dialog was cancelled.", true);
            }

            await using (var stream = await file.OpenWriteAsync())
            {
                // Truncating first ensures that overwriting a longer existing file leaves no stale
                // trailing bytes. The await using block disposes the stream before any attempt to
                // open the file.
                stream.SetLength(0);
                await stream.WriteAsync(request.Bytes);
            }

            var localPath = file.TryGetLocalPath();
            // The file is opened only when it has a local path. Otherwise its storage name is
            // reported and the result says the file could not be opened.
            var opened = !string.IsNullOrWhiteSpace(localPath) && TryOpenPath(localPath);
            return new RenderedInvoiceFileResult(
                true,
                opened,
                localPath ?? file.Name,
                opened ? "The file was opened after saving." : "The file was saved, but Jalsavo could not open it automatically.",
                false);
        }

        private async Task<IStorageFolder?> TryGetCompanyFilesFolderAsync()
        {
            // The default folder is the directory part of the default path for a company named
            // "company". If there is no directory part, the method returns null and the picker
            // chooses its own start location.
            var folder = Path.GetDirectoryName(LocalCompanyFileDatabase.DefaultCompanyFilePath("company"));
            if (string.IsNullOrWhiteSpace(folder))
            {
                return null;
            }

            // The folder is created first, so that the storage provider can resolve it to a folder
            // object.
            Directory.CreateDirectory(folder);
            return await StorageProvider.TryGetFolderFromPathAsync(folder);
        }
    }
}
