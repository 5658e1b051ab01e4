/* Bộ gõ của trang thi: new VietnameseInputMethod() đăng ký window.VietnameseIME; setMode(mode) chọn kiểu gõ.
   Kiểu 0 (tắt: chữ gõ vào ô nhập giữ nguyên, bộ gõ của máy lo dấu) là kiểu duy nhất trang thi truyền. */
function VietnameseInputMethod() {
  this.mode = 0;
  window.VietnameseIME = this;
}
VietnameseInputMethod.prototype.setMode = function (mode) { this.mode = mode | 0; };
