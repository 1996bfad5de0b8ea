/*
 * Takes one job from a written instruction to a published video in four stages: planning the chart
 * spec, fetching a fresh dataset, rendering, then saving and publishing. RunAsync calls PlanAsync,
 * FetchAsync, the renderer and SaveAndPublishAsync in that order, and each stage feeds the next
 * its spec, dataset or output path. Every change to the job, its steps and its log goes through
 * OnUi, so a UI-thread dispatcher can be injected without the logic depending on it. Cancellation
 * and failures are caught once in RunAsync, which settles any running steps and saves the job
 * whatever the outcome.
 */
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using PelbeTro.Core.Story;
using PelbeTro.Models;
using PelbeTro.Models.TimeSeries;
using PelbeTro.Service.AI;
using PelbeTro.Service.GetClassify;
using PelbeTro.Service.TimeSeries;
using PelbeTro.Services;
using System.Linq;

namespace PelbeTro.Core.Agent;

/// <summary>
/// 记者兵总管的执行器：理解任务 → 抓取数据 → 渲染视频 → 发布。
///
/// 进度回报用 <c>Action&lt;Action&gt;</c> 注入（生产环境传同步的 Dispatcher.Invoke），
/// 逻辑本身不依赖 WPF，绑定层额外套一层 Dispatcher 即可。
/// </summary>
public sealed class AgentRunner
{
    /// <summary>
    /// Used for planning and, through the fetch service, for retrieving data; the constructor
    /// throws if it is null.
    /// </summary>
    private readonly IAIChatService _ai;
    /// <summary>
    /// May be null, in which case OnUi runs actions inline on the calling thread.
    /// </summary>
    private readonly Action<Action> _ui;

    public AgentRunner(IAIChatService ai, Action<Action> ui)
    {
        _ai = ai ?? throw new ArgumentNullException(nameof(ai));
        _ui = ui;
    }

    /// <summary>
    /// All job and step mutations in this class pass through here, either via the injected
    /// dispatcher or directly when none was given.
    /// </summary>
    private void OnUi(Action action)
    {
        if (_ui == null) { action(); return; }
        _ui(action);
    }

