using Avalonia.Controls;
using ZalbeTra.Server.App.ViewModels;

namespace ZalbeTra.Server.App.Views;

public partial class MainWindow : Window
{
    private bool _closeDone;

    public MainWindow()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not MainWindowViewModel vm) return;
            vm.RunWithProgress = (msg, work) => ShutdownProgressDialog.RunAsync(this, "Đang đóng kỳ thi", msg, work);
            vm.OpenConfig = () => new OrgConfigDialog { DataContext = new OrgConfigViewModel() }.ShowDialog(this);
        };
    }

    /// <summary>Đóng cửa sổ khi còn kỳ thi mở: dừng máy chủ và in nốt phiếu trước, rồi mới đóng.</summary>
    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        if (_closeDone || DataContext is not MainWindowViewModel { IsExamOpen: true } vm) return;
        e.Cancel = true;
        await vm.CloseExamAsync();
        _closeDone = true;
        Close();
    }
}
