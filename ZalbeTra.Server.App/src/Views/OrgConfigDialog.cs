/*
 * Edits the organisation details printed on reports, and the usage-statistics opt-in, through
 * OrgConfigViewModel. Text fields are two-way bound, so edits reach the view model as they are
 * typed. The logo is kept there as a data URI string: PickLogoAsync builds it from an image file,
 * and ShowLogo decodes it back into a preview Bitmap. A PropertyChanged subscription keeps the
 * preview in step with LogoDataUri, and Save asks the view model to persist before the window
 * closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using ZalbeTra.Server.App.ViewModels;

namespace ZalbeTra.Server.App.Views;

/// <summary>Thông tin đơn vị in trên báo cáo (đơn vị cấp trên, tên, địa chỉ, chân trang, logo) và tùy chọn gửi thống kê sử dụng.</summary>
public sealed class OrgConfigDialog : Window
{
    /// <summary>
    /// Preview image, hidden whenever there is no decodable logo.
    /// </summary>
    private readonly Image _logo = new() { Height = 64, HorizontalAlignment = HorizontalAlignment.Left };

    public OrgConfigDialog()
    {
        Title = "Thông tin đơn vị";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new StackPanel { Margin = new Thickness(20), Spacing = 8 };
        var head = new TextBlock { Text = "Thông tin đơn vị (in ở đầu báo cáo)" };
        head.Classes.Add("h2");
        panel.Children.Add(head);
        panel.Children.Add(Field("Đơn vị cấp trên", nameof(OrgConfigViewModel.ParentUnit)));
        panel.Children.Add(Field("Tên đơn vị", nameof(OrgConfigViewModel.Name)));
        panel.Children.Add(Field("Địa chỉ", nameof(OrgConfigViewModel.Address)));
        panel.Children.Add(Field("Chân trang", nameof(OrgConfigViewModel.Footer)));

        var logoRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var pick = new Button { Content = "Chọn logo…" };
        pick.Click += async (_, _) => await PickLogoAsync();
        var clear = new Button { Content = "Bỏ logo" };
        clear.Classes.Add("subtle");
        // Clearing sets LogoDataUri to an empty string, and the resulting PropertyChanged hides
        // the preview.
        clear.Click += (_, _) => { if (DataContext is OrgConfigViewModel vm) vm.LogoDataUri = ""; };
        clear.Bind(IsVisibleProperty, new Binding(nameof(OrgConfigViewModel.HasLogo)));
        logoRow.Children.Add(pick);
        logoRow.Children.Add(clear);
        panel.Children.Add(logoRow);
        panel.Children.Add(_logo);

        var telemetry = new CheckBox { Content = "Gửi thống kê sử dụng ẩn danh để cải thiện phần mềm" };
        telemetry.Bind(CheckBox.IsCheckedProperty, new Binding(nameof(OrgConfigViewModel.TelemetryEnabled)) { Mode = BindingMode.TwoWay });
        panel.Children.Add(telemetry);

        var status = new TextBlock();
        status.Classes.Add("muted");
        status.Bind(TextBlock.TextProperty, new Binding(nameof(OrgConfigViewModel.StatusText)));
        var save = new Button { Content = "Lưu", IsDefault = true };
        save.Classes.Add("primary");
        // vm.Save runs before Close, and ShowLogo refreshes the preview from the saved value.
        save.Click += (_, _) => { if (DataContext is OrgConfigViewModel vm) { vm.Save(); ShowLogo(vm.LogoDataUri); Close(); } };
        var close = new Button { Content = "Đóng", IsCancel = true };
        close.Click += (_, _) => Close();
        // The status text sits to the left of the buttons in the same row.
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { status, close, save } };
        panel.Children.Add(buttons);
        Content = panel;

        DataContextChanged += (_, _) =>
        {
            if (DataContext is not OrgConfigViewModel vm) return;
            // An existing logo is shown at once, then the preview follows every later LogoDataUri
            // change.
            ShowLogo(vm.LogoDataUri);
            vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(OrgConfigViewModel.LogoDataUri)) ShowLogo(vm.LogoDataUri); };
        };
    }

    /// <summary>
    /// Builds a caption above a text box that is two-way bound to the named view-model property;
    /// the path string must match that property's name.
    /// </summary>
    private static StackPanel Field(string label, string path)
    {
        var box = new TextBox();
        box.Bind(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        var caption = new TextBlock { Text = label };
        caption.Classes.Add("muted");
        return new StackPanel { Spacing = 2, Children = { caption, box } };
    }

    private async Task PickLogoAsync()
    {
        if (DataContext is not OrgConfigViewModel vm) return;
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Chọn logo",
            FileTypeFilter = new[] { new FilePickerFileType("Ảnh") { Patterns = new[] { "*.png", "*.jpg", "*.jpeg" } } },
        });
        if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path) return;
        // The MIME type comes from the extension alone: ".png" in any letter case gives image/png,
        // and anything else, such as ".jpg" or ".jpeg", gives image/jpeg.
        var mime = path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg";
        // The whole file is base64-encoded inline, so the string grows by about a third over the
        // file size; for example, 3 bytes become 4 characters.
        vm.LogoDataUri = $"data:{mime};base64," + Convert.ToBase64String(await File.ReadAllBytesAsync(path));
    }

    private void ShowLogo(string dataUri)
    {
        // The payload starts 7 characters after the marker; for example, in
        // "data:image/png;base64,AAAA" decoding starts at "AAAA".
        var i = dataUri.IndexOf("base64,", StringComparison.Ordinal);
        // A string without the marker, such as "", clears the image. Invalid base64 or undecodable
        // image data also falls back to no image.
        try { _logo.Source = i < 0 ? null : new Bitmap(new MemoryStream(Convert.FromBase64String(dataUri[(i + 7)..]))); }
        catch (Exception) { _logo.Source = null; }
        // Visibility follows whether a bitmap was produced.
        _logo.IsVisible = _logo.Source != null;
    }
}
