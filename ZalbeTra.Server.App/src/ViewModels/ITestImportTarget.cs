using System.Threading.Tasks;
using ZalbeTra.Server.Core.Persistence;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>Source format of an importable file.</summary>
public enum ImportSource
{
    /// <summary>
    /// New formats need a matching Parse method on ITestImportTarget.
    /// </summary>
    Word,
    Tpk,
    Qti
}

/// <summary>
/// What the generic import flow needs from its target store.
/// </summary>
public interface ITestImportTarget
{
    string TargetName { get; }
    string PreviewBaseUri { get; }
    int ExistingCount { get; }
    bool SupportsDuration { get; }

    Task<ParsedTest> ParseWordAsync(string path);
    Task<ParsedTest> ParseQtiAsync(string path);
    /// <summary>
    /// Only the Tpk format takes a password; the Word and Qti parsers need just the file path.
    /// </summary>
    Task<ParsedTest> ParseTpkAsync(string path, string password);

    string BuildPreviewHtml(ImportTest test);
    Task<int> ConvertWordToTableAsync(string srcPath, string destPath);

    /// <summary>Persists the (possibly edited) test under the chosen name.</summary>
    Task<int> SaveAsync(ImportTest test, string name);
    /// <summary>
    /// The duration is given in whole seconds, not minutes.
    /// </summary>
    Task ApplyDurationAsync(int seconds);
    void Discard(ImportTest test);
}
