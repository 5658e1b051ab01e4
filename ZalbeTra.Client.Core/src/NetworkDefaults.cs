namespace ZalbeTra.Client.Core;

// Địa chỉ mặc định của máy chấm: web + hub SignalR cùng cổng (mặc định 5000), hub thi ở /hub/exam.
public static class NetworkDefaults
{
    public const int Port = 5000;
    public const string HubPath = "/hub/exam";

    public static string HubUrl(string host, int port) => $"http://{host}:{port}{HubPath}";
}
