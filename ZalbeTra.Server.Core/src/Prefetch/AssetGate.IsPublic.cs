namespace ZalbeTra.Server.Core.Prefetch;

/// <summary>Server-side enforcement (not just client-side hiding): the asset content endpoint must refuse to serve a file that
/// belongs only to closed (<c>Prepare</c>) subjects.</summary>
public static class AssetGate {
    public const string ClosedStatus = "Prepare";

    /// <summary>True when <paramref name="fileName"/> is referenced by at least one subject whose status is not <c>Prepare</c>.
    /// An asset with no owning subject is not public.</summary>
    public static bool IsPublic(AssetManifestSet manifests, Content.ExamCatalog? catalog, string fileName) {
        // Without a catalog nothing can be proven open, so access is refused.
        if (catalog == null) return false;
        if (!manifests.SubjectsByAsset.TryGetValue(fileName, out var subjectIds)) return false;
        foreach (var sid in subjectIds)
            if (catalog.Subjects.TryGetValue(sid, out var s) && s.Status != ClosedStatus) return true;
        return false;
    }
}
