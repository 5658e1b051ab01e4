using Avalonia.Controls;
using System;
using System.Threading.Tasks;

namespace ZalbeTra.Server.App.Views;

public partial class ShutdownProgressDialog : Window
{
    /// <summary>
    /// Set only just before the dialog closes itself, so every other close request is cancelled.
    /// </summary>
    private bool _done;

    public ShutdownProgressDialog()
    {
        InitializeComponent();
        // Không cho đóng tay – chỉ đóng khi CÔNG VIỆC xong (việc bên ngoài).
        Closing += (_, e) => { if (!_done) e.Cancel = true; };
    }

    /// <summary>Mở dialog, chờ <paramref name="work"/> xong rồi tự đóng.</summary>
    public static async Task RunAsync(Window owner, string title, string message, Func<Task> work)
    {
        var dlg = new ShutdownProgressDialog();
        dlg.TitleText.Text = title;
        dlg.MsgText.Text = message;
        // The dialog is modeless, so the owner stays usable while the work runs.
        dlg.Show(owner);
        await Task.Yield();              // để dialog kịp hiện
        try { await work(); }
        catch { }
        finally { dlg._done = true; dlg.Close(); }
    }
}
