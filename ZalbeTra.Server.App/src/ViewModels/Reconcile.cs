using System.Collections.ObjectModel;
using ZalbeTra.Server.Core.Dashboard;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>
/// Đồng bộ một ObservableCollection theo danh sách mới theo Id, in-place: hàng đã có
/// được Update, hàng bị xoá thì remove, hàng mới thì thêm.
/// </summary>
public static class Reconcile
{
    public static void Subjects(ObservableCollection<SubjectRowViewModel> col, IReadOnlyList<DashboardSubject> data)
    {
        // ToDictionary throws if the collection already holds two rows with the same Id.
        var byId = col.ToDictionary(r => r.Id);
        var seen = new HashSet<int>();
        foreach (var d in data)
        {
            seen.Add(d.Id);
            // Existing rows are updated in place, so bindings and selection on them survive; new
            // rows go to the end, not in data order.
            if (byId.TryGetValue(d.Id, out var row)) row.Update(d);
            else col.Add(new SubjectRowViewModel(d));
        }
        // Walking backwards keeps indexes valid while rows are removed.
        for (var i = col.Count - 1; i >= 0; i--)
            if (!seen.Contains(col[i].Id)) col.RemoveAt(i);
    }

    public static void Candidates(ObservableCollection<CandidateRowViewModel> col, IEnumerable<DashboardCandidate> data)
    {
        // The input is materialized once so it is enumerated a single time.
        var list = data.ToList();
        var byId = col.ToDictionary(r => r.Id);
        var seen = new HashSet<long>();
        foreach (var d in list)
        {
            seen.Add(d.Id);
            if (byId.TryGetValue(d.Id, out var row)) row.Update(d);
            else col.Add(new CandidateRowViewModel(d));
        }
        for (var i = col.Count - 1; i >= 0; i--)
            if (!seen.Contains(col[i].Id)) col.RemoveAt(i);
    }
}
