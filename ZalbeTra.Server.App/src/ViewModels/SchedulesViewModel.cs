/*
 * Builds one summary line per subject, listing its scheduled rooms and candidate count. It is
 * rebuilt every two seconds by the base class timer.
 */
using System.Collections.ObjectModel;
using System.Linq;

namespace ZalbeTra.Server.App.ViewModels;

public sealed record ScheduleSummary(string SubjectTitle, string Rooms, int CandidateCount);

/// <summary>Trang "Lịch thi" — đơn giản.</summary>
public sealed class SchedulesViewModel : SectionViewModel
{
    public ObservableCollection<ScheduleSummary> Items { get; } = new();

    public SchedulesViewModel(AppState state) : base(state)
    {
        StartTimer(2000);
    }

    protected override void Refresh()
    {
        // An id-to-name lookup built once per refresh; a schedule whose room id is missing shows
        // as "#id".
        var rooms = State.Server.Rooms().ToDictionary(r => r.Id, r => r.Name);
        var snapshot = State.Snapshot();
        Items.Clear();
        foreach (var s in State.Server.SubjectList())
        {
            var schedules = State.Server.SchedulesOf(s.Id);
            var roomNames = schedules.Select(x => rooms.TryGetValue(x.RoomId, out var n) ? n : $"#{x.RoomId}").Distinct();
            // Candidates are counted from one snapshot taken per refresh, so all lines reflect the
            // same moment.
            int candidates = snapshot.Candidates.Count(c => c.SubjectId == s.Id);
            // A subject with no schedules shows a placeholder instead of an empty room list.
            Items.Add(new ScheduleSummary(s.Title, schedules.Count == 0 ? "(chưa gán phòng)" : string.Join(", ", roomNames), candidates));
        }
    }
}
