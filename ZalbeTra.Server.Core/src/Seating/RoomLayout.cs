namespace ZalbeTra.Server.Core.Seating {
    /// <summary>
    /// Mask sơ đồ phòng thi — một chuỗi ký tự 0/1 độ dài rows*cols (hàng từ trên xuống, cột
    /// từ trái qua). '1' là <b>ghế mở</b>, '0' là <b>vị trí trống</b> (lối đi / bục /
    /// khoảng trống không có ghế).
    ///
    /// Cột xếp gọn: "11011" → 4 ghế cột 0,1,3,4 ở cùng hàng (cột 2 là vị trí trống, không
    /// ghế nào trong hàng ngồi đó).
    /// </summary>
    public static class RoomLayout {
        /// <summary>true khi có mask dùng được (đủ độ dài rows*cols). null/rỗng/sai → không
        /// có mask → mọi ô đều mở.</summary>
        public static bool HasMask(string? layout, int rows, int cols) {
            // A mask of the wrong length counts as no mask at all, which makes every cell open
            // rather than indexing past the string.
            return !string.IsNullOrEmpty(layout) && rows > 0 && cols > 0 && layout.Length == rows * cols;
        }

        /// <summary>Ô (r, c) có trong layout không?</summary>
        public static bool IsOn(string? layout, int rows, int cols, int r, int c) {
            if (!HasMask(layout, rows, cols)) {
                return true;
            }
            // Row-major index: with cols = 5, cell (1, 3) maps to 8. An out-of-range r or c can
            // still land inside the string, so callers must pass in-range coordinates.
            int idx = (r * cols) + c;
            // Any character other than '0' counts as a seat, not only '1'.
            return idx >= 0 && idx < layout!.Length && layout[idx] != '0';
        }

        /// <summary>Số ghế mở = số ô khác '0' trong mask (không có mask → rows*cols).</summary>
        public static int Count(string? layout, int rows, int cols) {
            // Checked before HasMask so that non-positive sizes return 0 instead of rows*cols,
            // which could be positive, e.g. (-2) * (-3).
            if (rows <= 0 || cols <= 0) {
                return 0;
            }
            if (!HasMask(layout, rows, cols)) {
                return rows * cols;
            }
            int n = 0;
            // Counts with the same rule as IsOn (anything but '0'), so Count always equals
            // EnabledCells(...).Count for positive sizes.
            foreach (char ch in layout!) {
                if (ch != '0') {
                    n++;
                }
            }
            return n;
        }

        /// <summary>Danh sách ô mở theo thứ tự hàng trên, hàng giữa, hàng dưới; trong 1 hàng
        /// trái qua phải. Không mask → mọi ô ((0,0),(0,1),…,(rows-1,cols-1)).</summary>
        public static System.Collections.Generic.List<(int r, int c)> EnabledCells(string? layout, int rows, int cols) {
            var list = new System.Collections.Generic.List<(int r, int c)>();
            // With rows or cols ≤ 0 the loops do not run and the list is empty.
            for (int r = 0; r < rows; r++) {
                for (int c = 0; c < cols; c++) {
                    if (IsOn(layout, rows, cols, r, c)) {
                        list.Add((r, c));
                    }
                }
            }
            return list;
        }

        /// <summary>Mask "toàn bộ mở" cho đúng kích thước rows*cols. rows/cols ≤ 0 → "".</summary>
        public static string AllOn(int rows, int cols) {
            if (rows <= 0 || cols <= 0) {
                return "";
            }
            return new string('1', rows * cols);
        }
    }
}