    /// <summary>跑完一个任务。取消通过令牌；调用方负责在 Running 时可取消。</summary>
    public async Task RunAsync(AgentJob job, CancellationToken cancellationToken)
    {
        try
        {
            // Checked before any state is reset, so an empty instruction goes to the general catch
            // and the job ends Failed with this message.
            if (string.IsNullOrWhiteSpace(job.Instruction))
            {
                throw new InvalidOperationException("任务描述为空，请先写下你想做的视频。");
            }

            // 只用新数据：开跑先丢弃上一轮的数据集，本次重新抓取，杜绝任何历史数据复用。
            string previousDatasetId = job.DatasetId ?? string.Empty;
            // Resets the job so a rerun starts clean: the previous status, error, output path,
            // steps and logs are all cleared.
            OnUi(() =>
            {
                job.Status = AgentJobStatus.Running;
                job.Error = string.Empty;
                job.OutputPath = string.Empty;
                job.Steps.Clear();
                job.Logs.Clear();
            });

            AgentStep planStep = AddStep(job, "plan", "理解任务");
            JobSpec spec = await PlanAsync(job, planStep, cancellationToken).ConfigureAwait(false);

            // The exception thrown here is handled by the cancellation catch below, which stops
            // the run before any fetching starts.
            if (cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(cancellationToken);
            }

            AgentStep fetchStep = AddStep(job, "fetch", "抓取数据");
            // Clears both the job's dataset id and the store's current dataset before fetching, so
            // no earlier dataset can be picked up; a new id is set only when FetchAsync succeeds.
            job.DatasetId = string.Empty;
            TimeSeriesStore.SetCurrentDatasetId(string.Empty);
            if (!string.IsNullOrWhiteSpace(previousDatasetId))
            {
                Log(job, "已丢弃上一次的数据集，本次重新抓取（每次任务都使用新数据）");
            }
            else
            {
                Log(job, "本次任务将重新抓取新数据（不复用历史数据集）");
            }
            TimeSeriesDataset dataset = await FetchAsync(job, spec, fetchStep, cancellationToken).ConfigureAwait(false);

            if (cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(cancellationToken);
            }

            AgentStep renderStep = AddStep(job, "render", "渲染视频");
            MarkStep(renderStep, AgentStepState.Running, "准备渲染...", 0d);
            // Clamps reported render progress into 0..1 before it reaches the step, e.g. 1.2 shows
            // as 1 and -0.1 as 0.
            Progress<double> renderProgress = new(p => OnUi(() => renderStep.Percent = Math.Max(0d, Math.Min(1d, p))));

            string outputPath = await JobExecutor
                .RenderAsync(spec, dataset, msg => Log(job, msg), renderProgress, cancellationToken)
                .ConfigureAwait(false);
            string? renderedPath = outputPath;
            // An empty or whitespace path from the renderer counts as a failure and ends in the
            // Failed branch.
            if (string.IsNullOrWhiteSpace(renderedPath))
            {
                throw new InvalidOperationException("渲染没有返回有效的视频文件");
            }

            MarkStep(renderStep, AgentStepState.Done, "成片已生成", 1d);

            OnUi(() => job.OutputPath = renderedPath);

            // Save and publish problems are recorded on their own steps and do not fail the job;
            // only cancellation propagates out.
            await SaveAndPublishAsync(job, spec, renderedPath, cancellationToken).ConfigureAwait(false);

            OnUi(() => job.Status = AgentJobStatus.Done);
            Log(job, "任务完成：" + renderedPath);
            try
            {
                // Quota is consumed only after a successful run, and any error from it is ignored
                // so a finished job is not turned into a failed one.
                await AiQuotaGate.ConsumeAsync().ConfigureAwait(false);
            }
            catch
            {
            }
            // The job is persisted on every outcome; both catch blocks below save it too.
            OnUi(() => AgentJobStore.Save(job));
        }
        catch (OperationCanceledException)
        {
            // Steps still Running when cancellation hits become Skipped, while steps that are
            // already Done keep their state.
            OnUi(() =>
            {
                job.Status = AgentJobStatus.Cancelled;
                foreach (AgentStep step in job.Steps)
                {
                    if (step.State == AgentStepState.Running)
                    {
                        step.State = AgentStepState.Skipped;
                        step.Detail = "已取消";
                    }
                }
            });
            Log(job, "任务已取消");
            OnUi(() => AgentJobStore.Save(job));
        }
        catch (Exception ex)
        {
            // Does the same sweep as the cancellation branch, but running steps become Failed and
            // carry the exception message, which is also stored as the job error.
            OnUi(() =>
            {
                job.Status = AgentJobStatus.Failed;
                job.Error = ex.Message;
                foreach (AgentStep step in job.Steps)
                {
                    if (step.State == AgentStepState.Running)
                    {
                        step.State = AgentStepState.Failed;
                        step.Detail = ex.Message;
                    }
                }
            });
            // 把异常类型和首帧堆栈写进日志——只写 ex.Message 时用户看到的只是"无效的参数"这种
            // 没有上下文的话，对定位 bug 几乎没用。
            Log(job, $"任务失败：{ex.GetType().Name} - {ex.Message}");
            if (ex.InnerException != null)
            {
                Log(job, $"  内层：{ex.InnerException.GetType().Name} - {ex.InnerException.Message}");
            }
            // Logs at most the first six non-empty stack trace lines, trimmed, after the exception
            // type and any inner exception.
            foreach (string frame in (ex.StackTrace ?? string.Empty)
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Take(6))
            {
                Log(job, "  " + frame.Trim());
            }
            OnUi(() => AgentJobStore.Save(job));
        }
    }

