using Obrovex.Core.Safety;
using Obrovex.Core.Tools;
using Obrovex.Tools;

namespace Obrovex.Tests;

public sealed class DesktopToolTests : IDisposable
{
    private readonly TempFolder ws = new();

    public void Dispose() => ws.Dispose();

    private ITool Tool(string name, AppCatalog? apps = null, TimeProvider? clock = null) =>
        DefaultTools.Create(DefaultTools.UserFolders(ws.Path), apps ?? new AppCatalog([]), clock ?? TimeProvider.System, ws["backups"])
            .Single(t => t.Spec.Name == name);

    private static Task<ToolOutcome> Run(ITool tool, object args) => tool.ExecuteAsync(Json.Args(args), CancellationToken.None);

    [Fact]
    public async Task DateTimeGivesTheClocksDayAndTime()
    {
        var clock = new FixedClock(new DateTimeOffset(2026, 12, 14, 9, 5, 0, TimeSpan.FromHours(3)));

        var outcome = await Run(Tool("get_datetime", clock: clock), new { });

        Assert.True(outcome.Success);
        Assert.Equal("اليوم الاثنين 14/12/2026، والساعة 09:05.", outcome.Message);
    }

    [Fact]
    public async Task OpenAppStartsNothingUnlessTheNameIsCertain()
    {
        foreach (var name in new[] { "برنامج الرواتب", "برنامج الرواتب - تحديث" })
            File.WriteAllText(ws[name + ".lnk"], "");
        var tool = Tool("open_app", new AppCatalog([ws.Path]));

        var unknown = await Run(tool, new { name = "برنامج المخازن" });
        var loose = await Run(tool, new { name = "الرواتب" });

        Assert.False(unknown.Success);
        Assert.Contains("ما لكيت برنامج", unknown.Message);
        Assert.False(loose.Success);
        Assert.Contains("برنامج الرواتب - تحديث", loose.Message);
        Assert.Contains("الأقرب:", loose.Message);
    }

    [Fact]
    public async Task OpenFileRunsNoProgramOrScript()
    {
        File.WriteAllText(ws["setup.exe"], "");
        File.WriteAllText(ws["تحديث.BAT"], "");
        var tool = Tool("open_file");

        foreach (var name in new[] { "setup.exe", "تحديث.BAT" })
        {
            var outcome = await Run(tool, new { path = ws[name] });

            Assert.False(outcome.Success);
            Assert.Contains(name, outcome.Message);
        }
    }

    [Fact]
    public async Task RecycleRefusesARootAndAMissingFile()
    {
        var tool = Tool("recycle_file");

        var root = await Run(tool, new { path = ws.Path });
        var missing = await Run(tool, new { path = ws["none.txt"] });

        Assert.Equal("ما أحذف مجلد رئيسي مثل المستندات أو سطح المكتب.", root.Message);
        Assert.Equal("الملف غير موجود.", missing.Message);
        Assert.True(Directory.Exists(ws.Path));
    }

    [Fact]
    public async Task VolumeAndShutdownRefuseMissingOrWrongArguments()
    {
        var volume = await Assert.ThrowsAsync<ToolArgumentException>(() => Run(Tool("set_volume"), new { }));
        var shutdown = Assert.Throws<ToolArgumentException>(() =>
            Tool("shutdown_computer").DescribeForConfirmation(Json.Args(new { action = "sleep" })));

        Assert.Equal("حدد المستوى أو الكتم.", volume.Message);
        Assert.Equal("العملية لازم تكون shutdown أو restart.", shutdown.Message);
    }
}
