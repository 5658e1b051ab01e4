using System;
using ZalbeTra.Server.Core;
using ZalbeTra.Server.Core.Discovery;
using ZalbeTra.Shared.Discovery;

namespace ZalbeTra.Server.App;

/// <summary>
/// Сервер отвечает LAN-клиентам на UDP-discovery.
/// Если экзамен поднят, в ответе его порт и имя; иначе сервер объявляет себя свободным.
/// </summary>
internal static class LanPresence
{
    private static DiscoveryResponder? _responder;
    private static volatile ExamServer? _exam;

    /// <summary>
    /// Поднимает ответчик discovery. Идемпотентно (повторный вызов — no-op).
    /// </summary>
    public static void Start()
    {
        if (_responder != null) return;
        try
        {
            // The offer is rebuilt through this callback, so each reply reflects the current exam.
            var r = new DiscoveryResponder(BuildOffer, null);
            r.Start();
            // Assigned only after Start succeeds, so a failed start lets a later call retry.
            _responder = r;
        }
        catch (Exception ex) { Program.LogCrash("discovery", ex); }
    }

    /// <summary>Экзамен поднят — отдаём его порт/имя в offer.</summary>
    public static void SetExam(ExamServer server) => _exam = server;

    /// <summary>Экзамен остановлен — снова даём «свободен».</summary>
    public static void ClearExam(ExamServer server)
    {
        // Clear only when the stopping server is still the announced one, so an older exam
        // stopping cannot erase a newer exam's offer.
        if (_exam == server) _exam = null;
    }

    private static ServerOffer BuildOffer()
    {
        // Read the volatile field once so the null check and the fields used below come from the
        // same instance, even if ClearExam runs in between.
        var exam = _exam;
        var ip = LanAddress.GetLocalIPv4();
        if (exam is not null)
            return new ServerOffer(Environment.MachineName, ip, exam.Port, exam.ExamName, "1", true);
        return new ServerOffer(Environment.MachineName, ip, ExamServer.DefaultPort, "", "1", false);
    }
}
