/*
 * Code-behind for the subject list. Handlers open modal dialogs on the hosting window, built by
 * SubjectsListViewModel, and pass the clicked row from the control's Tag where an action needs
 * one.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ZalbeTra.Server.App.ViewModels;

namespace ZalbeTra.Server.App.Views;

public partial class SubjectsListView : UserControl
{
    public SubjectsListView() => InitializeComponent();

    private SubjectsListViewModel? Vm => DataContext as SubjectsListViewModel;

    private async void OnPracticeLesson(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || TopLevel.GetTopLevel(this) is not Window w) return;
        var dlg = vm.BuildPracticeLesson();
        await new PracticeLessonDialog { DataContext = dlg }.ShowDialog(w);
        // The dialog view model is kept so the page view model can read its outcome after the
        // dialog closes.
        vm.AfterPracticeLesson(dlg);
    }

    private async void OnConfig(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || (sender as Control)?.Tag is not SubjectRowViewModel row || TopLevel.GetTopLevel(this) is not Window w) return;
        await new SubjectConfigDialog { DataContext = vm.BuildConfigDialog(row) }.ShowDialog(w);
    }

    private async void OnDelete(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || (sender as Control)?.Tag is not SubjectRowViewModel row || TopLevel.GetTopLevel(this) is not Window w) return;
        // Deletion runs only when the confirmation returns true. The prompt warns that the
        // subject's tests, candidates and submissions are removed with it and that this cannot be
        // undone.
        if (await ConfirmDialog.AskAsync(w, "Xóa môn thi",
                $"Xóa môn “{row.Title}” cùng đề, thí sinh và bài làm của môn? Không hoàn tác được.", "Xóa môn", danger: true))
            await vm.DeleteAsync(row);
    }
}
