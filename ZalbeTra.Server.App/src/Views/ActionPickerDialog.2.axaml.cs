/*
 * Shows a window of selectable action cards and returns the chosen card's key as the dialog
 * result. The two static factories pick an item array and header texts, then hand them to the
 * private constructor, which binds the items to the list. Clicking a card closes the window with
 * that card's key; the close handler returns null instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace ZalbeTra.Server.App.Views;

/// <summary>Hộp "Chọn chức năng": danh sách thao tác dạng thẻ (để dùng được hết chiều ngang, rõ ràng hơn menu ngang).</summary>
public partial class ActionPickerDialog : Window
{
    /// <summary>
    /// Each entry's first value is the key returned to the caller, and array order is display
    /// order.
    /// </summary>
    private static readonly ActionPick[] ReportItems =
    [
        new("entry-card", "🪪", "Thẻ / phiếu dự thi", "Tài khoản/mật khẩu · in N-up để cắt"),
        new("candidate-list", "📋", "Danh sách dự thi", "Theo phòng · dán cửa phòng"),
        new("score-sheet", "🖨", "Bảng điểm", "Điểm + kết quả · xuất Excel"),
        new("answer-sheet", "📝", "Phiếu trả lời", "Mọi thí sinh đã nộp · mỗi người 1 tờ"),
        new("stats", "📊", "Thống kê môn", "Số liệu + phân bố điểm"),
        new("analysis", "🔬", "Phân tích đề & câu hỏi", "Độ khó, độ phân biệt, phương án"),
        new("student-analysis", "🧑\u200D🎓", "Phân tích thí sinh", "Mạnh/yếu theo phần"),
        new("practical", "📦", "Xuất bài thực hành/Tự luận", "Gói bài nộp tệp + bài tự luận (Word) của cả môn để chấm tay"),
        new("manual-score", "💯", "Nhập điểm thực hành/Tự luận", "Mở bài từng thí sinh, nhập điểm · tự cộng vào Bảng điểm"),
    ];

    private static readonly ActionPick[] AddCandidateItems =
    [
        new("manual", "✏\uFE0F", "Thêm thủ công", "Nhập từng thí sinh: SBD, họ tên, ngày sinh…"),
        new("library", "👥", "Chọn từ Thư viện", "Lấy học sinh đã có trong thư viện của tổ chức"),
        new("excel", "⤓", "Import từ Excel", "Nhập hàng loạt từ file .xlsx theo mẫu"),
    ];

    /// <summary><paramref name="allowed"/> null = hiện cả 9; có tập key = chỉ hiện các loại báo cáo có key nằm trong tập.</summary>
    public static ActionPickerDialog? Reports(IReadOnlyCollection<string>? allowed = null) =>
        new("Báo cáo", "Chọn loại báo cáo", "In hoặc xuất dữ liệu cho môn này.",
            allowed is null ? ReportItems : [.. ReportItems.Where(p => allowed.Contains(p.Key))]);

    public static ActionPickerDialog? AddCandidate() =>
        new("Thêm thí sinh", "Chọn cách thêm thí sinh", "Đưa thí sinh vào môn này.", AddCandidateItems);

    private ActionPickerDialog(string title, string heading, string hint, IReadOnlyList<ActionPick> items)
    {
        // This must run before the next lines, because Heading, Hint and Items are only assigned
        // by it.
        InitializeComponent();
        Title = title;
        Heading.Text = heading;
        Hint.Text = hint;
        Items.ItemsSource = items;
    }

    private void OnPick(object? sender, RoutedEventArgs e)
    {
        // A button whose Tag is not a string is ignored, and the window stays open.
        if (sender is Button b && b.Tag is string key) Close(key);
    }

    /// <summary>
    /// A null result lets callers tell cancel apart from any picked key.
    /// </summary>
    private void OnClose(object? sender, RoutedEventArgs e) => Close(null);
}
