using Avalonia.Controls;

namespace ZalbeTra.Server.App.Views;

/// <summary>
/// Màn chi tiết môn thi: tiêu đề, chip trạng thái, thanh tab và nội dung trang con.
/// Nội dung trang con được đổ vào một ContentControl, nên khi <c>SubjectDetailViewModel</c>
/// đổi trang con thì nội dung mới xuất hiện ngay mà không mở cửa sổ mới.
/// </summary>
public partial class SubjectDetailView : UserControl
{
    public SubjectDetailView()
    {
        // Loads the markup; without it the title, chips, tabs and page area never appear.
        InitializeComponent();
    }
}
