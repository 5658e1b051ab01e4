using System.Collections.ObjectModel;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalbeTra.Server.Core;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>Một dòng trên bảng kiểm tra máy.</summary>
public sealed record MachineCheckRow(string Machine, string Version, string Disk, string Memory, string Apps, string Note,
    bool NeedsLook, string Os);

/// <summary>
/// Bảng kiểm tra máy: tóm mọi máy đã kết nối vào một bảng. Mỗi máy tự báo lên khi mở phần
/// mềm — giáo viên không phải chạy hay soi từng bài; máy nào lệch và lệch gì thì có chữ nói.
/// </summary>
public sealed partial class MachineCheckDialogViewModel : ObservableObject
{
    private readonly AppState _state;

    public MachineCheckDialogViewModel(AppState state)
    {
        _state = state;
        Refresh();
    }

    public ObservableCollection<MachineCheckRow> Rows { get; } = new();

    [ObservableProperty] private string _summary = "";

    [RelayCommand]
    private void Refresh()
    {
        var machines = _state.Server.State.Machines;
        // The common version is computed once over all machines, so every row's notes compare
        // against the same baseline.
        var common = MachineCheckRules.CommonVersion(machines);
        Rows.Clear();
        foreach (var m in machines.OrderBy(m => m.Report.MachineName, StringComparer.CurrentCultureIgnoreCase))
        {
            var notes = MachineCheckRules.Notes(m, common);
            Rows.Add(new MachineCheckRow(
                m.Report.MachineName,
                m.Report.AppVersion,
                m.Report.FreeDiskGb > 0 ? $"{m.Report.FreeDiskGb:0.#} GB" : "Không rõ",
                m.Report.MemoryGb > 0 ? $"{m.Report.MemoryGb:0.#} GB" : "Không rõ",
                m.Report.Apps.Count > 0 ? string.Join(", ", m.Report.Apps) : "Không thấy Office, Python",
                notes.Count > 0 ? string.Join("; ", notes) : "Ổn",
                notes.Count > 0,
                m.Report.Os));
        }
        // NeedsLook is true exactly when a machine has at least one note, so this counts flagged
        // machines.
        var noisy = Rows.Count(r => r.NeedsLook);
        Summary = Rows.Count == 0
            ? "Chưa có máy nào báo. Mở phần mềm thí sinh trên các máy và kết nối tới máy chủ này."
            : noisy == 0
                ? $"{Rows.Count} máy, không có máy nào cần xem lại."
                : $"{Rows.Count} máy, {noisy} máy cần xem lại.";
    }

    /// <summary>Xuất ra CSV để lưu giữa những lần thi hoặc gửi đi đâu đó.</summary>
    public async Task ExportCsvAsync(string path)
    {
        // The header's column order (OS before Note) must match the field order of the array
        // below.
        var sb = new StringBuilder("Máy,Phiên bản,Ổ trống,RAM,Phần mềm,Hệ điều hành,Ghi chú\r\n");
        // Every field is quoted and inner quotes are doubled, so a value like a"b becomes "a""b".
        // Commas inside fields, such as the joined app list, then stay in one cell.
        foreach (var r in Rows)
            sb.AppendLine(string.Join(",", new[] { r.Machine, r.Version, r.Disk, r.Memory, r.Apps, r.Os, r.Note }
                .Select(s => "\"" + s.Replace("\"", "\"\"") + "\"")));
        // The byte order mark is written so that spreadsheet programs detect UTF-8 and show the
        // Vietnamese headers and notes correctly.
        await File.WriteAllTextAsync(path, sb.ToString(), new UTF8Encoding(true));
    }
}
