/*
 * On macOS, installs a native menu bar for the main window whose items either run view-model
 * commands or act directly on the window or the focused TextBox. When running as the packaged
 * host, it also turns window closing into hiding, keeps the application alive until an explicit
 * shutdown, and shows the window again on activation, first opening a company file if one was
 * activated. A static flag shared by the shutdown and closing handlers lets a requested quit close
 * the window normally.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Platform.Storage;

namespace Jalsavo.App.Services;

// Supplies native macOS menu behaviour for the current Avalonia shell without
// duplicating command handlers. Standard editing items intentionally act on the
// focused control so users retain familiar native editing semantics.
internal static class MacDesktopIntegration
{
    /// <summary>
    /// Once a shutdown has been requested, the Closing handler stops turning closes into hides.
    /// </summary>
    private static bool _isQuitting;

    public static void Attach(
        Avalonia.Application application,
        IClassicDesktopStyleApplicationLifetime desktop,
        Views.MainWindow window)
    {
        // On other platforms nothing is attached, not even the menu.
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }

        NativeMenu.SetMenu(window, BuildWindowMenu(window));

        // Preserve the normal headless test lifetime. Only the packaged host has
        // the macOS reopen contract that this close-to-hide behaviour supports.
        if (!IsPackagedAppHost())
        {
            return;
        }

        // The lifetime then ends only on an explicit Shutdown call, not when the window closes,
        // matching the hide-on-close handler below.
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

        window.Closing += (_, args) =>
        {
            if (_isQuitting)
            {
                return;
            }

            // Cancelling the close keeps the window and its state alive; activation later brings
            // it back through ShowMainWindow.
            args.Cancel = true;
            window.Hide();
        };

        // Setting the flag here lets a requested shutdown close the window instead of hiding it.
        desktop.ShutdownRequested += (_, _) => _isQuitting = true;

        if (application.ApplicationLifetime is IActivatableLifetime activatable)
        {
            // Every activation shows the window; a file activation first passes its files to
            // OpenActivatedCompanyFile, so the window appears with the file loaded.
            activatable.Activated += (_, args) =>
            {
                if (args is FileActivatedEventArgs fileActivated)
                {
                    OpenActivatedCompanyFile(window, fileActivated);
                }

                ShowMainWindow(window);
            };
        }
    }

    private static NativeMenu BuildWindowMenu(Views.MainWindow window)
    {
        // Edit items act only on the focused TextBox and do nothing when focus is elsewhere;
        // gesture strings go through KeyGesture.Parse, where Meta stands for the Command key on
        // macOS.
        return
        [
            Submenu("File",
                CommandItem("New Company", window, vm => vm.OpenNewCompanySetupCommand, "Meta+N"),
                CommandItem("Open Company…", window, vm => vm.OpenCompanyFileCommand, "Meta+O"),
                RecentCompanyMenu(window),
                CommandItem("Import…", window, vm => vm.OpenImportSourceWizardCommand, "Meta+Shift+I"),
                new NativeMenuItemSeparator(),
                CommandItem("Close Company", window, vm => vm.CloseCompanyCommand),
                Item("Close Window", window.Close, "Meta+W")),
            Submenu("Edit",
                Item("Undo", () => FocusedTextBox(window)?.Undo(), "Meta+Z"),
                Item("Redo", () => FocusedTextBox(window)?.Redo(), "Meta+Shift+Z"),
                new NativeMenuItemSeparator(),
                Item("Cut", () => FocusedTextBox(window)?.Cut(), "Meta+X"),
                Item("Copy", () => FocusedTextBox(window)?.Copy(), "Meta+C"),
                Item("Paste", () => FocusedTextBox(window)?.Paste(), "Meta+V"),
                Item("Select All", () => FocusedTextBox(window)?.SelectAll(), "Meta+A"),
                new NativeMenuItemSeparator(),
                Item("Find…", window.FocusWorkspaceSearch, "Meta+F")),
            Submenu("View",
                CommandItem("Toggle Sidebar", window, vm => vm.ToggleDomainRailCollapsedCommand, "Meta+Control+S"),
                new NativeMenuItemSeparator(),
                Item("Enter Full Screen", () => ToggleFullScreen(window), "Meta+Control+F")),
            Submenu("Company",
                CommandItem("Edit Company Name…", window, vm => vm.OpenEditCompanyNameCommand),
                CommandItem("Delete Company…", window, vm => vm.RequestDeleteCompanyCommand),
                new NativeMenuItemSeparator(),
                CommandItem("Reset Local Demo Company", window, vm => vm.ResetLocalDemoCompanyCommand)),
            Submenu("Window",
                Item("Minimize", () => window.WindowState = WindowState.Minimized, "Meta+M"),
                Item("Zoom", () => window.WindowState = window.WindowState == WindowState.Maximized
                    ? WindowState.Normal
                    : WindowState.Maximized),
                new NativeMenuItemSeparator(),
                Item("Bring All to Front", () => ShowMainWindow(window))),
            Submenu("Help",
                Item("Jalsavo Help", () => OpenUrl("https://vendor.example/jalsavo/")),
                Item("Contact Support", () => OpenUrl("https://vendor.example/support/contact/")),
                new NativeMenuItemSeparator(),
                Item("Diagnostics", () => OpenSettings(window, "Diagnostics")))
        ];
    }

    /// <summary>
    /// The command is resolved from the window's current DataContext at click time, so a replaced
    /// view model is honoured; nothing runs when the DataContext is not a MainWindowViewModel or
    /// CanExecute(null) is false.
    /// </summary>
    private static NativeMenuItem CommandItem(
        string header,
        Views.MainWindow window,
        Func<ViewModels.MainWindowViewModel, System.Windows.Input.ICommand> command,
        string? gesture = null) =>
        Item(header, () =>
        {
            if (window.DataContext is not ViewModels.MainWindowViewModel viewModel)
            {
                return;
            }

            var openCommand = command(viewModel);
            if (openCommand.CanExecute(null))
            {
                openCommand.Execute(null);
            }
        }, gesture);

    /// <summary>
    /// A null or blank gesture leaves the item without a shortcut.
    /// </summary>
    private static NativeMenuItem Item(string header, Action action, string? gesture = null)
    {
        var item = new NativeMenuItem(header);
        item.Click += (_, _) => action();

        if (!string.IsNullOrWhiteSpace(gesture))
        {
            item.Gesture = KeyGesture.Parse(gesture);
        }

        return item;
    }

    /// <summary>
    /// Children are added in the given order to a new NativeMenu hung under a top-level item.
    /// </summary>
    private static NativeMenuItem Submenu(
        string header,
        params NativeMenuItemBase[] children)
    {
        var menu = new NativeMenu();
        foreach (var child in children)
        {
            menu.Add(child);
        }

        return new NativeMenuItem(header) { Menu = menu };
    }

    /// <summary>
    /// NeedsUpdate rebuilds the list from the view model before the menu is shown; the immediate
    /// fill covers the first display.
    /// </summary>
    private static NativeMenuItem RecentCompanyMenu(Views.MainWindow window)
    {
        var submenu = new NativeMenu();
        submenu.NeedsUpdate += (_, _) => PopulateRecentCompanyMenu(submenu, window);
        PopulateRecentCompanyMenu(submenu, window);

        return new NativeMenuItem("Open Recent") { Menu = submenu };
    }

    /// <summary>
    /// Returns null when nothing is focused or the focused element is not a TextBox.
    /// </summary>
    private static TextBox? FocusedTextBox(Views.MainWindow window) =>
        window.FocusManager?.GetFocusedElement() as TextBox;

    private static void ToggleFullScreen(Views.MainWindow window) =>
        window.WindowState = window.WindowState == WindowState.FullScreen
            ? WindowState.Normal
            : WindowState.FullScreen;

    /// <summary>
    /// Undoes each state that hiding or the Window menu can leave the window in: hidden, minimized
    /// or behind other windows.
    /// </summary>
    private static void ShowMainWindow(Views.MainWindow window)
    {
        if (!window.IsVisible)
        {
            window.Show();
        }

        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Activate();
    }

    /// <summary>
    /// Requires a navigation item labelled Settings with at least one sub-item; an unknown
    /// subsection falls back to the first sub-item, so OpenSettings(window, "Diagnostics") selects
    /// Diagnostics if present, and a call without a subsection targets Company.
    /// </summary>
    internal static void OpenSettings(Views.MainWindow window, string subsection = "Company")
    {
        if (window.DataContext is not ViewModels.MainWindowViewModel viewModel)
        {
            return;
        }

        var settings = viewModel.NavigationItems.First(item => item.Label == "Settings");
        var target = settings.SubItems.FirstOrDefault(item => item.Label == subsection) ?? settings.SubItems[0];
        if (viewModel.SelectNavigationSubItemCommand.CanExecute(target))
        {
            viewModel.SelectNavigationSubItemCommand.Execute(target);
        }

        ShowMainWindow(window);
    }

    private static void PopulateRecentCompanyMenu(NativeMenu submenu, Views.MainWindow window)
    {
        // Clearing first keeps repeated NeedsUpdate calls from piling up duplicate entries.
        submenu.Items.Clear();

        if (window.DataContext is not ViewModels.MainWindowViewModel viewModel)
        {
            return;
        }

        // Only existing files with a non-blank location are listed; clicking one selects it, then
        // runs the open command if it can execute.
        foreach (var company in viewModel.CompanyFiles.Where(company => company.Exists && !string.IsNullOrWhiteSpace(company.Location)))
        {
            submenu.Add(Item(company.Name, () =>
            {
                viewModel.SelectedCompanyFile = company;
                if (viewModel.OpenSelectedCompanyFileCommand.CanExecute(null))
                {
                    viewModel.OpenSelectedCompanyFileCommand.Execute(null);
                }
            }));
        }

        // A disabled placeholder keeps the submenu from appearing empty.
        if (submenu.Items.Count == 0)
        {
            submenu.Add(new NativeMenuItem("No Recent Companies") { IsEnabled = false });
        }
    }

    private static void OpenActivatedCompanyFile(
        Views.MainWindow window,
        FileActivatedEventArgs args)
    {
        // Only the first local path ending in ".jalsavo", compared without case, is opened;
        // other files and non-local items are ignored.
        var path = args.Files
            .Select(file => file.TryGetLocalPath())
            .FirstOrDefault(candidate =>
                candidate is not null && candidate.EndsWith(".jalsavo", StringComparison.OrdinalIgnoreCase));

        if (path is not null && window.DataContext is ViewModels.MainWindowViewModel viewModel)
        {
            viewModel.OpenCompanyFileAtPath(path, false);
        }
    }

    /// <summary>
    /// Hands the URL to the operating system shell, which opens it with its default handler.
    /// </summary>
    private static void OpenUrl(string url) =>
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });

    // Avalonia's in-process Application.Run test host has no .app reopen event.
    // Keep the historical window lifetime there for headless test reliability.
    private static bool IsPackagedAppHost() =>
        string.Equals(
            Path.GetFileNameWithoutExtension(Environment.ProcessPath),
            "Jalsavo.App",
            StringComparison.Ordinal);
}
