/*
 * Runs the built update helper under mono against a freshly built temp tree and checks its exit
 * code, the JSON status file, the status log, and whether package.json appeared in the target or
 * the client relaunched. The constructor builds a valid plan for each test. Each test edits that
 * plan, and Run serialises it to plan.json before watching the process. AssertFailed works on a
 * copy so several bad values can be tried in turn against the same baseline.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// Runs the built helper as the client does (under xvfb-run) on a quiet plan, the stand-in installer
// carrying 2.0.0 and a target, with a space in its path, that holds the stand-in client.
public class UpdateRunnerTests : IDisposable
{
    const string InvalidPlan = "更新计划或目标目录无效。", InvalidPaths = "更新记录路径无效。", BadInstaller = "更新包校验失败，未执行更新。";
    static readonly string Here = AppDomain.CurrentDomain.BaseDirectory, Stubs = Path.Combine(Here, "../../../../stubs/");
    /// <summary>
    /// A GUID-named directory per test instance keeps tests from sharing files; Dispose deletes it
    /// recursively.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), folder, target, package;
    Dictionary<string, object> plan;
    int presses;

    public UpdateRunnerTests()
    {
        folder = Path.Combine(dir, "plan");
        target = Path.Combine(dir, "client app");
        package = Path.Combine(target, "resources/app/package.json");
        string installer = Path.Combine(folder, "installer");
        Directory.CreateDirectory(folder);
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(target, ".xiaobei-local-client"), "");
        // Mono's File.Copy keeps the stand-ins' execute bit.
        File.Copy(Stubs + "client.sh", Path.Combine(target, "XiaobeiLocal.exe"));
        File.Copy(Stubs + "installer.sh", installer);
        // The version is rewritten before the bytes are read, so the plan's size and hash describe
        // the rewritten installer.
        File.WriteAllText(installer, File.ReadAllText(installer).Replace("0.0.0", "2.0.0"));
        byte[] bytes = File.ReadAllBytes(installer);
        plan = new Dictionary<string, object> {
            { "schema", 1 }, { "id", Guid.NewGuid().ToString() }, { "target", target }, { "version", "2.0.0" },
            { "statusFile", Path.Combine(folder, "status.json") }, { "cancelFile", Path.Combine(folder, "cancel") },
            { "installer", installer }, { "bytes", bytes.Length }, { "pid", int.MaxValue }, { "quiet", true },
            { "sha256", BitConverter.ToString(SHA256.Create().ComputeHash(bytes)).Replace("-", "").ToLowerInvariant() } };
    }

    public void Dispose() { Directory.Delete(dir, true); }

    bool Relaunched { get { return File.Exists(Path.Combine(target, "started.log")); } }

    // Writes the plan and runs the helper in its folder, pressing Return each second when asked.
    // The client must not start while the helper runs.
    int Run(string args = "plan.json", bool pressReturn = false)
    {
        File.WriteAllText(Path.Combine(folder, "plan.json"), new JavaScriptSerializer().Serialize(plan));
        // The executable path is quoted, but args is appended raw, so "plan.json plan.json"
        // reaches the helper as two arguments.
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Here, "UpdateRunner.exe") + "\" " + args) { UseShellExecute = false, WorkingDirectory = folder };
        using (var helper = Process.Start(start))
        {
            // Polls once a second. At the 60th timeout the helper is killed and the test fails, so
            // a hang costs about a minute.
            for (int i = 0; !helper.WaitForExit(1000); i++)
            {
                if (i == 60) { helper.Kill(); Assert.Fail("the helper did not exit"); }
                Assert.False(Relaunched);
                if (pressReturn) { presses++; Process.Start("xdotool", "key Return").WaitForExit(); }
            }
            return helper.ExitCode;
        }
    }

    string Status()
    {
        var status = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText((string)plan["statusFile"]));
        // Flattens the status into "phase message id version", which the tests compare as one
        // string.
        return status["phase"] + " " + status["message"] + " " + status["id"] + " " + status["version"];
    }

    // Runs the helper on the plan, with key set to value if one is given, and checks that it fails with message.
    void AssertFailed(string message, string key = null, object value = null)
    {
        var kept = plan;
        // A shallow copy keeps the changed key out of the baseline, which is restored afterwards
        // for the next call.
        plan = new Dictionary<string, object>(plan);
        if (key != null) plan[key] = value;
        Assert.Equal(1, Run());
        // The space after the message stops a longer message with the same beginning from passing.
        Assert.StartsWith("failed " + message + " ", Status());
        plan = kept;
    }

    [Fact]
    public void AppliesAnUpdate()
    {
        Assert.Equal(0, Run());
        Assert.Equal("complete 更新成功，客户端已重新打开 " + plan["id"] + " 2.0.0", Status());
        var log = File.ReadAllLines(Path.Combine(folder, "status.log"));
        // The second space-separated field of each status.log line is the phase; exactly these
        // three, in order, must appear.
        Assert.Equal(new[] { "ready", "applying", "complete" }, Array.ConvertAll(log, line => line.Split(' ')[1]));
        Assert.Contains("\"version\":\"2.0.0\"", File.ReadAllText(package));
    }

    [Fact]
    public void RefusesAWrongCommandLine()
    {
        Assert.Equal(2, Run(""));
        Assert.Equal(2, Run("plan.json plan.json"));
        // Only plan.json and the installer remain, so a refused command line writes no status
        // file.
        Assert.Equal(2, Directory.GetFiles(folder).Length);
    }

    [Fact]
    public void RejectsAnInvalidPlanOrPaths()
    {
        AssertFailed(InvalidPlan, "schema", 2);
        AssertFailed(InvalidPlan, "id", "not-a-guid");
        // A relative target and the plan folder itself are both rejected.
        AssertFailed(InvalidPlan, "target", "client app");
        AssertFailed(InvalidPlan, "target", folder);
        // These sibling paths sit outside the plan folder.
        AssertFailed(InvalidPaths, "statusFile", folder + ".json");
        AssertFailed(InvalidPaths, "cancelFile", folder + "-cancel");
        Assert.False(File.Exists(package));
    }

    [Fact]
    public void RefusesAnInstallerThatFailsItsCheck()
    {
        AssertFailed(BadInstaller, "bytes", (int)plan["bytes"] + 1);
        AssertFailed(BadInstaller, "sha256", new string('0', 64));
        Assert.False(File.Exists(package));
    }

    [Fact]
    public void HonoursTheCancelMarkerQuietly()
    {
        File.WriteAllText((string)plan["cancelFile"], "");
        AssertFailed("更新已取消。");
        // Waits so that a client started by mistake has time to write started.log.
        Thread.Sleep(1000);
        Assert.False(File.Exists(package) || Relaunched);
    }

    [Fact]
    public void GivesUpWhenTheClientDoesNotClose()
    {
        using (var client = Process.Start("sleep", "60"))
        {
            AssertFailed("客户端未能退出，已取消更新。", "pid", client.Id);
            client.Kill();
        }
        Assert.False(File.Exists(package));
    }

    [Fact]
    public void FailsOnAnInstallerErrorOrAVersionMismatch()
    {
        // A file named resources blocks creating resources/app, so the installer exits with code
        // 1.
        File.WriteAllText(Path.Combine(target, "resources"), "");
        AssertFailed("更新程序未完成，退出码 1。");
        File.Delete(Path.Combine(target, "resources"));
        // The installer writes 2.0.0, so expecting 2.0.1 fails the version check after installing.
        AssertFailed("更新后版本未匹配，请查看更新日志。", "version", "2.0.1");
    }

    [Fact]
    public void TellsTheUserAndStartsTheClientAgain()
    {
        // Non-quiet mode waits on a message box that Run dismisses with Return presses. The cancel
        // marker forces the failure, after which the client must relaunch within about five
        // seconds.
        plan["quiet"] = false;
        File.WriteAllText((string)plan["cancelFile"], "");
        Assert.Equal(1, Run(pressReturn: true));
        Assert.True(presses > 0, "no message box kept the helper waiting");
        for (int i = 0; i < 50 && !Relaunched; i++) Thread.Sleep(100);
        Assert.True(Relaunched);
    }
}
