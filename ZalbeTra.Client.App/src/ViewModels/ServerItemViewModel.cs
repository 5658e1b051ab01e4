/*
 * Observable view model for one server entry. Name, host and port are fixed, while the exam name,
 * the exam-open flag and selection raise change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalbeTra.Client.App.ViewModels;

public sealed partial class ServerItemViewModel : ObservableObject
{
    public string Name { get; }
    public string Host { get; }
    public int Port { get; }
    public string Endpoint => $"{Host}:{Port}";

    [ObservableProperty] private string _examName;
    [ObservableProperty] private bool _examOpen;
    [ObservableProperty] private bool _isSelected;

    /// <summary>
    /// This is derived from two generated properties, so the partial hooks below raise its
    /// notification whenever either one changes.
    /// </summary>
    public bool HasExamName => ExamOpen && !string.IsNullOrWhiteSpace(ExamName);

    public ServerItemViewModel(string name, string host, int port, string examName, bool examOpen)
    {
        // A blank name falls back to the host.
        Name = string.IsNullOrWhiteSpace(name) ? host : name;
        Host = host;
        Port = port;
        _examName = examName;
        _examOpen = examOpen;
    }

    partial void OnExamNameChanged(string value) => OnPropertyChanged(nameof(HasExamName));
    partial void OnExamOpenChanged(bool value) => OnPropertyChanged(nameof(HasExamName));
}
