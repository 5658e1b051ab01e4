using ZalbeTra.Server.Core.Content;

namespace ZalbeTra.Server.Core.Prefetch;

/// <summary>
/// Which files /assets/ will serve.
/// 
/// A file is public when it is referenced by a subject that is NOT closed; every file only
/// closed subjects reference stays non-public.
/// 
/// A closed subject's file can therefore appear in the public list if an open subject
/// references the same name.
/// </summary>
public static class AssetGate
{
    public const string ClosedStatus = "Prepare";

    public static bool IsPublic(AssetManifestSet manifests, ExamCatalog catalog, string fileName)
    {
        if (catalog == null) return false;
        if (!manifests.SubjectsByAsset.TryGetValue(fileName, out var ids)) return false;
        foreach (var id in ids)
        {
            // Subject ids missing from the catalog count as neither open nor closed and are
            // skipped.
            if (!catalog.Subjects.TryGetValue(id, out var s)) continue;
            // Status is compared ordinally and case-sensitively, so any other value, including
            // null, counts as open.
            if (s.Status != ClosedStatus) return true;
        }
        return false;
    }
}
