using Avalonia.Controls;
namespace Jalsavo.App.Views;
public partial class LedgerWorkspaceView : UserControl { public LedgerWorkspaceView() => InitializeComponent(); }
