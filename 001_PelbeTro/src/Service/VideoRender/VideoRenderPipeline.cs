/*
 * Renders every frame of a VideoScene onto SkiaSharp bitmaps and feeds them in frame order to an
 * encoder from the injected factory. Run first lets the encoder settle the real size and frame
 * rate. It then precomputes one particle state per frame, so any frame can be drawn on its own.
 * Frames are either drawn and encoded on the calling thread, or drawn by worker threads into a
 * ring of bitmap slots that the calling thread encodes in order. Both paths honour the shared
 * pause gate and cancellation, record the title band from frame 0, and delete the output on
 * failure.
 */
using System.Diagnostics;
using System.IO;
using SkiaSharp;

namespace PelbeTro.Service.VideoRender
{
    /// <summary>
    /// Options hold the values after the encoder's adjustments; the title ratios are fractions of
    /// frame height and stay at 0.10 and 0.05 when frame 0 drew no title band.
    /// </summary>
    public sealed class VideoRenderResult
    {
        public string VideoPath { get; init; } = string.Empty;
        public VideoRenderOptions Options { get; init; } = new();
        public int FrameCount { get; init; }
        public double ElapsedSeconds { get; init; }
        public IReadOnlyList<VoiceCue> VoiceCues { get; init; } = Array.Empty<VoiceCue>();
        public double TitleCenterYRatio { get; init; } = 0.10d;
        public double TitleHeightRatio { get; init; } = 0.05d;
    }

    public sealed class VideoRenderPipeline
    {
        private readonly VideoScene _scene;
        /// <summary>
        /// Called once per Run with the requested options; the returned encoder reports the width,
        /// height and frame rate it actually uses.
        /// </summary>
        private readonly Func<VideoRenderOptions, IVideoFrameEncoder> _encoderFactory;
        private readonly Func<string, SKImage>? _imageResolver;
        private readonly Action<string>? _log;

        public VideoRenderPipeline(
            VideoScene scene,
            Func<VideoRenderOptions, IVideoFrameEncoder> encoderFactory,
            Func<string, SKImage>? imageResolver = null,
            Action<string>? log = null)
        {
            _scene = scene;
            _encoderFactory = encoderFactory;
            _imageResolver = imageResolver;
            _log = log;
        }

