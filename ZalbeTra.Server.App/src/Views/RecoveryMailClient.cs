using System.Net.Mail;

namespace ZalbeTra.Server.App.Views;

/// <summary>E-mail khôi phục tài khoản: chỉ phần kiểm tra địa chỉ mà hộp "Cần email khôi phục" gọi.</summary>
public static class RecoveryMailClient
{
    public static bool IsValidEmail(string email)
        => email.Length is > 3 and <= 254 && MailAddress.TryCreate(email, out var a) && a.Address == email && a.Host.Contains('.');
}
