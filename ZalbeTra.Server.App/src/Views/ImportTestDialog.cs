/*
 * Two windows are built entirely in code and bound to their view models by property name.
 * ImportTestDialog stacks two pages in one Panel, the import page and the Word-to-table conversion
 * page, and shows one of them by binding them to ShowConvert and its negation. On the import page
 * the user picks a file whose type follows the view model's Source. The view model then loads it
 * and publishes PreviewHtml, and a PropertyChanged handler pushes that HTML into the embedded web
 * view; saving is a bound command. TrialExamDialog renders its view model's HTML once the
 * DataContext arrives.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using ZalbeTra.Hosting;
using ZalbeTra.Server.App.ViewModels;

namespace ZalbeTra.Server.App.Views;

/// <summary>
/// Nhập đề từ Word / gói .tpk / QTI: chọn tệp → xem trước → đặt tên → lưu. Với Word còn có chế độ
/// chuyển đề trình bày tự do sang Word dạng bảng.
/// </summary>
public sealed class ImportTestDialog : Window
{
    /// <summary>
    /// Embedded web view for the preview; it changes only when the view model raises PreviewHtml.
    /// </summary>
    private readonly WebHost _preview = new();

    private ImportTestDialogViewModel? Vm => DataContext as ImportTestDialogViewModel;

    public ImportTestDialog()
    {
        Width = 980;
        Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Bindings without a source resolve against DataContext, so the title and all bound
        // controls stay empty until a view model is set.
        this.Bind(TitleProperty, new Binding(nameof(ImportTestDialogViewModel.DialogTitle)));

        // --- Nhập ---
        var top = new StackPanel { Spacing = 8, Margin = new Thickness(16, 14, 16, 8) };
        var head = new TextBlock();
        head.Classes.Add("h2");
        head.Bind(TextBlock.TextProperty, new Binding(nameof(ImportTestDialogViewModel.DialogTitle)));
        top.Children.Add(head);

        var fileRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var pick = new Button { Content = "📂 Chọn tệp…" };
        pick.Classes.Add("primary");
        pick.Click += async (_, _) => await PickSourceAsync();
        // The "!" prefix negates the bound value, so the pick button is disabled while the view
        // model is busy.
        pick.Bind(IsEnabledProperty, new Binding("!Busy"));
        fileRow.Children.Add(pick);
        var file = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        file.Bind(TextBlock.TextProperty, new Binding(nameof(ImportTestDialogViewModel.FileName)));
        fileRow.Children.Add(file);
        var pwd = new TextBox { Width = 200, PasswordChar = '●', Watermark = "Mật khẩu gói (nếu có)" };
        pwd.Bind(TextBox.TextProperty, new Binding(nameof(ImportTestDialogViewModel.TpkPassword)) { Mode = BindingMode.TwoWay });
        // The password box appears only for .tpk packages, and its text flows back to TpkPassword
        // through the two-way binding.
        pwd.Bind(IsVisibleProperty, new Binding(nameof(ImportTestDialogViewModel.IsTpk)));
        fileRow.Children.Add(pwd);
        var sample = new Button { Content = "Xem tệp Word mẫu" };
        sample.Classes.Add("subtle");
        // IsNotNull turns the path into a visibility flag, so the button is hidden when there is
        // no sample path.
        sample.Bind(IsVisibleProperty, new Binding(nameof(ImportTestDialogViewModel.SampleFilePath)) { Converter = Avalonia.Data.Converters.ObjectConverters.IsNotNull });
        // UseShellExecute opens the document in its associated program. Launch failures are
        // ignored so the dialog keeps working.
        sample.Click += (_, _) => { if (Vm?.SampleFilePath is { } p) try { Process.Start(new ProcessStartInfo(p) { UseShellExecute = true }); } catch (Exception) { } };
        fileRow.Children.Add(sample);
        var convert = new Button { Content = "↔ Chuyển đề tự do sang dạng bảng" };
        convert.Classes.Add("subtle");
        // The binding path is a string and must match the command's name on the view model.
        convert.Bind(Button.CommandProperty, new Binding("GoConvertCommand"));
        convert.Bind(IsVisibleProperty, new Binding(nameof(ImportTestDialogViewModel.IsWord)));
        fileRow.Children.Add(convert);
        top.Children.Add(fileRow);

        var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        nameRow.Children.Add(new TextBlock { Text = "Tên đề:", VerticalAlignment = VerticalAlignment.Center });
        var name = new TextBox { Width = 320 };
        name.Bind(TextBox.TextProperty, new Binding(nameof(ImportTestDialogViewModel.TestName)) { Mode = BindingMode.TwoWay });
        nameRow.Children.Add(name);
        var apply = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        apply.Bind(CheckBox.IsCheckedProperty, new Binding(nameof(ImportTestDialogViewModel.ApplyDuration)) { Mode = BindingMode.TwoWay });
        // The {0:0.##} format keeps at most two decimals and drops trailing zeros, so 90 shows as
        // "90" and 37.5 as "37.5" (using the current culture's separator).
        apply.Bind(ContentControl.ContentProperty, new Binding(nameof(ImportTestDialogViewModel.QtiDurationMinutes)) { StringFormat = "Đặt thời gian làm bài {0:0.##} phút" });
        apply.Bind(IsVisibleProperty, new Binding(nameof(ImportTestDialogViewModel.ShowApplyDuration)));
        nameRow.Children.Add(apply);
        top.Children.Add(nameRow);

        var status = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        status.Classes.Add("muted");
        status.Bind(TextBlock.TextProperty, new Binding(nameof(ImportTestDialogViewModel.Status)));
        top.Children.Add(status);

        var bottom = ButtonsRow(out var save, out var close);
        save.Content = "💾 Lưu đề thi";
        save.Bind(Button.CommandProperty, new Binding("SaveCommand"));
        // The command comes from SaveCommand, while HasFile keeps the button disabled until a file
        // has been loaded.
        save.Bind(IsEnabledProperty, new Binding(nameof(ImportTestDialogViewModel.HasFile)));

        var importPage = new DockPanel();
        // Top and bottom are docked; the preview border is added last, so the DockPanel gives it
        // the remaining space.
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        importPage.Children.Add(top);
        importPage.Children.Add(bottom);
        importPage.Children.Add(new Border { Child = _preview, Margin = new Thickness(16, 0), BorderThickness = new Thickness(1), BorderBrush = Avalonia.Media.Brushes.LightGray });
        // Together with the ShowConvert binding on the conversion page, this keeps exactly one
        // page visible.
        importPage.Bind(IsVisibleProperty, new Binding("!ShowConvert"));

        // --- Chuyển đổi Word → bảng ---
        var conv = new StackPanel { Spacing = 10, Margin = new Thickness(16) };
        var convHead = new TextBlock { Text = "Chuyển đề Word sang dạng bảng" };
        convHead.Classes.Add("h2");
        conv.Children.Add(convHead);
        var convRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var convPick = new Button { Content = "📂 Chọn tệp nguồn…" };
        convPick.Click += async (_, _) =>
        {
            // The conversion source is picked separately from the import file and only handed to
            // SetConvertSource; nothing is converted until the save button is pressed.
            if (await OpenAsync("Chọn đề Word", "*.docx") is { } p) Vm?.SetConvertSource(p);
        };
        convRow.Children.Add(convPick);
        var convName = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        convName.Bind(TextBlock.TextProperty, new Binding(nameof(ImportTestDialogViewModel.ConvertSourceName)));
        convRow.Children.Add(convName);
        conv.Children.Add(convRow);
        var convStatus = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        convStatus.Bind(TextBlock.TextProperty, new Binding(nameof(ImportTestDialogViewModel.ConvertStatus)));
        conv.Children.Add(convStatus);
        var convButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var back = new Button { Content = "‹ Quay lại nhập đề" };
        back.Bind(Button.CommandProperty, new Binding("BackToImportCommand"));
        var convSave = new Button { Content = "💾 Lưu ra Word (dạng bảng)" };
        convSave.Classes.Add("primary");
        convSave.Bind(IsEnabledProperty, new Binding(nameof(ImportTestDialogViewModel.HasConvertSource)));
        convSave.Click += async (_, _) =>
        {
            if (Vm is not { } vm) return;
            // The suggested name keeps the source's base name and appends "_dang_bang"; for
            // example, "de_thi.docx" becomes "de_thi_dang_bang.docx".
            var dest = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                SuggestedFileName = Path.GetFileNameWithoutExtension(vm.ConvertSourceName) + "_dang_bang.docx", DefaultExtension = "docx",
                FileTypeChoices = new[] { new FilePickerFileType("Word") { Patterns = new[] { "*.docx" } } },
            });
            if (dest?.TryGetLocalPath() is { } path) await vm.ConvertToTableAsync(path);
        };
        convButtons.Children.Add(back);
        convButtons.Children.Add(convSave);
        conv.Children.Add(convButtons);
        conv.Bind(IsVisibleProperty, new Binding(nameof(ImportTestDialogViewModel.ShowConvert)));

        // Both pages share one Panel cell, and their visibility decides which one is seen.
        Content = new Panel { Children = { importPage, conv } };

        DataContextChanged += (_, _) =>
        {
            if (Vm is not { } vm) return;
            // From here on the view model drives both the preview content and the close button's
            // label.
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(ImportTestDialogViewModel.PreviewHtml))
                    _preview.NavigateToString(vm.PreviewHtml, vm.BaseUri is { } b ? new Uri(b) : null);
                // Once Saved is true, any later status change relabels the close button "Xong".
                if (e.PropertyName == nameof(ImportTestDialogViewModel.Status) && vm.Saved) close.Content = "Xong";
            };
        };
    }

    /// <summary>
    /// Close is added before save so the primary save button sits rightmost. Both are returned
    /// through out parameters so the caller can set save's content and bindings.
    /// </summary>
    private StackPanel ButtonsRow(out Button save, out Button close)
    {
        save = new Button { IsDefault = true };
        save.Classes.Add("primary");
        close = new Button { Content = "Đóng", IsCancel = true };
        close.Click += (_, _) => Close();
        return new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(16, 10), Children = { close, save },
        };
    }

    private async Task PickSourceAsync()
    {
        if (Vm is not { } vm) return;
        // Tpk and Qti have their own filters, and QTI accepts either a zipped package or a bare
        // XML file. Any other source falls back to Word .docx.
        var (title, pattern) = vm.Source switch
        {
            ImportSource.Tpk => ("Chọn gói đề", new[] { "*.tpk" }),
            ImportSource.Qti => ("Chọn gói QTI", new[] { "*.zip", "*.xml" }),
            _ => ("Chọn đề Word", new[] { "*.docx" }),
        };
        if (await OpenAsync(title, pattern) is { } path) await vm.LoadFileAsync(path);
    }

    /// <summary>
    /// Opens a single-selection picker with one filter named after the title. It returns null on
    /// cancel or when the chosen item has no local path.
    /// </summary>
    private async Task<string?> OpenAsync(string title, params string[] patterns)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            FileTypeFilter = new[] { new FilePickerFileType(title) { Patterns = patterns } },
        });
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }
}

/// <summary>Thi thử một đề của thư viện: xem đề như thí sinh (không kèm đáp án).</summary>
public sealed class TrialExamDialog : Window
{
    private readonly WebHost _web = new();

    public TrialExamDialog()
    {
        Width = 900;
        Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = _web;
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not TrialExamViewModel vm) return;
            Title = vm.Title;
            // The title and page are set on each DataContext change. BaseUri must be an absolute
            // URI string because it is passed straight to new Uri.
            _web.NavigateToString(vm.Html, new Uri(vm.BaseUri));
        };
    }
}