        /// <summary>
        /// Blocks the caller until every frame is encoded. It throws on cancellation and rethrows
        /// an exception stored by a worker. On any failure, the finally block removes the partial
        /// output file.
        /// </summary>
        public VideoRenderResult Run(IProgress<double>? progress, CancellationToken cancellationToken,
                                     string? debugFrameDirectory = null)
        {
            var stopwatch = Stopwatch.StartNew();
            var requestedScene = _scene;
            var requestedOptions = requestedScene.Options;
            IVideoFrameEncoder? encoder = null;
            SkiaVideoFrameComposer? composer = null;
            SKBitmap? bitmap = null;
            SKCanvas? canvas = null;
            bool success = false;
            // Defaults match VideoRenderResult's and are replaced only when frame 0 reports a
            // title band of positive height.
            double titleCenterYRatio = 0.10;
            double titleHeightRatio = 0.05;
            try
            {
                // Created before anything else so its actual width, height and frame rate can
                // override the request.
                encoder = _encoderFactory(requestedOptions);
                var actualOptions = BuildActualOptions(requestedOptions, encoder);
                // Reference comparison: BuildActualOptions returns the same instance when nothing
                // changed, so the scene is copied with new Options only when the encoder altered
                // something.
                var scene = actualOptions == requestedOptions
                    ? requestedScene
                    : requestedScene with { Options = actualOptions };
                if (actualOptions.Width != requestedOptions.Width ||
                    actualOptions.Height != requestedOptions.Height ||
                    actualOptions.Fps != requestedOptions.Fps)
                {
                    _log?.Invoke($"⚠️ 出片参数被编码器收敛: 请求 {requestedOptions.Width}x{requestedOptions.Height}@{requestedOptions.Fps} → " +
                                 $"实际 {actualOptions.Width}x{actualOptions.Height}@{actualOptions.Fps}");
                }
                _log?.Invoke($"🎬 开始逐帧渲染: {actualOptions}");

                int totalFrames = actualOptions.TotalFrames;
                // Clamped to 1..8; a value of 1 selects the single-threaded path below.
                int threadCount = Math.Clamp(actualOptions.RenderThreadCount, 1, 8);
                _log?.Invoke($"🚀 [VideoRender] 启用 {threadCount} 线程并行加速渲染池 (总帧数: {totalFrames})");

                // One frame's time step, e.g. 1/60 ≈ 0.0167 s at 60 fps.
                double dt = 1.0 / actualOptions.Fps;
                var particleFactory = ParticleField.Create(
                    scene.ParticleEffect,
                    actualOptions.Width, actualOptions.Height,
                    actualOptions.ParticleCount, actualOptions.ParticleSpeedScale,
                    actualOptions.UiScale);
                // Each entry is a clone of the previous one advanced by one step, so frame i holds
                // the state after i steps and can be drawn without replaying the simulation. Entry
                // 0 is the factory instance itself. At 1860 frames, 1860 fields are kept in
                // memory.
                var particleTimeline = new ParticleField[totalFrames];
                var rollingField = particleFactory;
                for (int i = 0; i < totalFrames; i++)
                {
                    particleTimeline[i] = rollingField;
                    // The last frame is neither cloned nor advanced, so no unused copy is made.
                    if (i + 1 < totalFrames)
                    {
                        rollingField = rollingField.Clone();
                        rollingField.Advance(dt);
                    }
                }

                if (threadCount <= 1)
                {
                    // Single-threaded path: one composer and one bitmap serve every frame, and
                    // each frame is encoded before the next is drawn, so reusing the bitmap never
                    // mixes frames.
                    composer = new SkiaVideoFrameComposer(scene, _imageResolver, particleFactory);
                    bitmap = new SKBitmap(new SKImageInfo(actualOptions.Width, actualOptions.Height,
                        SKColorType.Bgra8888, SKAlphaType.Premul));
                    canvas = new SKCanvas(bitmap);
                    var gate = GenerationControlHub.PauseGate;
                    int lastProgressPercent = -1;
                    for (int frame = 0; frame < totalFrames; frame++)
                    {
                        // Waits at the shared pause gate before each frame, then checks the token
                        // so a cancel stops the loop before drawing.
                        gate.Wait(cancellationToken);
                        cancellationToken.ThrowIfCancellationRequested();
                        composer.RenderFrame(frame, canvas, particleTimeline[frame]);
                        // Title geometry is taken from frame 0 only; a band 128 px high centred at
                        // y 256 on a 2560 px frame gives 0.10 and 0.05.
                        if (frame == 0)
                        {
                            if (composer.TitleBandRect.Height > 0f)
                            {
                                titleCenterYRatio = composer.TitleBandRect.MidY / actualOptions.Height;
                                titleHeightRatio = composer.TitleBandRect.Height / actualOptions.Height;
                            }
                        }
                        // Colour diagnostics run once, sampling the first bitmap the encoder is
                        // about to receive.
                        if (frame == 0) LogEncoderInputColorSamples(bitmap, composer.WatermarkLogoRect, _log);
                        if (debugFrameDirectory != null && ShouldDumpFrame(scene.Options, frame))
                            DumpFrame(bitmap, debugFrameDirectory, frame);
                        encoder.EncodeFrame(bitmap, frame);
                        // Percent is truncated and reported only when it changes, so there are at
                        // most about 100 reports, each scaled into 0–0.95; 1.0 is sent only after
                        // Finish.
                        int percent = (int)(frame * 100.0 / totalFrames);
                        if (percent != lastProgressPercent)
                        {
                            lastProgressPercent = percent;
                            progress?.Report(frame / (double)totalFrames * 0.95d);
                        }
                    }
                }
                else
                {
                    // Multi-threaded path: a ring of at least 6 slots and twice the thread count
                    // (4 threads give 8 slots) lets workers run several frames ahead of the
                    // encoder.
                    int windowSize = Math.Max(threadCount * 2, 6);
                    var bitmapWindow = new SKBitmap[windowSize];
                    var canvasWindow = new SKCanvas[windowSize];
                    var readyEvents = new AutoResetEvent[windowSize];
                    var emptyEvents = new AutoResetEvent[windowSize];
                    var info = new SKImageInfo(actualOptions.Width, actualOptions.Height,
                        SKColorType.Bgra8888, SKAlphaType.Premul);
                    for (int i = 0; i < windowSize; i++)
                    {
                        bitmapWindow[i] = new SKBitmap(info);
                        canvasWindow[i] = new SKCanvas(bitmapWindow[i]);
                        // Per slot, the ready event means a drawn frame is waiting to be encoded,
                        // and the empty event means the encoder has released it; every slot starts
                        // empty.
                        readyEvents[i] = new AutoResetEvent(false);
                        emptyEvents[i] = new AutoResetEvent(true);
                    }

                    // Handed out through Interlocked.Increment, so each frame number goes to
                    // exactly one worker.
                    int nextFrameToAssign = 0;
                    Exception? encodeException = null;
                    // Linked to the caller's token, so a worker failure can stop the other workers
                    // without cancelling the caller's own source.
                    var renderCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    var pauseGate = GenerationControlHub.PauseGate;
                    var threads = new Thread[threadCount];
                    // A one-element array gives the lambdas a shared writable slot. It keeps the
                    // last positive watermark rect any worker saw and feeds the frame-0 colour
                    // diagnostic.
                    var watermarkRectHolder = new SKRect[1];
                    for (int t = 0; t < threadCount; t++)
                    {
                        threads[t] = new Thread(() =>
                        {
                            SkiaVideoFrameComposer? localComposer = null;
                            try
                            {
                                Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
                                // Each worker creates and disposes its own composer, passing null
                                // where the single-threaded path passes the factory field;
                                // particle state arrives per frame from the timeline.
                                localComposer = new SkiaVideoFrameComposer(scene, _imageResolver, null);
                                while (!renderCts.Token.IsCancellationRequested)
                                {
                                    // Frames are claimed in increasing order, and a number past
                                    // the last frame ends the worker.
                                    int frame = Interlocked.Increment(ref nextFrameToAssign) - 1;
                                    if (frame >= totalFrames) break;

                                    // Frame f reuses the bitmap of frame f − windowSize, so the
                                    // worker waits until the encoder has released that slot; with
                                    // 8 slots, frame 8 waits for frame 0 to be encoded.
                                    int slot = frame % windowSize;
                                    WaitHandle.WaitAny(new WaitHandle[] { emptyEvents[slot], renderCts.Token.WaitHandle });
                                    // Rechecks the token after each blocking wait, so cancellation
                                    // is seen before drawing starts.
                                    if (renderCts.Token.IsCancellationRequested) break;
                                    pauseGate.Wait(renderCts.Token);
                                    if (renderCts.Token.IsCancellationRequested) break;
                                    var localCanvas = canvasWindow[slot];
                                    localComposer!.RenderFrame(frame, localCanvas, particleTimeline[frame]);
                                    if (localComposer.WatermarkLogoRect.Width > 0f)
                                        watermarkRectHolder[0] = localComposer.WatermarkLogoRect;
                                    if (frame == 0)
                                    {
                                        if (localComposer.TitleBandRect.Height > 0f)
                                        {
                                            // Written by whichever worker drew frame 0; the
                                            // calling thread reads these locals only after its
                                            // loop has encoded every frame.
                                            titleCenterYRatio = localComposer.TitleBandRect.MidY / actualOptions.Height;
                                            titleHeightRatio = localComposer.TitleBandRect.Height / actualOptions.Height;
                                        }
                                    }
                                    // Hands the slot to the encoding loop.
                                    readyEvents[slot].Set();
                                }
                            }
                            catch (OperationCanceledException)
                            {
                            }
                            catch (Exception ex)
                            {
                                // Stores the failure for the encoding loop to rethrow and cancels
                                // the linked source so the remaining workers leave their loops.
                                encodeException = ex;
                                renderCts.Cancel();
                            }
                            finally
                            {
                                localComposer?.Dispose();
                            }
                        })
                        {
                            // Background threads do not keep the process alive if a worker is
                            // still blocked when it exits.
                            IsBackground = true,
                            Name = $"VideoRenderWorker-{t}"
                        };
                        threads[t].Start();
                    }

                    int lastProgressPercent = -1;
                    try
                    {
                    for (int frame = 0; frame < totalFrames; frame++)
                    {
                        // Checked before each frame, so a worker failure surfaces on the calling
                        // thread.
                        if (encodeException != null) throw encodeException;
                        // 编码线程自身也要在帧之间停一下
                        pauseGate.Wait(cancellationToken);
                        cancellationToken.ThrowIfCancellationRequested();
                        int slot = frame % windowSize;
                        // Frames are taken strictly in order. Polling every 200 ms lets a worker
                        // error or cancellation be noticed even if the slot is never filled.
                        while (!readyEvents[slot].WaitOne(200))
                        {
                            if (encodeException != null) throw encodeException;
                            cancellationToken.ThrowIfCancellationRequested();
                        }
                        if (encodeException != null) throw encodeException;
                        cancellationToken.ThrowIfCancellationRequested();

                        var drawnBitmap = bitmapWindow[slot];
                        if (frame == 0) LogEncoderInputColorSamples(drawnBitmap, watermarkRectHolder[0], _log);
                        if (debugFrameDirectory != null && ShouldDumpFrame(scene.Options, frame))
                            DumpFrame(drawnBitmap, debugFrameDirectory, frame);
                        // Encoding happens on the calling thread in frame order, whichever worker
                        // drew the frame.
                        encoder.EncodeFrame(drawnBitmap, frame);
                        // Released only after encoding, so a worker cannot overwrite a bitmap the
                        // encoder is still reading.
                        emptyEvents[slot].Set();
                        int percent = (int)(frame * 100.0 / totalFrames);
                        if (percent != lastProgressPercent)
                        {
                            lastProgressPercent = percent;
                            progress?.Report(frame / (double)totalFrames * 0.95d);
                        }

                        // Logs throughput every five seconds of video, e.g. every 300 frames at 60
                        // fps, with the average milliseconds per frame so far.
                        if (frame > 0 && frame % (actualOptions.Fps * 5) == 0)
                        {
                            _log?.Invoke($"⏳ [多线程加速] 进度 {frame}/{totalFrames} 帧，已用 {stopwatch.Elapsed.TotalSeconds:F1}s " +
                                         $"({stopwatch.Elapsed.TotalMilliseconds / frame:F1} ms/帧)");
                        }
                    }
                    }
                    finally
                    {
                    renderCts.Cancel();
                    // 等所有工作线程退场
                    foreach (var thread in threads)
                    {
                        // Waits up to 2 s per worker; after a full run every frame has been
                        // encoded, and otherwise the cancelled source ends each worker's loop.
                        thread.Join(2000);
                    }

                    // 位图清理
                    for (int i = 0; i < windowSize; i++)
                    {
                        canvasWindow[i]?.Dispose();
                        bitmapWindow[i]?.Dispose();
                    }
                    }
                }

                // Finish runs before success is set, so if it throws, the finally block still
                // deletes the output file.
                encoder.Finish();
                success = true;
                progress?.Report(1.0);
                stopwatch.Stop();
                _log?.Invoke($"✅ 逐帧渲染完成: {encoder.OutputPath}, {totalFrames} 帧, " +
                             $"耗时 {stopwatch.Elapsed.TotalSeconds:F1}s " +
                             $"({stopwatch.Elapsed.TotalMilliseconds / Math.Max(1, totalFrames):F1} ms/帧)");

                // VoiceCues are taken unchanged from the scene's timeline.
                return new VideoRenderResult
                {
                    VideoPath = encoder.OutputPath,
                    Options = actualOptions,
                    FrameCount = totalFrames,
                    ElapsedSeconds = stopwatch.Elapsed.TotalSeconds,
                    VoiceCues = scene.Timeline.VoiceCues,
                    TitleCenterYRatio = titleCenterYRatio,
                    TitleHeightRatio = titleHeightRatio
                };
            }
            finally
            {
                // Runs on every exit path; the encoder is disposed before its output file is
                // deleted on failure.
                canvas?.Dispose();
                bitmap?.Dispose();
                composer?.Dispose();
                encoder?.Dispose();
                if (!success && encoder != null) TryDelete(encoder.OutputPath);
            }
        }