    /// <summary>调模型拆任务；模型不可用或输出解析失败就退回规则解析。</summary>
    private async Task<JobSpec> PlanAsync(AgentJob job, AgentStep step, CancellationToken cancellationToken)
    {
        MarkStep(step, AgentStepState.Running, "正在理解这句话...", 0.2);

        JobSpec? spec = null;

        // 分区在 AI 拆解之前就拉一次，让模型直接从真实列表里挑 classifyId（比后面才补更靠谱）
        List<ClassifyChoice> classifyChoices = await LoadClassifyAsync().ConfigureAwait(false);

        try
        {
            // The prompt carries the instruction, the current year and the loaded category list,
            // so the model can choose the years and a real category id.
            string prompt = JobSpecParser.BuildPlannerPrompt(job.Instruction, DateTime.Now.Year, classifyChoices);
            string reply = await _ai.SendMessageAsync(prompt).ConfigureAwait(false);
            // A null result means the reply could not be parsed; that case and an exception from
            // the chat call both fall back to rule parsing below.
            spec = JobSpecParser.TryParseFromAi(reply, job.Instruction);
            if (spec != null)
            {
                Log(job, "模型解析成功");
            }
            else
            {
                Log(job, "模型输出无法解析，改用规则解析");
            }
        }
        catch (Exception ex)
        {
            Log(job, "模型不可用，改用规则解析：" + ex.Message);
        }

        // The chat call takes no token, so cancellation is only honoured here, once the call
        // returns.
        cancellationToken.ThrowIfCancellationRequested();

        if (spec == null)
        {
            spec = JobSpecParser.ParseByRules(job.Instruction);
        }

        // Applied to both model and rule results, so the spec always ends up with a category
        // whenever the list is non-empty.
        ApplyClassifyFallback(spec, classifyChoices, job.Instruction);

        OnUi(() =>
        {
            job.Spec = spec;
            step.Detail = $"{spec.Topic} · {spec.ChartTypeText} · {spec.StartYear}-{spec.EndYear}";
            step.Percent = 1d;
            step.State = AgentStepState.Done;
        });
        AgentJobStore.SaveSpec(job);
        Log(job, $"规划完成：{spec.Topic} / {spec.ChartType} / {spec.StartYear}-{spec.EndYear}");
        Log(job, $"发布信息：标题「{spec.Title}」/ 单位「{spec.Unit}」/ 来源「{spec.Source}」/ 分区「{spec.ClassifyTitle}」");
        return spec;
    }

    private async Task<TimeSeriesDataset> FetchAsync(
        AgentJob job,
        JobSpec spec,
        AgentStep step,
        CancellationToken cancellationToken)
    {
        MarkStep(step, AgentStepState.Running, "准备检索...", 0.05);
        // Asks for one year per batch, with an empty dataset id, and reuses the topic as the
        // category title.
        AiFetchTask fetchTask = new()
        {
            Topic = spec.Topic,
            Unit = spec.Unit,
            Source = spec.Source,
            CategoryTitle = spec.Topic,
            StartYear = spec.StartYear,
            EndYear = spec.EndYear,
            TopN = spec.TopN,
            BatchYears = 1,
            DatasetId = string.Empty
        };
        // The span is inclusive and at least 1, e.g. 2015–2024 gives 10, and a reversed range
        // gives 1 instead of zero or a negative divisor.
        int totalYears = Math.Max(1, spec.EndYear - spec.StartYear + 1);
        Progress<AiFetchProgress> fetchProgress = new(p =>
        {
            // Counts the years up to the batch's last year: with a start of 2015 and a batch
            // ending in 2017, done is 3 of 10, giving 0.3. The value is capped at 0.98, so the
            // step reaches 1 only when it is marked Done.
            int done = Math.Max(0, p.BatchLastYear - spec.StartYear + 1);
            double percent = Math.Min(0.98, (double)done / totalYears);
            OnUi(() =>
            {
                step.Percent = percent;
                step.Detail = string.IsNullOrWhiteSpace(p.Message)
                    ? $"抓取 {p.BatchFirstYear}-{p.BatchLastYear}（{done}/{totalYears}）"
                    : $"{p.Message}（{done}/{totalYears}）";
            });
        });

        AiTimeSeriesFetchService fetcher = new(_ai);
        AiFetchOutcome outcome = await fetcher.RunAsync(fetchTask, fetchProgress, cancellationToken).ConfigureAwait(false);
        // A cancelled outcome is turned into an exception so that RunAsync's cancellation branch
        // handles it.
        if (outcome.Cancelled)
        {
            throw new OperationCanceledException(cancellationToken);
        }

        // A missing dataset, zero years or an incomplete run all fail the job, and no older
        // dataset is substituted.
        if (outcome.Dataset == null || outcome.Dataset.YearCount <= 0 || !outcome.Completed)
        {
            string reason = string.IsNullOrWhiteSpace(outcome.Error) ? "没有抓到可用数据" : outcome.Error;
            throw new InvalidOperationException("抓取失败（本次未使用历史数据）：" + reason);
        }

        // The dataset and task are stored only after the checks pass, and the job's DatasetId is
        // set only after that.
        TimeSeriesStore.SaveDataset(outcome.Dataset);
        TimeSeriesStore.SaveTask(outcome.Task);

        OnUi(() =>
        {
            job.DatasetId = outcome.Dataset.Id;
            step.Detail = $"{outcome.Dataset.YearCount} 年 × {outcome.Dataset.SeriesNames().Count} 个类目";
            step.Percent = 1d;
            step.State = AgentStepState.Done;
        });

        Log(job, $"数据就绪：{outcome.Dataset.YearCount} 年 × {outcome.Dataset.SeriesNames().Count} 个类目");
        return outcome.Dataset;
    }

