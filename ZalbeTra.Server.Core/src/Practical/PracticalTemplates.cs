/*
 * Collects the practical template files linked from a question, its ancestor questions and its
 * exam part, and describes each one with the size and hash from the asset cache.
 * PracticalTemplateSource ties this lookup to an asset folder and cache. ListFor gathers the HTML,
 * and FromHtml scans each fragment in order. It keeps only safe relative links of tier Other,
 * drops repeated assets and gives every file a unique display name. ToDtos builds each download
 * URL from the file's position in the list, so changing FromHtml's order changes which file an
 * index refers to.
 */
using System.Net;
using System.Text.RegularExpressions;
using ZalbeTra.Server.Core.Content;
using ZalbeTra.Server.Core.Prefetch;
using ZalbeTra.Shared.Exam;
using ZalbeTra.Shared.Prefetch;

namespace ZalbeTra.Server.Core.Practical;

public sealed record PracticalTemplateFile(string Name, string AssetName, long Size, string Sha256);

// Nguồn mẫu thực hành theo thư mục asset hiện hành.
public sealed class PracticalTemplateSource {
  /// <summary>
  /// The root is read through a delegate on every access, so a changed asset folder takes effect
  /// without rebuilding this source.
  /// </summary>
  private readonly Func<string> _assetRoot;
  private readonly AssetHashCache _cache;

  public PracticalTemplateSource(Func<string> assetRoot, AssetHashCache cache) {
    _assetRoot = assetRoot;
    _cache = cache;
  }

  public string AssetRoot => _assetRoot();

  public IReadOnlyList<PracticalTemplateFile> ListFor(ExamCatalog catalog, CandidateRecord candidate, QuestionRecord question) =>
    PracticalTemplates.ListFor(catalog, candidate, question, AssetRoot, _cache);
}

// Mẫu thực hành = liên kết "assets/..." trong HTML của câu hỏi, các câu cha và phần đề.
public static class PracticalTemplates {
  public static IReadOnlyList<PracticalTemplateFile> ListFor(ExamCatalog catalog, CandidateRecord candidate,
      QuestionRecord question, string assetDir, AssetHashCache cache) {
    var htmls = new List<string> { question.Html };
    var root = question;
    var parentId = question.ParentId;
    // The walk stops at a null ParentId or at a parent missing from the catalog. The topmost
    // question found supplies the Group used to pick the part HTML.
    while (parentId is int id && catalog.Questions.TryGetValue(id, out var parent)) {
      htmls.Add(parent.Html);
      root = parent;
      parentId = parent.ParentId;
    }
    htmls.Add(catalog.PartHtml(catalog.EffectiveTestId(candidate), root.Group));
    return FromHtml(htmls, assetDir, cache);
  }

  internal static IReadOnlyList<PracticalTemplateFile> FromHtml(IEnumerable<string> htmls, string assetDir, AssetHashCache cache) {
    var result = new List<PracticalTemplateFile>();
    var seenAssets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var html in htmls) {
      if (string.IsNullOrEmpty(html)) continue;
      foreach (Match m in AssetLink.Matches(html)) {
        // Query and fragment are cut before unescaping, so "a%20b.docx?v=2" becomes "a b.docx".
        var asset = Uri.UnescapeDataString(m.Groups["ref"].Value.Split('?', '#')[0]);
        if (!AssetManifestBuilder.IsSafeRelative(asset)
            || AssetManifestBuilder.TierOf(asset) != AssetTier.Other
            || !seenAssets.Add(asset)) continue;
        // A null description drops the link, and since the asset is already in seenAssets, later
        // copies of it are skipped too.
        var entry = cache.Describe(assetDir, asset);
        if (entry != null) {
          var name = UniqueName(DisplayName(m.Groups["label"].Value, asset), usedNames);
          result.Add(new PracticalTemplateFile(name, asset, entry.Size, entry.Sha256));
        }
      }
    }
    return result;
  }

  // Nhãn của liên kết nếu là tên tệp hợp lệ cùng đuôi; nếu không thì tên tệp bỏ dấu thời gian tải lên.
  private static string DisplayName(string labelHtml, string asset) {
    var fileName = UploadStamp.Replace(Path.GetFileName(asset), "");
    var label = WebUtility.HtmlDecode(Tags.Replace(labelHtml, "")).Trim();
    // For asset "1700000000-bai1.xlsx", the label "Bai1.xlsx" is kept, but "Download" falls back
    // to "bai1.xlsx".
    var valid = label.Length > 0 && label.Length <= 120
      && label.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
      && label.IndexOfAny(new[] { '/', '\\', ':' }) < 0
      && string.Equals(Path.GetExtension(label), Path.GetExtension(fileName), StringComparison.OrdinalIgnoreCase);
    return valid ? label : fileName;
  }

  private static string UniqueName(string name, HashSet<string> used) {
    var candidate = name;
    var n = 2;
    // Repeats get a numeric suffix counting from 2, such as "de.docx", then "de-2.docx", then
    // "de-3.docx".
    while (!used.Add(candidate)) {
      candidate = $"{Path.GetFileNameWithoutExtension(name)}-{n}{Path.GetExtension(name)}";
      n++;
    }
    return candidate;
  }

  public static IReadOnlyList<PracticalTemplateDto> ToDtos(int questionId, IReadOnlyList<PracticalTemplateFile> files) =>
    files.Select((f, i) => new PracticalTemplateDto(f.Name, $"practical/template?qid={questionId}&i={i}", f.Sha256)).ToList();

  /// <summary>
  /// The backreference makes the closing quote match the opening one, and Singleline lets a label
  /// span several lines.
  /// </summary>
  private static readonly Regex AssetLink = new(
    @"<a\b[^>]*?href\s*=\s*(""|')assets/(?<ref>.*?)\1[^>]*>(?<label>.*?)</a>",
    RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

  private static readonly Regex Tags = new("<[^>]+>", RegexOptions.Compiled);

  private static readonly Regex UploadStamp = new(@"^\d{10,}-", RegexOptions.Compiled);
}