        /// <summary>
        /// Returns the requested instance when the encoder reports no size or matches it exactly,
        /// so Run can detect "unchanged" by reference. Otherwise it builds a new instance with the
        /// encoder's width, height and frame rate plus the requested values listed below. Normalize
        /// is not run on it.
        /// </summary>
        private static VideoRenderOptions BuildActualOptions(VideoRenderOptions requested,
                                                             IVideoFrameEncoder encoder)
        {
            if (encoder.ActualWidth <= 0 || encoder.ActualHeight <= 0) return requested;
            if (encoder.ActualWidth == requested.Width &&
                encoder.ActualHeight == requested.Height &&
                encoder.ActualFps == requested.Fps)
            {
                return requested;
            }
            return new VideoRenderOptions
            {
                Width = encoder.ActualWidth,
                Height = encoder.ActualHeight,
                Fps = encoder.ActualFps,
                BitRate = requested.BitRate,
                DurationSeconds = requested.DurationSeconds,
                KeyFrameIntervalSeconds = requested.KeyFrameIntervalSeconds,
                ChartAnimationBudgetMs = requested.ChartAnimationBudgetMs,
                FirstItemDelayMs = requested.FirstItemDelayMs,
                MaxVisibleItems = requested.MaxVisibleItems,
                GrowDurationRatio = requested.GrowDurationRatio,
                IntroQuoteSeconds = requested.IntroQuoteSeconds,
                ParticleCount = requested.ParticleCount,
                ParticleSpeedScale = requested.ParticleSpeedScale,
                BackgroundImageOpacity = requested.BackgroundImageOpacity,
                WatermarkEnabled = requested.WatermarkEnabled,
                WatermarkNickname = requested.WatermarkNickname,
                DumpDebugFrames = requested.DumpDebugFrames,
                DumpDebugFrameCount = requested.DumpDebugFrameCount,
                DumpDebugFrameStep = requested.DumpDebugFrameStep,
                AudioDurationMs = requested.AudioDurationMs,
                BgmGain = requested.BgmGain,
                VoiceGain = requested.VoiceGain,
                UseEncoderSurfaceInput = requested.UseEncoderSurfaceInput
            };
        }

