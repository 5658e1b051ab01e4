using ZalbeTra.Server.Core.Persistence;
using ZalbeTra.Server.Core.FormatImport;
using System.Threading;
using System.Threading.Tasks;

namespace ZalbeTra.Server.Core.WordImport;

/// <summary>
/// Import reader backed by the in-process <see cref="FossWordConverter"/>. The converter does not observe the
/// cancellation token; the token only prevents a conversion that has not yet started.
/// </summary>
public sealed class WordImportService
{
    /// <summary>
    /// The <paramref name="hostExePath"/> argument is retained only for call-site compatibility; the server process
    /// is the converter.
    /// </summary>
    public WordImportService(string? hostExePath = null) { }

    /// <summary>Always true: the converter runs in-process.</summary>
    public bool IsAvailable => true; // FOSS converter is in-process; always available

    /// <summary>Parse the given .docx into the neutral <see cref="ImportTest"/> shape the candidate persists.</summary>
    public Task<ImportTest> ParseAsync(string docxPath, string examDir, string? assetScope = null, CancellationToken ct = default)
    {
        // Without a scope, assets go to the shared "assets" folder under the exam directory. With
        // a scope, both folder and prefix come from TestAssetScope, so each scoped import keeps
        // its images apart.
        var dir = assetScope is null ? Path.Combine(examDir, "assets") : TestAssetScope.DirOf(examDir, assetScope);
        var prefix = assetScope is null ? "assets" : TestAssetScope.PrefixOf(assetScope);
        // The token only stops the task from starting. Once Convert runs, cancelling has no effect
        // and the import completes. The prefix is what stored image references carry, so it must
        // match the folder chosen above.
        return Task.Run(() => FossWordConverter.Convert(docxPath, dir, prefix), ct);
    }

    /// <summary>Convert a .docx to a table-layout .docx at <paramref name="destPath"/>; returns the converter's table count.</summary>
    public Task<int> ConvertToTableAsync(string srcPath, string destPath, CancellationToken ct = default)
        => Task.Run(() => FossWordConverter.ConvertToTableDocx(srcPath, destPath), ct);
}
