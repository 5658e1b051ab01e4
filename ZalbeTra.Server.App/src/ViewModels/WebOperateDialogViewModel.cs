using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalbeTra.Server.Core.Operate;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>
/// Web điều hành dialog — the console manages the
/// /operate web console directly, no browser needed: the addresses and codes,
/// the on/off switch, rotating the codes, and who's logged in (polled while
/// open).
/// </summary>
public sealed partial class WebOperateDialogViewModel : ViewModelBase, IDisposable
{
    private readonly AppState _state;
    private readonly DispatcherTimer _timer;

    /// <summary>
    /// The /operate chỉ huy link — the copy-link control in this dialog binds
    /// to it.
    /// </summary>
    public string ChiefLink => LinkFor(_state.Server.OperateChiefCode);

    /// <summary>Show the licence note when the switch is on but the licence does not allow web operation.</summary>
    public bool ShowLicenseNote => Enabled && !LicenseGate.CanWebOperate;

    [ObservableProperty]
    private string _address = "";

    [ObservableProperty]
    private string _chiefCode = "";

    [ObservableProperty]
    private bool _enabled;

    [ObservableProperty]
    private string _operatorsText = "";

    /// <summary>One row per room node — the console's copy-link list.</summary>
    public ObservableCollection<RoomCodeRow> Rooms { get; } = new();

    public bool HasRooms => Rooms.Count > 0;

    public WebOperateDialogViewModel(AppState state)
    {
        _state = state;
        // Assigning the field skips the change notification during construction.
        _enabled = state.Server.OperateEnabled;
        Reload();
        // Polls every 2 seconds on the UI thread until Dispose stops it.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _timer.Tick += (_, _) => Reload();
        _timer.Start();
    }

    /// <summary>
    /// The link uses the raw code, while the displayed codes go through OperateCodes.Format. The
    /// code rides in the URL fragment, which browsers do not send in the request.
    /// </summary>
    private string LinkFor(string code) => _state.HubAddress + "/operate/#c=" + code;

    public async Task SetEnabledAsync(bool value)
    {
        // Enabled changes only after the server call completes. If the call throws, the switch
        // keeps its old value.
        await _state.Server.SetOperateEnabledAsync(value);
        Enabled = value;
        Reload();
    }

    public async Task RotateCodesAsync()
    {
        await _state.Server.RotateOperateCodesAsync();
        Reload();
        OnPropertyChanged(nameof(ChiefLink));
    }

    private void Reload()
    {
        Address = _state.HubAddress + "/operate";
        ChiefCode = OperateCodes.Format(_state.Server.OperateChiefCode);
        // Rebuild the timer-refreshed room list only when it changed, so an
        // unconditional Clear()/Add cycle does not recreate the rows on every tick.
        var rows = _state.Server.OperateRoomCodes()
            .Select(r => new RoomCodeRow(
                r.RoomName, OperateCodes.Format(r.Code), LinkFor(r.Code)))
            .ToList();
        // RoomCodeRow is a record, so unchanged rows compare equal by value.
        if (!rows.SequenceEqual(Rooms))
        {
            Rooms.Clear();
            foreach (var row in rows) Rooms.Add(row);
            // HasRooms is computed and raises no notification of its own.
            OnPropertyChanged(nameof(HasRooms));
        }
        var operators = _state.Server.OperatorsOnline();
        OperatorsText = operators.Count == 0
            ? "Chưa có ai đăng nhập."
            : string.Join("\n", operators
                .Select(o => o.Label)
                .OrderBy(x => x, StringComparer.CurrentCulture));
    }

    public void Dispose() => _timer.Stop();

    partial void OnEnabledChanged(bool value)
    {
        // ShowLicenseNote depends on Enabled, so it must be re-raised whenever Enabled changes.
        OnPropertyChanged(nameof(ShowLicenseNote));
    }
}

/// <summary>
/// Reload relies on this record's value equality to detect an unchanged room list.
/// </summary>
public sealed record RoomCodeRow(string RoomName, string Code, string Link);