        /// <summary>
        /// Frame 0 is dumped whenever dumping is on and the count is positive; a step of 0 or less
        /// acts as 1, so a count of 6 then dumps frames 0 to 5.
        /// </summary>
        private static bool ShouldDumpFrame(VideoRenderOptions options, int frame)
        {
            if (!options.DumpDebugFrames) return false;
            if (options.DumpDebugFrameCount <= 0) return false;
            if (frame == 0) return true;
            int step = Math.Max(1, options.DumpDebugFrameStep);
            return (frame % step == 0) && (frame / step) < options.DumpDebugFrameCount;
        }

        /// <summary>[色彩诊断-B] 直接采样编码器吃进去的 SKBitmap 像素。</summary>
        private static void LogEncoderInputColorSamples(SKBitmap bmp, SKRect watermarkRect, Action<string>? log)
        {
            // Samples five fixed points and, when known, the watermark centre, then appends their
            // RGBA values to one log line; a failure is logged instead of thrown.
            try
            {
                var sb = new System.Text.StringBuilder("🎨 [色彩诊断-B 编码前位图] ");
                int w = bmp.Width, h = bmp.Height;
                void Sample(int x, int y, string tag)
                {
                    // Clamping keeps each point inside the bitmap, which matters mainly for a
                    // watermark centre lying off the canvas.
                    x = Math.Clamp(x, 0, w - 1);
                    y = Math.Clamp(y, 0, h - 1);
                    var p = bmp.GetPixel(x, y);
                    sb.Append($"{tag}({x},{y}) R={p.Red} G={p.Green} B={p.Blue} A={p.Alpha} | ");
                }
                Sample((int)(w * 0.1), (int)(h * 0.05), "顶部");
                Sample((int)(w * 0.1), (int)(h * 0.5), "左中");
                Sample(w / 2, h / 2, "中心");
                Sample((int)(w * 0.9), (int)(h * 0.5), "右中");
                Sample((int)(w * 0.5), (int)(h * 0.95), "底部");
                if (watermarkRect.Width > 0)
                    Sample((int)watermarkRect.MidX, (int)watermarkRect.MidY, "水印logo中心");
                log?.Invoke(sb.ToString());
            }
            catch (Exception ex)
            {
                log?.Invoke("🎨 [色彩诊断-B 编码前位图] 采样失败: " + ex.Message);
            }
        }

        private static void DumpFrame(SKBitmap bitmap, string directory, int frame)
        {
            try
            {
                // Failures while creating the folder or writing the PNG are swallowed, so a dump
                // never stops the render.
                Directory.CreateDirectory(directory);
                // Names are zero-padded to five digits, so frame 30 becomes frame_00030.png and
                // files sort in frame order.
                var path = Path.Combine(directory, $"frame_{frame:D5}.png");
                using var image = SKImage.FromBitmap(bitmap);
                using var data = image.Encode(SKEncodedImageFormat.Png, 90);
                using var stream = File.Create(path);
                data.SaveTo(stream);
            }
            catch (Exception)
            {
                // debug helper, intentionally non-fatal
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                // Skips blank paths and files that were never created.
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception)
            {
                // ignore cleanup failures
            }
        }
    }
}