    /// <summary>保存到本地（询问用户）并上传发布（weldavik）。</summary>
    private async Task SaveAndPublishAsync(
        AgentJob job,
        JobSpec spec,
        string videoPath,
        CancellationToken cancellationToken)
    {
        AgentStep saveStep = AddStep(job, "save", "保存到本地");
        MarkStep(saveStep, AgentStepState.Running, "检查服务器保存策略...", 0.3);
        try
        {
            // Returns false when nothing was saved; the follow-up permission check tells a user
            // skipping the save apart from the server refusing it.
            bool saved = await DesktopVideoSaveService.PromptAndSaveVideoAsync(videoPath, spec.Title).ConfigureAwait(false);
            if (saved)
            {
                MarkStep(saveStep, AgentStepState.Done, "已保存到本地", 1d);
                Log(job, "成片已保存到电脑本地");
            }
            else
            {
                bool allowed = await DesktopVideoSaveService.IsVideoSaveAllowedAsync().ConfigureAwait(false);
                MarkStep(saveStep, AgentStepState.Skipped, allowed ? "已跳过本地保存" : "服务器未允许保存到本地", 1d);
                Log(job, allowed ? "用户跳过本地保存" : "服务器未允许保存到本地，成片仅保留在缓存目录");
            }
        }
        catch (Exception ex)
        {
            // A save error marks the step Skipped rather than Failed and lets publishing continue.
            MarkStep(saveStep, AgentStepState.Skipped, "保存失败：" + ex.Message, 1d);
            Log(job, "本地保存失败：" + ex.Message);
        }

        // The save calls take no token, so cancellation is checked here between saving and
        // publishing.
        cancellationToken.ThrowIfCancellationRequested();

        AgentStep publishStep = AddStep(job, "publish", "上传并发布");
        MarkStep(publishStep, AgentStepState.Running, "准备上传...", 0.1);

        try
        {
            (string token, string phone) = ResolveAccount();
            // A blank token means the user is not signed in, so publishing is skipped and the job
            // still finishes Done.
            if (string.IsNullOrWhiteSpace(token))
            {
                MarkStep(publishStep, AgentStepState.Skipped, "未登录，跳过发布", 1d);
                OnUi(() => job.PublishMessage = "未登录，未发布到糯包谷");
                return;
            }

            // A non-positive id means no category was resolved, e.g. when the category list failed
            // to load and neither parser set one.
            if (spec.ClassifyId <= 0)
            {
                MarkStep(publishStep, AgentStepState.Skipped, "缺少发布分区，跳过发布", 1d);
                OnUi(() => job.PublishMessage = "缺少发布分区，未发布");
                return;
            }

            // Passes the video, title, instruction, source, category and account to the publisher,
            // and routes its messages into the job log.
            StoryPublisher.Result result = await StoryPublisher.PublishAsync(
                    videoPath,
                    spec.Title,
                    job.Instruction,
                    spec.Source,
                    spec.ClassifyId,
                    token,
                    phone,
                    msg => Log(job, msg),
                    cancellationToken)
                .ConfigureAwait(false);

            // A failed result marks the publish step Failed but, as with an exception below,
            // leaves the job itself Done.
            if (result.Ok)
            {
                MarkStep(publishStep, AgentStepState.Done, "已发布到糯包谷", 1d);
                OnUi(() => job.PublishMessage = "已发布到糯包谷 · " + spec.ClassifyTitle);
            }
            else
            {
                MarkStep(publishStep, AgentStepState.Failed, result.Message, 1d);
                OnUi(() => job.PublishMessage = "发布失败：" + result.Message);
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown so RunAsync marks the job Cancelled instead of recording a publish failure.
            throw;
        }
        catch (Exception ex)
        {
            MarkStep(publishStep, AgentStepState.Failed, ex.Message, 1d);
            OnUi(() => job.PublishMessage = "发布失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Any error, or a response without code 200 and data, yields an empty list; entries with a
    /// non-positive id or a blank title are dropped.
    /// </summary>
    private static async Task<List<ClassifyChoice>> LoadClassifyAsync()
    {
        try
        {
            RequestClassifyModel? response = await new GetClassify().ClassifyFromWeb().ConfigureAwait(false);
            if (response != null && response.Code == 200 && response.Data != null)
            {
                return response.Data
                    .Where(x => x.Id > 0 && !string.IsNullOrWhiteSpace(x.Title))
                    .Select(x => new ClassifyChoice { Id = x.Id, Title = x.Title })
                    .ToList();
            }
        }
        catch
        {
        }

        return new List<ClassifyChoice>();
    }

    private static void ApplyClassifyFallback(JobSpec spec, List<ClassifyChoice> choices, string instruction)
    {
        // With no categories there is nothing to fall back to, so the spec is left as it is.
        if (choices.Count == 0)
        {
            return;
        }

        // A positive id from planning is kept; only a missing title is filled in from the list,
        // and it stays empty if the id is not found.
        if (spec.ClassifyId > 0)
        {
            if (string.IsNullOrWhiteSpace(spec.ClassifyTitle))
            {
                spec.ClassifyTitle = choices.FirstOrDefault(c => c.Id == spec.ClassifyId)?.Title ?? string.Empty;
            }

            return;
        }

        // Otherwise takes the first category whose title appears in the instruction or the topic,
        // else the first category, e.g. with choices [A, B] and an instruction mentioning B, the
        // result is B.
        ClassifyChoice fallback = choices.FirstOrDefault(c => (!string.IsNullOrWhiteSpace(instruction) && instruction.Contains(c.Title))
                                                              || (!string.IsNullOrWhiteSpace(spec.Topic) && spec.Topic.Contains(c.Title)))
                                  ?? choices[0];
        spec.ClassifyId = fallback.Id;
        spec.ClassifyTitle = fallback.Title;
    }

    private static (string token, string phone) ResolveAccount()
    {
        try
        {
            // Reads the stored login JSON; the token falls back to the app-wide token when the
            // stored one is null, and the phone falls back to empty.
            string? info = Preferences.Get("UserLoginInfo", null);
            if (!string.IsNullOrWhiteSpace(info))
            {
                UserLoginInfo? login = JsonConvert.DeserializeObject<UserLoginInfo>(info);
                if (login != null)
                {
                    return (login.AccessToken ?? Appsetting.AccessToken ?? string.Empty, login.UserInfo?.Phone ?? string.Empty);
                }
            }
        }
        catch
        {
        }

        // Reached when nothing is stored, the JSON deserializes to null or parsing throws; no
        // phone is known in that case.
        return (Appsetting.AccessToken ?? string.Empty, string.Empty);
    }

    private AgentStep AddStep(AgentJob job, string key, string title)
    {
        AgentStep? step = null;
        // The step is created and set Running inside the UI callback, and the reference captured
        // there is what the method returns.
        OnUi(() =>
        {
            step = job.AddStep(key, title);
            step.State = AgentStepState.Running;
        });
        return step!;
    }

    private void MarkStep(AgentStep step, AgentStepState state, string detail, double percent)
    {
        // State, detail and percent are set together in one UI callback, so a bound view sees them
        // change as a unit.
        OnUi(() =>
        {
            step.State = state;
            step.Detail = detail;
            step.Percent = percent;
        });
    }

    private void Log(AgentJob job, string message)
    {
        OnUi(() => job.Log(message));
    }
}
