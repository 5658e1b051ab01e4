using ZalbeTra.Client.Core;
using ZalbeTra.Server.Core;
using Xunit;

namespace ZalbeTra.Tests;

/// <summary>The client's practical folders against a real exam server: template down, work files up.</summary>
public class ClientCorePracticalTests
{
    [Fact]
    public async Task Folder_gets_its_template_and_new_changed_and_deleted_files_reach_the_server()
    {
        var db = await ServerKit.NewExamAsync("""
            INSERT INTO question (id, type, html, score, allowed_choices, display_type) VALUES (6, 4, 'Sửa <a href="assets/mau.txt">mau.txt</a>', 2, 0, 5);
            INSERT INTO test_question (test_id, question_id, display_index) VALUES (1, 6, 5);
            """);
        Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(db)!, "assets"));
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(db)!, "assets", "mau.txt"), "mẫu đề");
        await using var server = await ServerKit.StartAsync(db);
        await using var hub = await ServerKit.ConnectAsync(server);
        Assert.True((await hub.LoginAsync("SV001", "", "M1"))!.Ok);
        var practical = (await hub.JoinSubjectAsync(1, "M1"))!.Paper!.Practical!;
        var logs = new List<string>();
        using var sync = new PracticalFolderSync($"http://127.0.0.1:{server.Port}/", practical, ServerKit.TempDir(), logs.Add);

        await sync.PrepareAsync();
        var dir = sync.FolderOf(6)!;
        Assert.Equal("mẫu đề", File.ReadAllText(Path.Combine(dir, "mau.txt")));
        // An untouched template is no work: nothing sent, nothing counted.
        Assert.Equal(0, (await sync.SyncAsync())[6]);
        Assert.Empty(server.PracticalFilesFor(1, 1, 6));

        Directory.CreateDirectory(Path.Combine(dir, "src"));
        File.WriteAllText(Path.Combine(dir, "src", "bai.txt"), "lời giải");
        File.WriteAllText(Path.Combine(dir, "nhap.tmp"), "bỏ qua");
        File.AppendAllText(Path.Combine(dir, "mau.txt"), " đã sửa");
        Assert.Equal(2, (await sync.SyncAsync())[6]);
        Assert.Equal(new[] { new PracticalFileDto("mau.txt", 22), new PracticalFileDto("src/bai.txt", 12) }, server.PracticalFilesFor(1, 1, 6));

        File.Delete(Path.Combine(dir, "mau.txt"));
        Assert.Equal(1, (await sync.SyncAsync())[6]);
        Assert.Equal("src/bai.txt", Assert.Single(server.PracticalFilesFor(1, 1, 6)).Name);
        Assert.Empty(logs);
    }
}
