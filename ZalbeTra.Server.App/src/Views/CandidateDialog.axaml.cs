/*
 * Dialog window that saves through its bound view model, closing on success or showing the
 * returned error, with a fixed fallback message when none is given.
 */
using Avalonia.Controls;
using ZalbeTra.Server.App.ViewModels;

namespace ZalbeTra.Server.App.Views
{
    public partial class CandidateDialog : Window
    {
        public CandidateDialog() => InitializeComponent();

        private async void OnSave(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Without that view model as DataContext, clicking save does nothing.
            if (DataContext is not CandidateDialogViewModel vm) return;
            // Clears any earlier failure message before the new attempt.
            vm.Error = "";
            var r = await vm.SaveAsync();
            if (r.Ok) Close();
            else      vm.Error = r.Error ?? "Không lưu được.";
        }

        private void OnCancel(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
            => Close();
    }
}
