/*
 * Loads organisation details and the telemetry preference into editable properties on
 * construction, and Save writes them back. Save shrinks the logo data URI with a 256 limit and
 * trims the text fields before storing them. It also stores telemetry in app prefs and applies it
 * at once to Telemetry.Track.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZalbeTra.Server.App.Reports;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>Thông tin đơn vị. Logo: nhúng dataUri, khi lưu thu nhỏ ≤256.</summary>
public sealed partial class OrgConfigViewModel : ViewModelBase
{
    [ObservableProperty] private string _parentUnit = "";
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _address = "";
    [ObservableProperty] private string _footer = "";
    [ObservableProperty] private string _logoDataUri = "";
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private bool _telemetryEnabled = true;

    public bool HasLogo => !string.IsNullOrEmpty(LogoDataUri);
    public bool Saved { get; private set; }

    public OrgConfigViewModel()
    {
        var org = ReportStore.LoadOrg();
        ParentUnit = org.ParentUnit; Name = org.Name; Address = org.Address;
        Footer = org.Footer; LogoDataUri = org.LogoDataUri;
        TelemetryEnabled = AppPrefsStore.Load().TelemetryEnabled;
    }

    /// <summary>
    /// HasLogo is computed from LogoDataUri, so bindings need this explicit notification when the
    /// logo changes.
    /// </summary>
    partial void OnLogoDataUriChanged(string value) => OnPropertyChanged(nameof(HasLogo));

    public void Save()
    {
        // The shrunk logo is assigned back, so the view shows what is stored.
        LogoDataUri = ImageUtil.ShrinkPngDataUri(LogoDataUri, 256);
        ReportStore.SaveOrg(new OrgConfig
        {
            ParentUnit = ParentUnit.Trim(), Name = Name.Trim(), Address = Address.Trim(),
            Footer = Footer.Trim(), LogoDataUri = LogoDataUri,
        });
        AppPrefsStore.Save(new AppPrefs { TelemetryEnabled = TelemetryEnabled });
        Telemetry.Track.Enabled = TelemetryEnabled;
        // Lets the caller tell that the dialog was saved, not just closed.
        Saved = true;
        StatusText = "Đã lưu ✓";
    }
}
