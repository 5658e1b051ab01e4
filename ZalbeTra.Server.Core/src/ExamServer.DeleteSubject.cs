using System.Linq;
using System.Threading.Tasks;

namespace ZalbeTra.Server.Core;

public sealed partial class ExamServer : IAsyncDisposable
{
    /// <summary>
    /// Deletes a subject from the database, forgets the machines its candidates were
    /// bound to, then reloads the catalog.
    /// </summary>
    public async Task DeleteSubjectAsync(int id)
    {
        if (_repo is null) return;

        // Gathered before the delete and reload, while the catalog still holds this subject's
        // candidates; null without a catalog, so no machines are forgotten.
        var candidateIds = _catalog?.CandidatesById.Values
            .Where(c => c.SubjectId == id)
            .Select(c => c.Id)
            .ToList();

        await _repo.DeleteSubjectAsync(id, default);
        if (candidateIds is not null)
            State.ForgetMachines(candidateIds);

        await ReloadAsync();
        State.Log($"Xóa môn #{id}.");
    }
}
