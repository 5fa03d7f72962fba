/*
 * Captures one display through DXGI Desktop Duplication, scales and converts each frame to NV12 on
 * the GPU with a Direct3D 11 video processor, copies it into a CPU buffer and hands it to an
 * encode thread that produces H.264 and sends it through the channel as packets. Start creates a
 * capture thread that starts Media Foundation and re-runs whole pipeline attempts in a retry loop.
 * Each attempt builds its own device, duplication, packetizer and encode worker, and tears them
 * down when it ends. Capture and encode threads share a latest-frame mailbox guarded by
 * mailboxLock and signalled through encodeEvent, so the encoder only ever takes the newest frame.
 * Bitrate and keyframe requests come from other threads and are applied by the encode worker
 * between frames.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;
using SharpGen.Runtime;

namespace DalreRo;

/// <summary>
/// Restartable: Start may be called again and replaces any running capture, while Start after
/// Dispose throws ObjectDisposedException.
/// </summary>
public sealed class VideoCapture : IDisposable
{
    private SecureChannel channel;
    private CancellationTokenSource? cancellation;
    private Thread? captureThread;
    /// <summary>
    /// Shared by RequestKeyframe on any thread and the encode worker, which consumes it before each
    /// encode.
    /// </summary>
    private readonly KeyframeRequest keyframeRequest;
    private string? targetDeviceName;
    /// <summary>
    /// Private copy of the newest captured frame, so a keyframe request can still be encoded when
    /// the mailbox is empty.
    /// </summary>
    private byte[]? retainedNv12;
    /// <summary>
    /// Capture time of retainedNv12, read atomically by the encoder when it replays that copy.
    /// </summary>
    private long lastCapturedTimestamp;
    /// <summary>
    /// Guards pendingNv12, pendingTimestamp, spareNv12 and retainedNv12 between the capture and
    /// encode threads.
    /// </summary>
    private readonly object mailboxLock;
    /// <summary>
    /// Auto-reset, so several Sets before the encoder wakes collapse into a single wake-up.
    /// </summary>
    private readonly AutoResetEvent encodeEvent;
    /// <summary>
    /// Newest frame the encoder has not taken yet; a newer capture replaces it unencoded.
    /// </summary>
    private byte[]? pendingNv12;
    private ulong pendingTimestamp;
    /// <summary>
    /// Buffer the encoder handed back after encoding, which capture reuses as its next write
    /// target.
    /// </summary>
    private byte[]? spareNv12;
    /// <summary>
    /// Single slot swapped atomically without a lock, so a newer request replaces an unapplied
    /// older one.
    /// </summary>
    private BitrateRequest? pendingBitrate;
    private readonly object _lifetimeLock;
    private bool _disposed;

    public VideoCapture(SecureChannel channel)
    {
        this.channel = channel;
        keyframeRequest = new KeyframeRequest();
        mailboxLock = new object();
        encodeEvent = new AutoResetEvent(false);
        _lifetimeLock = new object();
    }

    /// <summary>
    /// Anything other than Balanced or Crisp, including undefined enum values, falls to 12,000,000.
    /// </summary>
    public static int BitrateForQuality(Quality quality) => quality switch
    {
        Quality.Balanced => 24_000_000,
        Quality.Crisp => 36_000_000,
        _ => 12_000_000
    };

    /// <summary>
    /// Lower values paired with BitrateForQuality, e.g. Crisp gives 12,000,000 here against
    /// 36,000,000 there.
    /// </summary>
    public static int MinimumBitrateForQuality(Quality quality) => quality switch
    {
        Quality.Balanced => 8_000_000,
        Quality.Crisp => 12_000_000,
        _ => 2_000_000
    };

    public void Start(StreamSettings settings, string? targetDeviceName = null)
    {
        // Checked before taking the lifetime lock, so invalid settings throw ArgumentException
        // even after Dispose.
        if (!settings.IsValid) throw new ArgumentException("Invalid stream settings.");
        lock (_lifetimeLock)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(VideoCapture));
            // Joins any previous capture thread before the new one starts, so two pipelines never
            // share the mailbox; the lock is reentrant, so Stop's nested lock does not deadlock.
            Stop();
            this.targetDeviceName = targetDeviceName;
            // A fresh source for each run, since Stop cancels and disposes the previous one.
            cancellation = new CancellationTokenSource();
            var token = cancellation.Token;
            // Fetched once per Start and captured by the thread; it may be null, which marks
            // unowned operation.
            var bitrateOwner = channel.CaptureBitrateController();
            captureThread = new Thread(() => CaptureLoop(settings, token, bitrateOwner))
            {
                IsBackground = true,
                Priority = ThreadPriority.AboveNormal
            };
            captureThread.Start();
        }
    }

    public void RequestKeyframe()
    {
        // Wake the encoder so it observes the request right away. The action
        // is a no-op if the capture lifetime has already ended.
        keyframeRequest.Request(() => { try { encodeEvent.Set(); } catch (ObjectDisposedException) { } });
    }

    /// <summary>
    /// Unowned request; ApplyPendingBitrate applies it only on calls where scopedOnly is false.
    /// </summary>
    public void SetTargetBitrate(int bitrate)
        => Interlocked.Exchange(ref pendingBitrate, new BitrateRequest(bitrate, null, Environment.TickCount64));

    /// <summary>
    /// Owned request; only the encode worker running for this same owner will apply it.
    /// </summary>
    internal void SetTargetBitrate(int bitrate, AdaptiveBitrate owner)
        => Interlocked.Exchange(ref pendingBitrate, new BitrateRequest(bitrate, owner, Environment.TickCount64));

    /// <summary>
    /// Claims and applies the pending bitrate request only when it fits the caller, leaving other
    /// requests in the slot for a later call.
    /// </summary>
    private void ApplyPendingBitrate(AdaptiveBitrate? owner, Func<int, int>? apply, bool scopedOnly)
    {
        var request = Volatile.Read(ref pendingBitrate);
        // Because && binds tighter than ||, this returns on an empty slot, on an unowned request
        // when scopedOnly is set, or on a request owned by someone other than owner.
        if (request is null || scopedOnly && request.Owner is null || request.Owner is not null && request.Owner != owner)
            return;
        // An owned request waits while no encoder exists, so it can be applied right after the
        // encoder is built.
        if (request.Owner is not null && apply is null)
            return;
        // If another thread replaced the slot after the read, this call backs off and the newer
        // request waits for the next call.
        if (Interlocked.CompareExchange(ref pendingBitrate, null, request) != request)
            return;
        // Past this point the request is already removed, so a negative value, or an unowned
        // request with no encoder, is dropped.
        if (request.Value < 0 || apply is null)
            return;
        // Wait time since the request, e.g. requested at tick 10,000 and applied at 10,045 gives
        // 45 ms; Math.Max keeps it from going negative.
        var applyDelayMs = Math.Max(0, Environment.TickCount64 - request.RequestedAt);
        var operationTimer = System.Diagnostics.Stopwatch.StartNew();
        // apply returns the bitrate the encoder actually accepted, which is reported next to the
        // requested one.
        var actual = apply(request.Value);
        if (request.Owner is not null)
            channel.ReportEncoderBitrate(
                request.Owner,
                request.Value,
                actual,
                applyDelayMs,
                operationTimer.Elapsed.TotalMilliseconds);
    }

    /// <summary>
    /// Body of the capture thread: one Media Foundation startup, then repeated pipeline attempts
    /// until the token is cancelled.
    /// </summary>
    private void CaptureLoop(StreamSettings settings, CancellationToken token, AdaptiveBitrate? bitrateOwner)
    {
        var mediaFoundationStarted = false;
        try
        {
            // A failure here goes to the outer catch and ends the thread with ReportVideoError.
            MediaFactory.MFStartup().CheckError();
            // Set only after a successful startup, so MFShutdown is paired with exactly one
            // MFStartup.
            mediaFoundationStarted = true;
            var restartFailures = 0;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    RunCapture(settings, token, bitrateOwner);
                    // A normal return, such as after access loss, resets the backoff count and
                    // restarts at once.
                    restartFailures = 0;
                }
                catch (SharpGenException ex)
                    when (ex.ResultCode.Code == Vortice.DXGI.ResultCode.AccessLost.Code ||
                          ex.ResultCode.Code == Vortice.DXGI.ResultCode.DeviceRemoved.Code)
                {
                    // Display loss is expected during mode changes, so it gets a fixed 500 ms
                    // pause and does not raise the backoff.
                    channel.ReportLocalizedVideoStatus("StatusDisplayChanged");
                    Thread.Sleep(500);
                }
                catch (Exception ex) when (!token.IsCancellationRequested)
                {
                    // Any other failure raises the backoff count, including a missing target
                    // display.
                    restartFailures++;
                    DiagnosticLog.Write(ex.ToString());
                    // Keep the session, back off briefly and try to re-attach
                    // instead of ending the mirroring on the first transient loss.
                    channel.ReportLocalizedVideoStatus("StatusVideoRetrying", restartFailures);
                    // Backoff grows by 250 ms per consecutive failure with a 2,000 ms cap: failure
                    // 1 waits 250 ms, failure 4 waits 1,000 ms, failure 8 and later wait 2,000 ms.
                    Thread.Sleep(Math.Min(2_000, 250 * restartFailures));
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions after cancellation escape the inner filter and land here, where they are
            // not reported.
            if (!token.IsCancellationRequested) channel.ReportVideoError(ex);
        }
        finally
        {
            if (mediaFoundationStarted) MediaFactory.MFShutdown();
        }
    }

    /// <summary>
    /// One pipeline attempt: picks the display, builds the device and duplication, then loops
    /// capturing frames until cancellation, display loss or an error.
    /// </summary>
    private void RunCapture(StreamSettings settings, CancellationToken token, AdaptiveBitrate? bitrateOwner)
    {
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        IDXGIAdapter1? bestAdapter = null;
        IDXGIOutput? bestOutput = null;
        var foundTarget = false;
        // Enumerate adapters and outputs so we can pick a specific display. When
        // a target was chosen but isn't found we *do not* fall back to a different display
        // (recording the wrong screen would be worse than failing).
        for (uint adapterIndex = 0; factory.EnumAdapters1(adapterIndex, out var adapter).Success; adapterIndex++)
        {
            // Marks whether this adapter's loop kept an output, which decides if the adapter is
            // kept.
            var acceptedOutputFromAdapter = false;
            for (uint outputIndex = 0; adapter.EnumOutputs(outputIndex, out var output).Success; outputIndex++)
            {
                var isTarget = targetDeviceName is not null &&
                               string.Equals(output.Description.DeviceName, targetDeviceName,
                                             StringComparison.OrdinalIgnoreCase);
                // With no target, every output replaces the last, so the last one enumerated wins;
                // with a target, outputs A, B (target), C keep B and dispose C.
                if (isTarget || !foundTarget)
                {
                    bestOutput?.Dispose();
                    bestOutput = output;
                    acceptedOutputFromAdapter = true;
                    if (isTarget) foundTarget = true;
                }
                else
                    output.Dispose();
            }

            // Keep ownership only of the adapter that owns the accepted output.
            if (acceptedOutputFromAdapter)
            {
                // The adapter that owned the replaced output is released, since only the adapter
                // of the kept output is needed.
                bestAdapter?.Dispose();
                bestAdapter = adapter;
            }
            else
                adapter.Dispose();
        }

        // No adapter exposed any output.
        if (bestAdapter is null || bestOutput is null)
        {
            bestAdapter?.Dispose();
            bestOutput?.Dispose();
            throw new Exception("Ekran bulunamadı.");
        }
        // A named target that is absent fails the attempt, and CaptureLoop retries with backoff.
        if (targetDeviceName is not null && !foundTarget)
        {
            bestAdapter.Dispose();
            bestOutput.Dispose();
            throw new Exception($"İstenen ekran bulunamadı: {targetDeviceName}. Ekran yapılandırması değişmiş olabilir.");
        }

        // From here the using declarations own the chosen adapter and output until the attempt
        // ends.
        using var adapter1 = bestAdapter;
        using var output1 = bestOutput;

        // D3D11 requires DriverType.Unknown when an explicit adapter is passed; only feature level
        // 11.0 is requested, with BGRA support.
        D3D11.D3D11CreateDevice(adapter1, DriverType.Unknown, DeviceCreationFlags.BgraSupport,
            new[] { FeatureLevel.Level_11_0 }, out ID3D11Device d3dDevice, out ID3D11DeviceContext d3dContext).CheckError();

        using (d3dDevice)
        using (d3dContext)
        using (var videoDevice = d3dDevice.QueryInterface<ID3D11VideoDevice>())
        using (var videoContext = d3dContext.QueryInterface<ID3D11VideoContext>())
        using (var output11 = output1.QueryInterface<IDXGIOutput1>())
        using (var duplication = output11.DuplicateOutput(d3dDevice))
        {
            var desc = duplication.Description;
            // A zero mode size falls back to 1920x1080; these values only feed the first status
            // report, as the first frame redoes the sizes.
            int sourceWidth = desc.ModeDescription.Width > 0 ? (int)desc.ModeDescription.Width : 1920;
            int sourceHeight = desc.ModeDescription.Height > 0 ? (int)desc.ModeDescription.Height : 1080;
            if (sourceWidth == 0 || sourceHeight == 0) { sourceWidth = 1920; sourceHeight = 1080; }

            var captureScale = settings.ScaleForSource(sourceWidth, sourceHeight);
            // Clearing the low bit makes the size even, which NV12's 2x2 chroma subsampling needs,
            // e.g. 1365 becomes 1364.
            int encodeWidth = (int)(sourceWidth * captureScale) & ~1;
            int encodeHeight = (int)(sourceHeight * captureScale) & ~1;
            channel.ReportLocalizedVideoStatus("VideoStarting", encodeWidth, encodeHeight);

            ID3D11VideoProcessorEnumerator? processorEnum = null;
            ID3D11VideoProcessor? processor = null;
            ID3D11Texture2D? outputTexture = null;
            ID3D11VideoProcessorOutputView? outputView = null;
            ID3D11Texture2D? stagingTexture = null;
            byte[]? nv12 = null;
            var stagingReady = false;
            // One frame interval plus 8 ms, e.g. 60 fps gives (int)16.67 + 8 = 24 ms and 30 fps
            // gives 41 ms.
            var frameAcquireMilliseconds = (int)(1000.0 / settings.Fps) + 8;

            // The encode worker lives for exactly this video pipeline attempt.
            using var localCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Created lazily with the first frame, once the real encode size is known.
            Thread? encodeThread = null;
            try
            {
                while (!token.IsCancellationRequested)
                {
                    if (token.WaitHandle.WaitOne(0)) return;
                    Result acquireResult;
                    IDXGIResource? desktopResource;
                    ulong captureTime;
                    OutduplFrameInfo frameInfo;
                    // This overload returns a Result rather than throwing, so timeouts and loss
                    // are handled by the branches below.
                    acquireResult = duplication.AcquireNextFrame(
                        (uint)frameAcquireMilliseconds,
                        out frameInfo,
                        out desktopResource);
                    // Taken right after the frame arrives and carried with it to the encoder and
                    // packetizer.
                    captureTime = HostClock.NowMicroseconds();
                    if (acquireResult.Success)
                    {
                    try
                    {
                       using (desktopResource)
                       using (var desktopTexture = desktopResource.QueryInterface<ID3D11Texture2D>())
                       {
                        // Desktop Duplication reports the topology's current mode. The advertised
                        // source can be stale after multi-display reconfiguration or rotation.
                        if (!stagingReady)
                        {
                            // Runs once per attempt, on the first frame, because stagingReady then
                            // stays true.
                            var currentDesc = desktopTexture.Description;
                            sourceWidth = (int)currentDesc.Width;
                            sourceHeight = (int)currentDesc.Height;
                            captureScale = settings.ScaleForSource(sourceWidth, sourceHeight);
                            encodeWidth = (int)(sourceWidth * captureScale) & ~1;
                            encodeHeight = (int)(sourceHeight * captureScale) & ~1;
                            // NV12 takes 1.5 bytes per pixel, e.g. 1920x1080 gives 3,110,400
                            // bytes.
                            nv12 = new byte[encodeWidth * encodeHeight * 3 / 2];

                            // Frames from an earlier pipeline attempt must not reach
                            // the encoder of this one.
                            lock (mailboxLock)
                            {
                                pendingNv12 = null;
                                spareNv12 = null;
                                retainedNv12 = null;
                            }
                            // Packetizer sized to this attempt's encode dimensions and handed only
                            // to this attempt's worker.
                            var packetizer = new H264Packetizer(encodeWidth, encodeHeight);
                            channel.ReportLocalizedVideoStatus("VideoStarting", encodeWidth, encodeHeight);

                            var contentDesc = new VideoProcessorContentDescription
                            {
                                InputFrameFormat = VideoFrameFormat.Progressive,
                                InputFrameRate = new Rational((uint)settings.Fps, 1),
                                InputWidth = (uint)sourceWidth,
                                InputHeight = (uint)sourceHeight,
                                OutputFrameRate = new Rational((uint)settings.Fps, 1),
                                OutputWidth = (uint)encodeWidth,
                                OutputHeight = (uint)encodeHeight,
                                Usage = VideoUsage.PlaybackNormal
                            };
                            // The processor is configured for source-to-encode scaling at the
                            // stream frame rate.
                            videoDevice.CreateVideoProcessorEnumerator(contentDesc, out processorEnum).CheckError();
                            videoDevice.CreateVideoProcessor(processorEnum!, 0, out processor).CheckError();

                            var outTexDesc = new Texture2DDescription
                            {
                                Width = (uint)encodeWidth,
                                Height = (uint)encodeHeight,
                                MipLevels = 1,
                                ArraySize = 1,
                                Format = Format.NV12,
                                SampleDescription = new SampleDescription(1, 0),
                                Usage = ResourceUsage.Default,
                                BindFlags = BindFlags.RenderTarget
                            };
                            // GPU-only render target the processor writes NV12 into; the CPU
                            // cannot map it, hence the separate staging texture.
                            outputTexture = d3dDevice.CreateTexture2D(outTexDesc);

                            var outViewDesc = new VideoProcessorOutputViewDescription
                            {
                                ViewDimension = VideoProcessorOutputViewDimension.Texture2D,
                                Texture2D = new Texture2DVideoProcessorOutputView { MipSlice = 0 }
                            };
                            videoDevice.CreateVideoProcessorOutputView(outputTexture, processorEnum!, outViewDesc,
                                out outputView).CheckError();

                            var stagingDesc = new Texture2DDescription
                            {
                                Width = (uint)encodeWidth,
                                Height = (uint)encodeHeight,
                                MipLevels = 1,
                                ArraySize = 1,
                                Format = Format.NV12,
                                SampleDescription = new SampleDescription(1, 0),
                                Usage = ResourceUsage.Staging,
                                CPUAccessFlags = CpuAccessFlags.Read
                            };
                            // Staging copy with CPU read access, mapped once per frame to pull out
                            // the pixels.
                            stagingTexture = d3dDevice.CreateTexture2D(stagingDesc);
                            stagingReady = true;
                            // Pin the encode dimensions handed to the worker.
                            var pinnedWidth = encodeWidth;
                            var pinnedHeight = encodeHeight;
                            // The worker's token is linked to the outer token and also cancelled
                            // in this attempt's finally block.
                            encodeThread = new Thread(() => EncodeWorker(settings, pinnedWidth,
                                pinnedHeight, packetizer, localCts.Token, bitrateOwner))
                            { IsBackground = true, Priority = ThreadPriority.AboveNormal };
                            encodeThread.Start();
                        }

                        var inputViewDesc = new VideoProcessorInputViewDescription
                        {
                            FourCC = 0,
                            ViewDimension = VideoProcessorInputViewDimension.Texture2D,
                            Texture2D = new Texture2DVideoProcessorInputView { MipSlice = 0, ArraySlice = 0 }
                        };
                        // Created per frame because each acquired desktop texture is a different
                        // resource; it is disposed right after the blit.
                        videoDevice.CreateVideoProcessorInputView(desktopTexture, processorEnum!,
                            inputViewDesc, out var inputView).CheckError();

                        try
                        {
                            var stream = new VideoProcessorStream
                            {
                                Enable = true,
                                OutputIndex = 0,
                                InputFrameOrField = 0,
                                PastFrames = 0,
                                FutureFrames = 0,
                                InputSurface = inputView
                            };
                            // Scales the desktop frame and converts it to NV12 in outputTexture,
                            // in a single stream pass.
                            videoContext.VideoProcessorBlt(processor!, outputView!, 0, 1, new[] { stream }).CheckError();
                        }
                        finally
                        {
                            inputView.Dispose();
                        }

                        // Destination comes first: the NV12 result is copied into the CPU-readable
                        // staging texture.
                        d3dContext.CopyResource(stagingTexture!, outputTexture!);

                        // Map with no flags waits until the GPU copy has finished.
                        var mapped = d3dContext.Map(stagingTexture!, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
                        try
                        {
                            int yPlaneSize = encodeWidth * encodeHeight;
                            int uvPlaneSize = (encodeWidth * encodeHeight) / 2;
                            int rowPitch = (int)mapped.RowPitch;
                            // When rows carry no padding, both planes are copied with one call.
                            if (rowPitch == encodeWidth)
                            {
                                Marshal.Copy(mapped.DataPointer, nv12!, 0, yPlaneSize + uvPlaneSize);
                            }
                            else
                            {
                                // copy Y rows
                                for (int row = 0; row < encodeHeight; row++)
                                    Marshal.Copy(mapped.DataPointer + row * rowPitch, nv12!, row * encodeWidth, encodeWidth);
                                // UV rows (interleaved)
                                nint uvSrc = mapped.DataPointer + (encodeHeight * rowPitch);
                                // UV rows start after encodeHeight padded Y rows and number half
                                // as many; e.g. width 1920 with pitch 2048 copies 1920 bytes from
                                // each 2048-byte row.
                                for (int row = 0; row < encodeHeight / 2; row++)
                                    Marshal.Copy(uvSrc + row * rowPitch, nv12!, yPlaneSize + row * encodeWidth, encodeWidth);
                            }
                        }
                        finally
                        {
                            // Unmapped in finally so a failed copy does not leave the staging
                            // texture mapped.
                            d3dContext.Unmap(stagingTexture!, 0);
                        }
                       }
                    }
                    finally
                    {
                        // Released in finally so the duplication can deliver the next frame even
                        // if processing threw.
                        duplication.ReleaseFrame();
                    }

                    // Null only before the first frame has set up the pipeline.
                    if (nv12 is not null)
                    {
                        lock (mailboxLock)
                        {
                            // A till-now-unused capture is discarded by the latest-frame mailbox. This
                            // deliberately trades stale video latency against blocking capture on the encoder.
                            channel.RecordCapturedFrame(pendingNv12 is not null);
                            // Reuse candidate: the unencoded pending frame being dropped, or else
                            // the buffer the encoder handed back.
                            var recycled = pendingNv12 ?? spareNv12;
                            // Cleared so the same spare is not handed out twice.
                            if (recycled == spareNv12) spareNv12 = null;
                            pendingNv12 = nv12;
                            pendingTimestamp = captureTime;
                            // The retained copy is a separate clone, so writes into the live
                            // buffers never change it.
                            retainedNv12 = (byte[])nv12.Clone();
                            lastCapturedTimestamp = (long)captureTime;
                            // Two buffers are sufficient for this latest-frame mailbox: one pending
                            // frame and one spare. If the encoder has not yet returned its frame, a
                            // fresh allocation is the cost of never mutating a buffer it is using.
                            nv12 = recycled?.Length == nv12.Length ? recycled : new byte[nv12.Length];
                        }
                        // Set after the lock is released, so the woken encoder does not block on
                        // it.
                        encodeEvent.Set();
                    }
                    }
                    else if (acquireResult.Code == Vortice.DXGI.ResultCode.AccessLost.Code)
                    {
                        // Leaves the loop; the finally tears down and CaptureLoop restarts at once
                        // with the backoff reset.
                        break;
                    }
                    else if (acquireResult.Code == Vortice.DXGI.ResultCode.DeviceRemoved.Code)
                    {
                        // The graphics device was removed; end this pipeline attempt.
                        return;
                    }
                    else if (acquireResult == Vortice.DXGI.ResultCode.WaitTimeout)
                    {
                        // No new frame within the timeout; nothing was acquired, so nothing is
                        // released.
                        continue;
                    }
                    else
                    {
                        // Any other failure throws and goes to CaptureLoop's backoff.
                        acquireResult.CheckError();
                    }
                }
            }
            finally
            {
                // Cancel and signal together, so a worker blocked in WaitAny returns at once.
                localCts.Cancel();
                encodeEvent.Set();
                // Joined before return so no worker from this attempt runs beside the next
                // attempt's worker on the shared mailbox.
                encodeThread?.Join();
                outputView?.Dispose();
                outputTexture?.Dispose();
                stagingTexture?.Dispose();
                processor?.Dispose();
                processorEnum?.Dispose();
            }
        }
    }

    /// <summary>
    /// Encode thread for one pipeline attempt: waits for a wake-up, takes the newest frame, applies
    /// pending bitrate and keyframe requests, encodes and packetizes.
    /// </summary>
    private void EncodeWorker(
        StreamSettings settings,
        int width,
        int height,
        H264Packetizer packetizer,
        CancellationToken token,
        AdaptiveBitrate? bitrateOwner)
    {
        H264Encoder? encoder = null;
        try
        {
            var wake = new[] { encodeEvent, token.WaitHandle };
            while (!token.IsCancellationRequested)
            {
                // Wakes for a new frame, a keyframe request, or cancellation.
                WaitHandle.WaitAny(wake);
                if (token.IsCancellationRequested) break;
                // While the channel refuses encoding, the worker polls every 20 ms by re-setting
                // its own event.
                if (!channel.CanEncodeVideo(bitrateOwner))
                {
                    // Leave the newest mailbox frame in place and check again shortly.
                    if (token.WaitHandle.WaitOne(20)) break;
                    encodeEvent.Set();
                    continue;
                }
                byte[]? nv12;
                ulong pendingTime;

                // Take the newest unconsumed frame under the shared mailbox lock.
                // Capture writes this same mailbox while the encoder may
                // still be running; a keyframe request may also consume the retained newest capture.
                lock (mailboxLock)
                {
                    nv12 = pendingNv12;
                    pendingTime = pendingTimestamp;
                    // Clearing the slot tells capture the frame was taken, so the next capture is
                    // not counted as overwriting an unencoded one.
                    pendingNv12 = null;
                }
                if (nv12 is null)
                {
                    // An empty mailbox with a pending keyframe replays the retained copy and its
                    // capture time.
                    if (keyframeRequest.IsPending)
                    {
                        lock (mailboxLock) nv12 = retainedNv12;
                        pendingTime = (ulong)Interlocked.Read(ref lastCapturedTimestamp);
                    }
                    // Spurious wake with nothing to encode; this skips the finally below, so
                    // spareNv12 keeps its value.
                    if (nv12 is null) continue;
                }

                try
                {
                    // Cheap check first, so the delegate is built only when a request is waiting.
                    if (Volatile.Read(ref pendingBitrate) is not null)
                        ApplyPendingBitrate(bitrateOwner, encoder is null ? null : new Func<int, int>(encoder.TrySetBitrate), false);

                    // Consumed before the encoder exists, so a keyframe request also counts on the
                    // first frame.
                    var forceKey = keyframeRequest.Consume();
                    // recreate the encoder when it cannot force a keyframe
                    if (encoder is not null && forceKey && !encoder.ForceKeyframe())
                    {
                        encoder.Dispose();
                        encoder = null;
                    }
                    // Also true on the first frame, when no encoder existed yet.
                    var encoderWasRecreated = encoder is null;
                    if (encoder is null)
                        encoder = new H264Encoder(
                            width,
                            height,
                            settings.Fps,
                            channel.EncoderStartBitrateFor(bitrateOwner, settings.Bitrate));
                    if (encoderWasRecreated)
                    {
                        // scopedOnly applies only a request for this owner, which had been kept
                        // waiting for an encoder.
                        if (Volatile.Read(ref pendingBitrate) is not null)
                            ApplyPendingBitrate(bitrateOwner, encoder.TrySetBitrate, true);
                        if (encoder.IsHardware)
                            channel.ReportLocalizedVideoStatus("VideoEncoderHardware", width, height);
                        else
                            channel.ReportLocalizedVideoStatus("VideoEncoderSoftware", width, height);
                    }

                    // The callback runs for each encoded output, counting its size and sending it
                    // as packets tagged with the capture time.
                    encoder.Encode(nv12, pendingTime, (bytes, captureTime) =>
                    {
                        channel.RecordEncodedFrame(bytes.Length);
                        packetizer.Send(bytes, captureTime, channel.SendPacket);
                    });
                }
                catch (Exception ex)
                {
                    // A failed frame drops the encoder so the next frame builds a new one; the
                    // loop keeps running.
                    DiagnosticLog.Write(ex.ToString());
                    channel.ReportLocalizedVideoStatus("StatusEncodeError");
                    encoder?.Dispose();
                    encoder = null;
                }
                finally
                {
                    // Reclaim the buffer for the next frame only now that no path
                    // still reads it (the encoder returns right after encoding, so
                    // all reads happen inside this iteration).
                    lock (mailboxLock) spareNv12 = nv12;
                }
            }
        }
        finally
        {
            // The encoder is owned by this thread alone and is released when it exits.
            encoder?.Dispose();
        }
    }

    /// <summary>
    /// Ends the current capture: cancels it, wakes the encoder, joins the capture thread (which
    /// joins its own encoder) and clears the mailbox buffers.
    /// </summary>
    public void Stop()
    {
        lock (_lifetimeLock)
        {
            // Nothing to stop after Dispose; Dispose has already run Stop.
            if (_disposed) return;
            var capturedCancellation = cancellation;
            // Fields are swapped to null first, so a second Stop finds nothing to cancel or join.
            cancellation = null;
            var thread = captureThread;
            captureThread = null;
            try { capturedCancellation?.Cancel(); }
            catch (ObjectDisposedException) { }
            try { encodeEvent.Set(); }
            catch (ObjectDisposedException) { }
            try { thread?.Join(); }
            catch (ThreadStateException) { }
            // Disposed only after the join, once no thread still waits on its token.
            capturedCancellation?.Dispose();
            pendingNv12 = null;
            retainedNv12 = null;
            spareNv12 = null;
        }
    }

    public void Dispose()
    {
        lock (_lifetimeLock)
        {
            if (_disposed) return;
            // Runs before _disposed is set, because Stop returns early once it is true.
            Stop();
            _disposed = true;
            // Released last; RequestKeyframe and Stop catch the ObjectDisposedException that a
            // later Set throws.
            encodeEvent.Dispose();
        }
    }

    /// <summary>
    /// RequestedAt is in Environment.TickCount64 milliseconds, used for the apply delay report.
    /// </summary>
    private sealed record BitrateRequest(int Value, AdaptiveBitrate? Owner, long RequestedAt);
}

/// <summary>One pending keyframe request; several requests before the encoder looks merge into one.</summary>
internal sealed class KeyframeRequest
{
    /// <summary>
    /// 1 when a request is waiting, 0 otherwise; an int so Interlocked can swap it.
    /// </summary>
    private int pending;

    public bool IsPending => Volatile.Read(ref pending) != 0;

    /// <summary>Marks the request and wakes the encoder.</summary>
    public void Request(Action wake)
    {
        // Set before waking, so the woken encoder sees the flag.
        Interlocked.Exchange(ref pending, 1);
        wake();
    }

    /// <summary>True once for each pending request.</summary>
    public bool Consume() => Interlocked.Exchange(ref pending, 0) != 0;
}

/// <summary>The host's monotonic clock for capture times on the wire.</summary>
public static class HostClock
{
    /// <summary>
    /// TimeSpan ticks are 100 ns, so dividing by 10 gives microseconds, e.g. 2.5 s is 25,000,000
    /// ticks and yields 2,500,000.
    /// </summary>
    public static ulong NowMicroseconds() => (ulong)(System.Diagnostics.Stopwatch.GetElapsedTime(0).Ticks / 10);
}
