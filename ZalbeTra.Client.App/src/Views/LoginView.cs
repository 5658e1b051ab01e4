/*
 * Builds a two-step login card in code, bound to a MainWindowViewModel taken from DataContext.
 * IsCodeChecked switches between the code step and the password step. The two steps are bound to
 * opposite values of that flag, so only one shows at a time. LookupCommand moves from the first
 * step to the second, and BackToCodeCommand returns. Enter in each box runs that step's command,
 * focus follows whichever step is showing, and LoginError appears below both steps.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ZalbeTra.Client.App.ViewModels;

namespace ZalbeTra.Client.App.Views;

/// <summary>Two-step login: the student code, then the password. Built in code like MainWindow.</summary>
public sealed class LoginView : UserControl
{
    public LoginView()
    {
        // Resolved on every key press, so the Enter handlers use whatever DataContext is current
        // at that moment. When it is not a MainWindowViewModel, Enter does nothing.
        MainWindowViewModel? Vm() => DataContext as MainWindowViewModel;

        // TextBox.Text binds two-way by default, so LoginCode follows the box as the user types
        // and is current when Enter runs the lookup.
        var code = new TextBox { PlaceholderText = "Mã thí sinh", FontSize = 18, Padding = new Thickness(10, 8), [!TextBox.TextProperty] = new Binding("LoginCode") };
        code.KeyDown += (_, e) => { if (e.Key == Key.Enter) Vm()?.LookupCommand.Execute(null); };
        var password = new TextBox { PlaceholderText = "Mật khẩu", PasswordChar = '●', FontSize = 18, Padding = new Thickness(10, 8), [!TextBox.TextProperty] = new Binding("LoginPassword") };
        // Enter here runs LoginCommand, the same command bound to step 2's login button.
        password.KeyDown += (_, e) => { if (e.Key == Key.Enter) Vm()?.LoginCommand.Execute(null); };

        // Shown while IsCodeChecked is false. Its button is disabled while IsLoggingIn is true,
        // the same flag that disables the login button in step 2.
        var step1 = new StackPanel
        {
            Spacing = 10,
            [!Visual.IsVisibleProperty] = new Binding("!IsCodeChecked"),
            Children =
            {
                new TextBlock { Classes = { "muted" }, TextWrapping = TextWrapping.Wrap, Text = "Nhập mã thí sinh (giám thị phát)." },
                code,
                new Button
                {
                    Classes = { "primary" }, Content = "Tiếp tục", HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    [!Button.CommandProperty] = new Binding("LookupCommand"),
                    [!InputElement.IsEnabledProperty] = new Binding("!IsLoggingIn")
                }
            }
        };
        // The empty star column takes the spare width, which pushes the back and login buttons to
        // the right edge. Only the login button is disabled during IsLoggingIn.
        var step2 = new StackPanel
        {
            Spacing = 10,
            [!Visual.IsVisibleProperty] = new Binding("IsCodeChecked"),
            Children =
            {
                new TextBlock { [!TextBlock.TextProperty] = new Binding("LookedUpName"), FontSize = 18, FontWeight = FontWeight.SemiBold },
                new TextBlock { Classes = { "muted" }, [!TextBlock.TextProperty] = new Binding("LoginCode") { StringFormat = "Mã: {0}" } },
                password,
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                    ColumnSpacing = 8,
                    Children =
                    {
                        new Button { [Grid.ColumnProperty] = 1, Classes = { "ghost" }, Content = "◀ Đổi mã", [!Button.CommandProperty] = new Binding("BackToCodeCommand") },
                        new Button
                        {
                            [Grid.ColumnProperty] = 2, Classes = { "primary" }, Content = "Đăng nhập",
                            [!Button.CommandProperty] = new Binding("LoginCommand"),
                            [!InputElement.IsEnabledProperty] = new Binding("!IsLoggingIn")
                        }
                    }
                }
            }
        };
        // Each step puts the caret in its own box when it shows.
        void FocusWhenShown(Control panel, TextBox box) => panel.PropertyChanged += (_, e) =>
        {
            // Focus is posted to the UI dispatcher instead of being called inline, so it runs
            // after the visibility change has been processed.
            if (e.Property == Visual.IsVisibleProperty && panel.IsVisible) Dispatcher.UIThread.Post(() => box.Focus());
        };
        FocusWhenShown(step1, code);
        FocusWhenShown(step2, password);
        // Showing the whole view does not change either step's own IsVisible, so the handlers
        // above stay silent. This handler focuses the box of whichever step is current.
        PropertyChanged += (_, e) =>
        {
            if (e.Property == Visual.IsVisibleProperty && IsVisible) Dispatcher.UIThread.Post(() => (step1.IsVisible ? code : password).Focus());
        };

        // The error line sits outside both steps, so it shows under either one. It is hidden
        // whenever LoginError is null or empty.
        Content = new Border
        {
            Classes = { "card" },
            Width = 420,
            Padding = new Thickness(28),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new TextBlock { Classes = { "h1" }, Text = "Đăng nhập" },
                    step1,
                    step2,
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("LoginError"),
                        Foreground = AppBrushes.Get("DangerBrush"),
                        TextWrapping = TextWrapping.Wrap,
                        [!Visual.IsVisibleProperty] = new Binding("LoginError") { Converter = StringConverters.IsNotNullOrEmpty }
                    }
                }
            }
        };
    }
}
