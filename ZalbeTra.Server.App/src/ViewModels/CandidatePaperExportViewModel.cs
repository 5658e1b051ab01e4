using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalbeTra.Server.App.Printing;
using ZalbeTra.Server.App.Reports;
using ZalbeTra.Server.Core;
using ZalbeTra.Server.Core.Export;
using ZalbeTra.Server.Core.Preview;
using Path = System.IO.Path;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>Xuất bài làm thí sinh ra một file ZIP (mỗi bài một tệp).</summary>
public sealed partial class CandidatePaperExportViewModel : ViewModelBase
{
    private readonly AppState _state;
    private readonly int _subjectId;
    private readonly IReadOnlyList<long> _all;
    private readonly IReadOnlyList<long> _selected;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CountText))] private bool _onlySelected;

    // Nội dung: Trắc nghiệm được ưu tiên, rồi Tự luận; không bật cái nào thì xuất tất cả.
    [ObservableProperty] private bool _contentChoices;
    [ObservableProperty] private bool _contentEssay;

    // Định dạng: PDF hoặc Word.
    [ObservableProperty] private bool _asPdf;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsIdle))] private bool _isBusy;
    [ObservableProperty] private double _progress;

    [ObservableProperty] private bool _contentAll;

    [ObservableProperty] private bool _asWord;
    [ObservableProperty] private string _progressText = "";

    public CandidatePaperExportViewModel(AppState state, int subjectId, IReadOnlyList<long> all, IReadOnlyList<long> selected)
    {
        _state = state;
        _subjectId = subjectId;
        _all = all;
        _selected = selected;
        _contentAll = true;
        _asWord = true;
    }

    public string SubjectTitle => _state.Server.Subject(_subjectId)?.Title ?? "";

    public string AllText => $"Tất cả thí sinh đã có bài ({_all.Count})";
    public string SelectedText => $"Thí sinh đang chọn ({_selected.Count})";
    public bool HasSelected => _selected.Count > 0;
    public bool HasAny => _all.Count > 0;
    public bool IsIdle => !IsBusy;

    private IReadOnlyList<long> Targets => OnlySelected ? _selected : _all;
    public string CountText => $"{Targets.Count} thí sinh · mỗi người một tệp trong ZIP";

    /// <summary>
    /// Choices wins when both boxes are ticked; with neither ticked the whole paper is exported.
    /// </summary>
    private PaperContent Content => ContentChoices ? PaperContent.Choices
                                   : ContentEssay  ? PaperContent.Essay
                                   : PaperContent.All;

    public string SuggestedZipName
    {
        get
        {
            var zipName = SubjectTitle + "_bai_lam" + Content switch
            {
                PaperContent.Choices => "_trac_nghiem",
                PaperContent.Essay => "_tu_luan",
                _ => "",
            };
            return ExamServer.SafeName(zipName + ".zip");
        }
    }

    /// <summary>
    /// Xuất mỗi thí sinh thành một tệp (PDF hoặc Word) trong ZIP. Tên tệp là `&lt;Sbd&gt;_&lt;Họ tên&gt;`.
    /// </summary>
    public async Task<(int written, IReadOnlyList<string> failed)> ExportAsync(string zipPath)
    {
        // Settings are read once before any await, so toggling options during the export cannot
        // mix formats or content within one ZIP.
        var ids = Targets;
        var content = Content;
        var pdf = AsPdf;
        var examDir = _state.Server.ExamDirectory;
        var failed = new List<string>();
        var written = 0;
        IsBusy = true;
        using var host = new PaperPreviewHost(Path.Combine(AppContext.BaseDirectory, "wwwroot"));
        // Ảnh có sẵn trong thư mục đề được phục vụ từ đây.
        host.AssetRootDir = examDir;
        try
        {
            // The host must be running before the loop, because each document is built against its
            // BaseUrl.
            host.Start();
            // Ghi vào tệp tạm rồi mới đổi tên: lỗi giữa chừng thì không để lại một ZIP dở dang nhìn như thật.
            var tmp = zipPath + ".tmp";
            await using (var fs = File.Create(tmp))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i < ids.Count; i++)
                {
                    var d = _state.Server.CandidateDetail(ids[i]);
                    // Progress is set before the item is processed. For example, the 3rd of 4
                    // shows 50%, and 100% is reached only after the loop.
                    Progress = i * 100.0 / ids.Count;
                    ProgressText = $"Đang xuất {i + 1}/{ids.Count}: {d?.Sbd} {d?.FullName}";
                    // A missing detail is skipped: it is neither counted as written nor listed in
                    // failed.
                    if (d == null) continue;
                    try
                    {
                        // PDF pages load images through the host, so they stay as links. The Word
                        // path embeds them because the .docx has no host to fetch from.
                        var html = CandidatePaperHtml.BuildDocument(d, content, host.BaseUrl, forWord: !pdf);
                        byte[] data;
                        if (pdf)
                        {
                            const string probe = "window.__stReady===true";
                            data = await SilentPrinter.RenderPdfAsync(html, probe);
                        }
                        else
                        {
                            // Clean scripts/base/stylesheets before converting to Word
                            const string probe = "window.__stReady===true";
                            // This strips scripts, base and every style except #st-css, then
                            // returns the rendered DOM as a full HTML string for the converter.
                            const string script = "(function(){document.querySelectorAll('script,base,style:not(#st-css)').forEach(function(e){e.remove();});return '<!DOCTYPE html>'+document.documentElement.outerHTML;})()";
                            var rendered = await SilentPrinter.RenderScriptAsync(html, probe, script);
                            if (string.IsNullOrEmpty(rendered))
                                throw new InvalidOperationException("WebView không trả về trang bài làm.");
                            // Nhúng ảnh vào bài làm, rồi đổi tiếp thành .docx.
                            rendered = HtmlAssets.EmbedImages(rendered, examDir);
                            data = await Task.Run(() => HtmlToWordHelper.ToDocx(rendered, false));
                        }
                        // Tên theo SBD + Họ tên: cho nhấp là biết ai. Gặp tên trùng (ít thấy, sau khi bỏ dấu) thì thêm số.
                        var baseName = ExamServer.SafeName($"{d.Sbd}_{d.FullName}");
                        var entryName = baseName + (pdf ? ".pdf" : ".docx");
                        // Names that differ only in case count as duplicates. "A.pdf" taken gives
                        // "A (2).pdf", then "A (3).pdf".
                        for (var k = 2; !used.Add(entryName); k++)
                            entryName = $"{baseName} ({k}){(pdf ? ".pdf" : ".docx")}";
                        var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
                        await using var es = entry.Open();
                        await es.WriteAsync(data);
                        written++;
                    }
                    catch (Exception ex)
                    {
                        // Ghi log crash + liệt kê cho người dùng.
                        Program.LogCrash("candidate-paper-export", ex);
                        // A failure only skips this candidate; the loop continues with the rest.
                        failed.Add($"{d.Sbd} {d.FullName}: {ex.Message}");
                    }
                }
            }
            // The temp file replaces zipPath only when at least one paper was written. Otherwise
            // an existing file at zipPath is left as it was.
            if (written > 0) File.Move(tmp, zipPath, overwrite: true);
            else File.Delete(tmp);
            Progress = 100;
            ProgressText = written > 0 ? $"Đã xuất {written} bài làm." : "Không xuất được bài nào.";
            return (written, failed);
        }
        finally { IsBusy = false; }
    }
}
