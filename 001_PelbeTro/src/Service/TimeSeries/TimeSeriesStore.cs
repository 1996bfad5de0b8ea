/*
 * Persists chart datasets and fetch tasks as one compact JSON file each in a TimeSeries folder
 * under the app data directory, naming each file from a prefix plus the object's Id, and keeps the
 * current dataset's Id in Preferences. Saves stamp UpdatedAt so the list calls can sort newest
 * first, and dataset saves, loads and listings run the industry-name normalizer. File errors are
 * swallowed everywhere: saves and deletes silently do nothing, loads return null, and listings
 * skip unreadable files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using PelbeTro.Models.TimeSeries;

namespace PelbeTro.Service.TimeSeries
{
    /// <summary>
    /// 动态可视化数据集本地存储：每个数据集一个 JSON 文件。
    /// </summary>
    public static class TimeSeriesStore
    {
        /// <summary>
        /// Separate prefixes let datasets and tasks share one folder while each enumeration pattern
        /// matches only its own kind.
        /// </summary>
        private const string DatasetPrefix = "dataset_";
        private const string TaskPrefix = "task_";
        private const string Extension = ".json";
        /// <summary>
        /// Public so other code can read or watch the same Preferences entry that
        /// GetCurrentDatasetId and SetCurrentDatasetId use.
        /// </summary>
        public const string CurrentDatasetIdKey = "CurrentTimeSeriesDatasetId";

        /// <summary>
        /// Creates the folder on every access, so no caller has to prepare it before reading or
        /// writing.
        /// </summary>
        private static string RootDir
        {
            get
            {
                var dir = Path.Combine(FileSystem.AppDataDirectory, "TimeSeries");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static void SaveDataset(TimeSeriesDataset dataset)
        {
            // The Id becomes part of the file name, so a null dataset or blank Id is skipped
            // without writing anything.
            if (dataset == null || string.IsNullOrWhiteSpace(dataset.Id)) return;
            try
            {
                // Normalizing before serializing means the file on disk already holds normalized
                // names, and UpdatedAt is set first so the stored timestamp drives the
                // newest-first ordering in ListDatasets.
                IndustryNameNormalizer.NormalizeDataset(dataset);
                dataset.UpdatedAt = DateTime.Now;
                var json = JsonConvert.SerializeObject(dataset, Formatting.None);
                // WriteAllText overwrites any earlier file with the same Id, so saving again
                // replaces the dataset.
                File.WriteAllText(Path.Combine(RootDir, DatasetPrefix + dataset.Id + Extension), json);
            }
            catch (Exception) { }
        }

        public static TimeSeriesDataset LoadDataset(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            try
            {
                var path = Path.Combine(RootDir, DatasetPrefix + id + Extension);
                if (!File.Exists(path)) return null;
                var ds = JsonConvert.DeserializeObject<TimeSeriesDataset>(File.ReadAllText(path));
                if (ds != null)
                {
                    // Only this single-dataset load sorts frames; ListDatasets normalizes but
                    // returns frames in stored order.
                    IndustryNameNormalizer.NormalizeDataset(ds);
                    ds.SortFrames();
                }
                return ds;
            }
            catch (Exception) { return null; }
        }

        public static List<TimeSeriesDataset> ListDatasets()
        {
            var list = new List<TimeSeriesDataset>();
            try
            {
                // Matches "dataset_*.json", so task files in the same folder are never read here.
                foreach (var path in Directory.EnumerateFiles(RootDir, DatasetPrefix + "*" + Extension))
                {
                    // Per-file try keeps one corrupt file from aborting the whole listing.
                    try
                    {
                        var ds = JsonConvert.DeserializeObject<TimeSeriesDataset>(File.ReadAllText(path));
                        if (ds != null)
                        {
                            IndustryNameNormalizer.NormalizeDataset(ds);
                            list.Add(ds);
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
            // If enumeration itself fails, whatever was collected so far, possibly nothing, is
            // still returned sorted.
            return list.OrderByDescending(d => d.UpdatedAt).ToList();
        }

        public static void DeleteDataset(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return;
            try
            {
                var path = Path.Combine(RootDir, DatasetPrefix + id + Extension);
                if (File.Exists(path)) File.Delete(path);
                // Clearing the preference stops GetCurrentDataset from pointing at a file that no
                // longer exists.
                if (string.Equals(GetCurrentDatasetId(), id, StringComparison.Ordinal))
                    Preferences.Remove(CurrentDatasetIdKey);
            }
            catch (Exception) { }
        }

        // ---- 任务持久化 ----
        public static void SaveTask(AiFetchTask task)
        {
            if (task == null || string.IsNullOrWhiteSpace(task.Id)) return;
            try
            {
                // Tasks get a timestamp but, unlike datasets, no name normalization.
                task.UpdatedAt = DateTime.Now;
                var json = JsonConvert.SerializeObject(task, Formatting.None);
                File.WriteAllText(Path.Combine(RootDir, TaskPrefix + task.Id + Extension), json);
            }
            catch (Exception) { }
        }

        public static AiFetchTask LoadTask(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            try
            {
                var path = Path.Combine(RootDir, TaskPrefix + id + Extension);
                if (!File.Exists(path)) return null;
                return JsonConvert.DeserializeObject<AiFetchTask>(File.ReadAllText(path));
            }
            catch (Exception) { return null; }
        }

        public static List<AiFetchTask> ListTasks()
        {
            var list = new List<AiFetchTask>();
            try
            {
                foreach (var path in Directory.EnumerateFiles(RootDir, TaskPrefix + "*" + Extension))
                {
                    try
                    {
                        var t = JsonConvert.DeserializeObject<AiFetchTask>(File.ReadAllText(path));
                        if (t != null) list.Add(t);
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
            return list.OrderByDescending(t => t.UpdatedAt).ToList();
        }

        public static void DeleteTask(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return;
            try
            {
                var path = Path.Combine(RootDir, TaskPrefix + id + Extension);
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception) { }
        }

        // ---- 全局当前数据集 ----
        public static string GetCurrentDatasetId()
        {
            // Returns an empty string when unset, which LoadDataset turns into null, so
            // GetCurrentDataset yields null with no current dataset.
            return Preferences.Get(CurrentDatasetIdKey, string.Empty);
        }

        public static void SetCurrentDatasetId(string id)
        {
            // A blank Id removes the entry rather than storing a blank value.
            if (string.IsNullOrWhiteSpace(id)) Preferences.Remove(CurrentDatasetIdKey);
            else Preferences.Set(CurrentDatasetIdKey, id);
        }

        public static TimeSeriesDataset GetCurrentDataset()
        {
            return LoadDataset(GetCurrentDatasetId());
        }

        /// <summary>
        /// 按选题名模糊匹配，找到最近生成的数据集。
        /// </summary>
        public static TimeSeriesDataset FindLatestByTopic(string topic, string excludeId = null)
        {
            // The topic is trimmed before matching, and a blank topic matches nothing.
            var key = (topic ?? string.Empty).Trim();
            if (key.Length == 0) return null;
            try
            {
                // Reads every dataset file directly, so results here are neither normalized nor
                // frame-sorted, unlike LoadDataset.
                return Directory.GetFiles(RootDir, DatasetPrefix + "*" + Extension)
                    .Select(path =>
                    {
                        try
                        {
                            return JsonConvert.DeserializeObject<TimeSeriesDataset>(
                                File.ReadAllText(path));
                        }
                        catch { return null; }
                    })
                    .Where(d => d != null && d.Frames != null)
                    .Where(d => string.IsNullOrWhiteSpace(excludeId)
                                || !string.Equals(d.Id, excludeId, StringComparison.Ordinal))
                    .Where(d =>
                    {
                        // A dataset counts as usable only with at least 3 frames and at least 3
                        // frames holding a non-estimated item.
                        int actualItems = d.Frames.Count(f => f.Items.Any(i => !i.Estimated));
                        return d.Frames.Count >= 3 && actualItems >= 3;
                    })
                    .Where(d =>
                    {
                        var dataTopic = (d.Topic ?? string.Empty).Trim();
                        if (dataTopic.Length == 0) return false;
                        // Matching is tried in order: exact text, containment either way, then a
                        // shared prefix.
                        if (string.Equals(dataTopic, key, StringComparison.Ordinal)) return true;
                        if (dataTopic.Contains(key, StringComparison.Ordinal)
                            || key.Contains(dataTopic, StringComparison.Ordinal)) return true;
                        // The prefix must reach min(6, shorter length); e.g. "世界各国GDP排名" and
                        // "世界各国GDP增速" share 7 characters and match, while "中国GDP变化" and "中国GDP排名"
                        // share only 5 and fail.
                        int commonLen = 0;
                        int maxCheck = Math.Min(dataTopic.Length, key.Length);
                        while (commonLen < maxCheck && dataTopic[commonLen] == key[commonLen]) commonLen++;
                        return commonLen >= Math.Min(6, maxCheck);
                    })
                    .OrderByDescending(d => d.UpdatedAt)
                    .FirstOrDefault();
            }
            catch { return null; }
        }
    }
}
