/*
 * Shows a window where the user picks one action from a grouped list. Each static factory supplies
 * its own item set and column count to the private constructor. The constructor groups the items
 * by their group label and binds the groups to the Groups control. A button with a string Tag
 * closes the window and returns that key, and the close handler returns null.
 */
using System.Linq;
using Avalonia.Controls;

namespace ZalbeTra.Server.App.Views
{
    /// <summary>
    /// Cửa sổ chọn một chức năng theo nhóm. Đóng với khoá của mục được chọn, hoặc null khi bấm Đóng.
    /// </summary>
    public partial class ActionPickerDialog : Window
    {
        /// <summary>
        /// Group labels for the report items. Items that share a label are shown together in one
        /// group.
        /// </summary>
        private const string BeforeExam = "Trước giờ thi";
        private const string Results = "Kết quả thi";
        private const string Analysis = "Thống kê và phân tích";
        private const string Manual = "Thực hành và tự luận (chấm tay)";

        /// <summary>
        /// Phần "Báo cáo" gom mọi đầu ra của một môn, chia theo bốn nhóm và xếp hai cột.
        /// </summary>
        public static ActionPickerDialog Reports(System.Collections.Generic.IReadOnlyCollection<string>? allowed = null)
        {
            // allowed RỖNG là "không mục nào" (không phải "không cắt"); chỉ null mới giữ đủ mọi mục.
            return new("Báo cáo", "In hoặc xuất dữ liệu", "Chọn loại báo cáo cho môn này.",
                allowed is null ? ReportItems : ReportItems.Where(p => allowed.Contains(p.Key)).ToArray(), 2);
        }

        /// <summary>
        /// Cách thêm thí sinh, xếp một cột.
        /// </summary>
        public static ActionPickerDialog AddCandidate()
        {
            // All three add-candidate items have the same group value, so they appear as a single
            // group in one column.
            return new("Thêm thí sinh", "Chọn cách thêm thí sinh", "Đưa thí sinh vào môn này.", AddCandidateItems, 1);
        }

        /// <summary>
        /// This constructor is private, so windows are created only through Reports and
        /// AddCandidate.
        /// </summary>
        private ActionPickerDialog(string title, string heading, string hint,
            System.Collections.Generic.IReadOnlyList<ActionPick> items, int columns)
        {
            InitializeComponent();
            Title = title;
            Heading.Text = heading;
            Hint.Text = hint;
            // A column count above 1 gives a 660-wide window for two columns, and any other value
            // gives 460.
            Width = columns > 1 ? 660 : 460;
            // GroupBy keeps groups in the order their labels first appear. The full ReportItems
            // list yields four groups with 2, 3, 3 and 2 items. An empty allowed list yields no
            // groups at all.
            Groups.ItemsSource = items.GroupBy(p => p.Group).Select(g => new ActionPickGroup(g.Key, g.ToList(), columns)).ToList();
        }

        private void OnPick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // A button without a string Tag is ignored, and the window stays open.
            if (sender is Button { Tag: string key }) Close(key);
        }

        /// <summary>
        /// Closing with null lets the caller tell a cancel apart from a pick.
        /// </summary>
        private void OnClose(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close(null);

        /// <summary>
        /// The first value of each entry is the key that the allowed filter in Reports matches and
        /// that OnPick returns.
        /// </summary>
        private static readonly ActionPick[] ReportItems =
        {
            new("entry-card", "🪪", "Thẻ / phiếu dự thi",  "Tài khoản, mật khẩu · in nhiều thẻ một trang",     BeforeExam),
            new("candidate-list", "📋", "Danh sách dự thi",  "Theo phòng · dán cửa phòng",                        BeforeExam),
            new("score-sheet",   "🖨",  "Bảng điểm",        "Điểm và kết quả · xuất Excel",                      Results),
            new("answer-sheet",  "📝", "Phiếu trả lời",    "Đáp án đã chọn · mỗi người 1 tờ",                   Results),
            new("candidate-paper", "📄", "Bài làm thí sinh", "Đề, câu trả lời, đáp án, điểm · Word/PDF",           Results),
            new("stats",         "📊", "Thống kê môn",      "Số liệu và phân bố điểm",                           Analysis),
            new("analysis",      "🔬", "Phân tích đề và câu hỏi", "Độ khó, độ phân biệt, phương án",              Analysis),
            new("student-analysis", "🧑‍🎓", "Phân tích thí sinh", "Mạnh, yếu theo phần",                            Analysis),
            new("practical",     "📦", "Xuất bài thực hành/tự luận", "Tệp nộp và bài tự luận (Word) · ZIP",          Manual),
            new("manual-score",  "💯", "Nhập điểm thực hành/tự luận", "Chấm từng bài · tự cộng vào Bảng điểm",       Manual)
        };

        private static readonly ActionPick[] AddCandidateItems =
        {
            new("manual",  "✏️", "Thêm thủ công", "Nhập từng thí sinh: SBD, họ tên, ngày sinh…", ""),
            new("library", "👥", "Chọn từ Thư viện", "Lấy học sinh đã có trong thư viện của tổ chức", ""),
            new("excel",   "⤓",  "Import từ Excel", "Nhập hàng loạt từ file .xlsx theo mẫu", "")
        };
    }
}
