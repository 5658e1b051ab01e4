namespace ZalbeTra.Server.Core;

/// <summary>
/// Tên ô NGƯỜI ĐỌC THẤY — bản server.
///
/// Ô lưu dạng "hàng,cột" (đếm từ 0). Rỗng thì trả về "", tên không đúng dạng giữ nguyên.
/// </summary>
public static class SeatFormat
{
    /// <summary>
    /// With cols above zero the label is a row-major number, e.g. "1,2" with 5 columns gives 8.
    /// Otherwise it is "H2C3".
    /// </summary>
    public static string Display(string? seat, int cols) =>
        TryParse(seat, out int row, out int col)
            ? (cols <= 0 ? $"H{row + 1}C{col + 1}" : (row * cols + col + 1).ToString())
            : seat ?? "";

    /// <summary>
    /// Khóa sắp xếp theo ô, tính theo số cột hiện tại — phải tính LẠI khi cột đổi, không lưu.
    /// Tên không đúng dạng "hàng,cột" cho khóa 0.
    /// </summary>
    public static int Order(string? seat, int cols)
    {
        if (!TryParse(seat, out int row, out int col)) return 0;
        // Without a column count, rows are weighted by 1000, e.g. "1,2" gives 1003. Order holds
        // while column indexes stay below 1000.
        return cols <= 0 ? row * 1000 + col + 1 : row * cols + col + 1;
    }

    private static bool TryParse(string? seat, out int row, out int col)
    {
        row = 0;
        col = 0;
        if (string.IsNullOrEmpty(seat)) return false;
        var parts = seat.Split(',');
        return parts.Length == 2 && int.TryParse(parts[0], out row) && int.TryParse(parts[1], out col);
    }
}
