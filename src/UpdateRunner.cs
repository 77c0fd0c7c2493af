/*
 * Applies a client update described by a JSON plan whose path is the only argument. Run validates
 * the plan and its paths, checks the installer's size and SHA-256, waits up to 90 seconds for the
 * client process to exit, and honours a cancel marker. It then runs the installer hidden and
 * compares the installed package version with the plan. Each phase rewrites a JSON status file and
 * appends a log line beside it. Any exception reaches Main, which records a failed status and
 * returns 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

class UpdateRunner
{
    static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
    /// <summary>
    /// Set by Run. Main tests it for null to decide whether a failure can be recorded at all.
    /// </summary>
    static Dictionary<string, object> plan;
    /// <summary>
    /// Main only prompts and relaunches the client once it is known to have closed.
    /// </summary>
    static bool parentExited;
    static string Field(string key) { return Convert.ToString(plan[key]); }
    /// <summary>
    /// Wraps a value as one Windows command-line argument. Backslashes are doubled only before a
    /// quote or the closing quote, so C:\a\ becomes "C:\a\\".
    /// </summary>
    static string Quote(string value)
    {
        var sb = new StringBuilder("\"");
        int slashes = 0;
        foreach (char ch in value ?? "")
        {
            if (ch == '\\') { slashes++; continue; }
            if (ch == '"') sb.Append('\\', slashes * 2 + 1).Append('"');
            else sb.Append('\\', slashes).Append(ch);
            slashes = 0;
        }
        sb.Append('\\', slashes * 2).Append('"');
        return sb.ToString();
    }
    /// <summary>
    /// Overwrites the status file with the latest phase, then appends the same phase to a .log file
    /// of the same name.
    /// </summary>
    static void State(string phase, string message)
    {
        var status = new Dictionary<string, object>();
        status.Add("id", Field("id"));
        status.Add("phase", phase);
        status.Add("message", message);
        status.Add("version", Field("version"));
        status.Add("helperPid", Process.GetCurrentProcess().Id);
        status.Add("at", DateTime.UtcNow.ToString("o"));
        File.WriteAllText(Field("statusFile"), new JavaScriptSerializer().Serialize(status), Utf8);
        string log = Path.ChangeExtension(Field("statusFile"), "log");
        File.AppendAllText(log, DateTime.UtcNow.ToString("o") + " " + phase + " " + message + Environment.NewLine, Utf8);
    }
    static void Verify()
    {
        using (SHA256 h = SHA256.Create())
        using (var f = File.OpenRead(Field("installer")))
        {
            // The digest is compared as lowercase hex without dashes, so the plan's sha256 must be
            // written that way to match.
            if (f.Length != Convert.ToInt64(plan["bytes"]) || BitConverter.ToString(h.ComputeHash(f)).Replace("-", "").ToLowerInvariant() != Field("sha256"))
                throw new Exception("更新包校验失败，未执行更新。");
        }
    }
    [STAThread]
    static int Main(string[] args)
    {
        try
        {
            if (args.Length != 1) return 2;
            return Run(args[0]);
        }
        catch (Exception ex)
        {
            if (plan != null)
            {
                try { State("failed", ex.Message); } catch { }
                bool quiet = plan.ContainsKey("quiet") && Convert.ToBoolean(plan["quiet"]);
                // A quiet plan fails silently. Otherwise the user is told and the closed client is
                // started again.
                if (parentExited && !quiet)
                {
                    MessageBox.Show("更新未完成，请重新打开软件。详情已保存在更新日志中。\n" + ex.Message, "小北星空更新");
                    try
                    {
                        var info = new ProcessStartInfo(Path.Combine(Field("target"), "XiaobeiLocal.exe"));
                        info.WorkingDirectory = Field("target"); info.UseShellExecute = true;
                        Process.Start(info);
                    }
                    catch { }
                }
            }
            return 1;
        }
    }
    static int Run(string file)
    {
        plan = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(file, Encoding.UTF8));
        // Requires schema 1, a GUID id, and an absolute target containing the client marker file.
        Guid ignored; if (Convert.ToInt32(plan["schema"]) != 1 || !Guid.TryParse(Field("id"), out ignored) || !Path.IsPathRooted(Field("target")) || !File.Exists(Path.Combine(Field("target"), ".xiaobei-local-client"))) throw new Exception("更新计划或目标目录无效。");
        string root = Path.GetDirectoryName(Path.GetFullPath(file));
        foreach (string key in new[]{"statusFile","cancelFile"}) if (!Path.GetFullPath(Field(key)).StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("更新记录路径无效。");
        Verify();
        Process parent = null;
        // A pid with no running process raises ArgumentException and is treated as already exited.
        try { parent = Process.GetProcessById(Convert.ToInt32(plan["pid"])); } catch (ArgumentException) { }
        State("ready", "更新助手已就绪");
        if (parent != null) using (parent) if (!parent.WaitForExit(90000)) throw new Exception("客户端未能退出，已取消更新。");
        parentExited = true;
        // The cancel marker is honoured only after the client has gone.
        if (File.Exists(Field("cancelFile"))) throw new Exception("更新已取消。");
        // The installer is hashed again because it could have changed during the wait.
        Verify(); State("applying", "正在应用已校验的更新包");
        var start = new ProcessStartInfo(Field("installer"), "--update-install " + Quote(Field("target")));
        start.WorkingDirectory = Field("target"); start.UseShellExecute = false; start.CreateNoWindow = true; start.WindowStyle = ProcessWindowStyle.Hidden;
        using (var proc = Process.Start(start)) { proc.WaitForExit(); if (proc.ExitCode != 0) throw new Exception("更新程序未完成，退出码 " + proc.ExitCode + "。"); }
        var package = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Field("target"), "resources", "app", "package.json"), Encoding.UTF8));
        // The version must match the plan's string exactly.
        if (Convert.ToString(package["version"]) != Field("version")) throw new Exception("更新后版本未匹配，请查看更新日志。");
        State("complete", "更新成功，客户端已重新打开");
        return 0;
    }
}
