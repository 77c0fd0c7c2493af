using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Xunit;

// Runs the built helper as the client does, `mono UpdateRunner.exe <plan>`, on a quiet plan, an installer
// and a target folder laid out in a temporary folder.
public class UpdateRunnerTests : IDisposable
{
    const string InvalidPlan = "更新计划或目标目录无效。", InvalidPaths = "更新记录路径无效。";
    static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
    readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    readonly string folder, planFile, target, installer;
    readonly Dictionary<string, object> plan;

    public UpdateRunnerTests()
    {
        folder = Path.Combine(dir, "plan");
        planFile = Path.Combine(folder, "plan.json");
        target = Path.Combine(dir, "client app");
        installer = Path.Combine(folder, "installer");
        Directory.CreateDirectory(folder);
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(target, ".xiaobei-local-client"), "");
        File.WriteAllText(installer, "#!/bin/sh\ntouch \"$0.ran\"\n");
        Process.Start("chmod", "+x \"" + installer + "\"").WaitForExit();
        byte[] bytes = File.ReadAllBytes(installer);
        string sha256;
        using (var h = SHA256.Create()) sha256 = BitConverter.ToString(h.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        plan = new Dictionary<string, object> {
            { "schema", 1 }, { "id", Guid.NewGuid().ToString() }, { "target", target },
            { "statusFile", Path.Combine(folder, "status.json") }, { "cancelFile", Path.Combine(folder, "cancel") },
            { "installer", installer }, { "bytes", bytes.Length }, { "sha256", sha256 },
            { "version", "2.0.0" }, { "pid", int.MaxValue }, { "quiet", true } };
    }

    public void Dispose() { Directory.Delete(dir, true); }

    bool InstallerRan { get { return File.Exists(installer + ".ran"); } }

    // Writes the plan, then runs the helper on it, or on the given arguments.
    int Run(string args = null)
    {
        File.WriteAllText(planFile, new JavaScriptSerializer().Serialize(plan));
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Here, "UpdateRunner.exe") + "\" " + (args ?? "\"" + planFile + "\""));
        start.UseShellExecute = false;
        using (var helper = Process.Start(start))
        {
            if (!helper.WaitForExit(60000)) { helper.Kill(); Assert.Fail("the helper did not exit"); }
            return helper.ExitCode;
        }
    }

    void AssertFailed(string message)
    {
        Assert.Equal(1, Run());
        var status = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText((string)plan["statusFile"]));
        Assert.Equal("failed", status["phase"]);
        Assert.Equal(message, status["message"]);
    }

    [Fact]
    public void RefusesAWrongCommandLine()
    {
        Assert.Equal(2, Run(""));
        Assert.Equal(2, Run("\"" + planFile + "\" \"" + planFile + "\""));
        Assert.Equal(2, Directory.GetFiles(folder).Length);
    }

    [Fact]
    public void RejectsAnInvalidPlanOrPaths()
    {
        var cases = new[] {
            Tuple.Create("schema", (object)2, InvalidPlan), Tuple.Create("id", (object)"not-a-guid", InvalidPlan),
            Tuple.Create("target", (object)"client app", InvalidPlan), Tuple.Create("target", (object)folder, InvalidPlan),
            Tuple.Create("statusFile", (object)(folder + ".json"), InvalidPaths),
            Tuple.Create("cancelFile", (object)(folder + "-cancel"), InvalidPaths) };
        foreach (var c in cases)
        {
            object saved = plan[c.Item1];
            plan[c.Item1] = c.Item2;
            AssertFailed(c.Item3);
            plan[c.Item1] = saved;
        }
        Assert.False(InstallerRan);
    }

    [Fact]
    public void RefusesAnInstallerThatFailsItsCheck()
    {
        plan["bytes"] = (int)plan["bytes"] + 1;
        AssertFailed("更新包校验失败，未执行更新。");
        plan["bytes"] = (int)plan["bytes"] - 1;
        plan["sha256"] = new string('0', 64);
        AssertFailed("更新包校验失败，未执行更新。");
        Assert.False(InstallerRan);
    }

    [Fact]
    public void HonoursTheCancelMarker()
    {
        File.WriteAllText((string)plan["cancelFile"], "");
        AssertFailed("更新已取消。");
        Assert.False(InstallerRan);
    }

    [Fact]
    public void GivesUpWhenTheClientDoesNotClose()
    {
        using (var client = Process.Start("sleep", "60"))
        {
            plan["pid"] = client.Id;
            AssertFailed("客户端未能退出，已取消更新。");
            client.Kill();
        }
        Assert.False(InstallerRan);
    }
}
