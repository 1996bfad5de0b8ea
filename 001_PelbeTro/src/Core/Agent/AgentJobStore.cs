/*
 * Writes a job, and optionally its spec, as indented JSON under the user's roaming application
 * data folder, with one folder per job id. Each path lookup creates the folder if it is missing.
 * Both save methods swallow every exception, so a failed write never stops a running job.
 */
using System.IO;
using Newtonsoft.Json;

namespace PelbeTro.Core.Agent;

/// <summary>
/// 任务的应用沙箱持久化：ApplicationData\PelbeTro\jobs\{jobId}\job.json。
/// </summary>
public static class AgentJobStore
{
    public static string RootDirectory
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelbeTro", "jobs");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string DirectoryOf(string jobId)
    {
        var dir = Path.Combine(RootDirectory, jobId);
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static void Save(AgentJob job)
    {
        try
        {
            var file = Path.Combine(DirectoryOf(job.Id), "job.json");
            File.WriteAllText(file, JsonConvert.SerializeObject(job, Formatting.Indented));
        }
        catch (Exception) { /* 持久化失败不影响运行 */ }
    }

    /// <summary>规格单独落盘便于查看（可选）。</summary>
    public static void SaveSpec(AgentJob job)
    {
        // Without a spec, nothing is written, and an existing spec.json is left as it was.
        if (job.Spec is null) return;
        try
        {
            var file = Path.Combine(DirectoryOf(job.Id), "spec.json");
            File.WriteAllText(file, JsonConvert.SerializeObject(job.Spec, Formatting.Indented));
        }
        catch (Exception) { }
    }
}
