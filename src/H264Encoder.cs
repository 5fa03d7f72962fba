using System.Runtime.InteropServices;
using NAudio.MediaFoundation;

namespace DalreRo;

/// <summary>
/// The Media Foundation H.264 encoder MFT, a hardware one first and the software one when none
/// starts: NV12 in, Annex-B out, low latency, constant bitrate. Output sample times are mapped back
/// to the capture times of their input frames. Media Foundation must be started on this thread.
/// </summary>
public sealed class H264Encoder : IDisposable
{
    private static readonly Guid MFVideoFormat_NV12 = new("3231564E-0000-0010-8000-00AA00389B71");
    private static readonly Guid MFVideoFormat_H264 = new("34363248-0000-0010-8000-00AA00389B71");
    private static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    private static readonly Guid MF_MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    private static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    private static readonly Guid MF_MT_INTERLACE_MODE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    private static readonly Guid MF_LOW_LATENCY = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    private static readonly Guid CODECAPI_AVEncCommonRateControlMode = new("1c0608e9-370c-4710-8a58-cb6181c42423");
    private static readonly Guid CODECAPI_AVEncCommonMeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");
    private static readonly Guid CODECAPI_AVEncVideoForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");
    private const int MFVideoInterlace_Progressive = 2, eAVEncCommonRateControlMode_CBR = 0;
    private const int MF_E_TRANSFORM_NEED_MORE_INPUT = unchecked((int)0xC00D6D72), MF_E_NOTACCEPTING = unchecked((int)0xC00D36B5);
    private const int MF_E_TRANSFORM_STREAM_CHANGE = unchecked((int)0xC00D6D61);
    private const int MF_E_NO_EVENTS_AVAILABLE = unchecked((int)0xC00D3E80);
    private const int MF_EVENT_FLAG_NO_WAIT = 1;
    /// <summary>How long a frame's output is awaited once the encoder asks for more input first.</summary>
    private const int OutputWaitMs = 50;

    private readonly IMFTransform transform;
    private readonly ICodecAPI? codec;
    private readonly IMFMediaEventGenerator? events;
    private readonly EncoderFrameTimes frameTimes = new();
    private readonly long frameDuration;
    private bool providesSamples;
    private int outputSize;
    private long frameIndex, outputs;
    private int inputRequests;
    private int bitrate;

    public bool IsHardware { get; }

    public H264Encoder(int width, int height, int fps, int bitrate)
    {
        this.bitrate = bitrate;
        frameDuration = 10_000_000L / fps;
        foreach (var hardware in new[] { true, false })
        {
            var candidates = Candidates(hardware);
            foreach (var candidate in candidates)
            {
                try
                {
                    Configure(candidate, hardware, width, height, fps, bitrate);
                    transform = candidate;
                    IsHardware = hardware;
                    break;
                }
                catch (Exception exception) when (exception is COMException or InvalidCastException)
                {
                    DiagnosticLog.Write($"H.264 encoder skipped (hardware={hardware}): {exception.Message}");
                }
            }
            foreach (var candidate in candidates)
                if (!ReferenceEquals(candidate, transform)) Marshal.ReleaseComObject(candidate);
            if (transform is not null) break;
        }
        if (transform is null) throw new InvalidOperationException("No H.264 encoder could be started.");
        codec = transform as ICodecAPI;
        // Hardware encoders are asynchronous and say through events when they want input or have output.
        events = IsHardware ? transform as IMFMediaEventGenerator : null;
        outputSize = width * height * 3 / 2;
        ReadOutputStreamInfo();
        transform.ProcessMessage(MFT_MESSAGE_TYPE.MFT_MESSAGE_NOTIFY_BEGIN_STREAMING, IntPtr.Zero);
        transform.ProcessMessage(MFT_MESSAGE_TYPE.MFT_MESSAGE_NOTIFY_START_OF_STREAM, IntPtr.Zero);
    }

    /// <summary>What depends on the output type: whether the MFT provides samples, and the buffer size.</summary>
    private void ReadOutputStreamInfo()
    {
        transform.GetOutputStreamInfo(0, out var info);
        providesSamples = (info.dwFlags & (_MFT_OUTPUT_STREAM_INFO_FLAGS.MFT_OUTPUT_STREAM_PROVIDES_SAMPLES |
            _MFT_OUTPUT_STREAM_INFO_FLAGS.MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES)) != 0;
        outputSize = Math.Max(info.cbSize, outputSize);
    }

    /// <summary>The registered NV12 → H.264 encoders, best first.</summary>
    private static List<IMFTransform> Candidates(bool hardware)
    {
        var found = new List<IMFTransform>();
        var flags = (hardware ? _MFT_ENUM_FLAG.MFT_ENUM_FLAG_HARDWARE : _MFT_ENUM_FLAG.MFT_ENUM_FLAG_SYNCMFT) |
            _MFT_ENUM_FLAG.MFT_ENUM_FLAG_SORTANDFILTER;
        MediaFoundationInterop.MFTEnumEx(MediaFoundationTransformCategories.VideoEncoder, flags,
            new MFT_REGISTER_TYPE_INFO { guidMajorType = MediaTypes.MFMediaType_Video, guidSubtype = MFVideoFormat_NV12 },
            new MFT_REGISTER_TYPE_INFO { guidMajorType = MediaTypes.MFMediaType_Video, guidSubtype = MFVideoFormat_H264 },
            out var activates, out var count);
        try
        {
            for (var i = 0; i < count; i++)
            {
                var activate = (IMFActivate)Marshal.GetObjectForIUnknown(Marshal.ReadIntPtr(activates, i * IntPtr.Size));
                try
                {
                    activate.ActivateObject(typeof(IMFTransform).GUID, out var instance);
                    found.Add((IMFTransform)instance);
                }
                catch (COMException exception) { DiagnosticLog.Write("H.264 encoder unavailable: " + exception.Message); }
                finally { Marshal.ReleaseComObject(activate); }
                Marshal.Release(Marshal.ReadIntPtr(activates, i * IntPtr.Size));
            }
        }
        finally { if (activates != IntPtr.Zero) Marshal.FreeCoTaskMem(activates); }
        return found;
    }

    private static void Configure(IMFTransform candidate, bool hardware, int width, int height, int fps, int bitrate)
    {
        candidate.GetAttributes(out var attributes);
        if (attributes is not null)
        {
            if (hardware) attributes.SetUINT32(MediaFoundationAttributes.MF_TRANSFORM_ASYNC_UNLOCK, 1);
            attributes.SetUINT32(MF_LOW_LATENCY, 1);
            Marshal.ReleaseComObject(attributes);
        }
        if (candidate is ICodecAPI api)
        {
            SetValue(api, CODECAPI_AVEncCommonRateControlMode, (uint)eAVEncCommonRateControlMode_CBR);
            SetValue(api, CODECAPI_AVEncCommonMeanBitRate, (uint)bitrate);
            SetValue(api, MF_LOW_LATENCY, true);
        }
        // The output type comes first: the encoder offers input types only once it knows the output.
        var output = MediaFoundationApi.CreateMediaType();
        output.SetGUID(MediaFoundationAttributes.MF_MT_MAJOR_TYPE, MediaTypes.MFMediaType_Video);
        output.SetGUID(MediaFoundationAttributes.MF_MT_SUBTYPE, MFVideoFormat_H264);
        output.SetUINT32(MediaFoundationAttributes.MF_MT_AVG_BITRATE, bitrate);
        SetCommon(output, width, height, fps);
        candidate.SetOutputType(0, output, _MFT_SET_TYPE_FLAGS.None);
        Marshal.ReleaseComObject(output);
        var input = MediaFoundationApi.CreateMediaType();
        input.SetGUID(MediaFoundationAttributes.MF_MT_MAJOR_TYPE, MediaTypes.MFMediaType_Video);
        input.SetGUID(MediaFoundationAttributes.MF_MT_SUBTYPE, MFVideoFormat_NV12);
        SetCommon(input, width, height, fps);
        candidate.SetInputType(0, input, _MFT_SET_TYPE_FLAGS.None);
        Marshal.ReleaseComObject(input);
    }

    private static void SetCommon(IMFMediaType type, int width, int height, int fps)
    {
        type.SetUINT64(MF_MT_FRAME_SIZE, (long)width << 32 | (uint)height);
        type.SetUINT64(MF_MT_FRAME_RATE, (long)fps << 32 | 1u);
        type.SetUINT64(MF_MT_PIXEL_ASPECT_RATIO, 1L << 32 | 1u);
        type.SetUINT32(MF_MT_INTERLACE_MODE, MFVideoInterlace_Progressive);
    }

    private static bool SetValue(ICodecAPI api, Guid property, object value)
    {
        var key = property;
        return api.SetValue(ref key, ref value) >= 0;
    }

    /// <summary>Encodes one NV12 frame; output gets every finished sample with its frame's capture time.</summary>
    public void Encode(byte[] nv12, ulong captureTime, Action<byte[], ulong> output)
    {
        var sampleTime = frameIndex++ * frameDuration;
        frameTimes.Register(sampleTime, captureTime);
        var buffer = MediaFoundationApi.CreateMemoryBuffer(nv12.Length);
        var sample = MediaFoundationApi.CreateSample();
        try
        {
            buffer.Lock(out var pointer, out _, out _);
            Marshal.Copy(nv12, 0, pointer, nv12.Length);
            buffer.Unlock();
            buffer.SetCurrentLength(nv12.Length);
            sample.AddBuffer(buffer);
            sample.SetSampleTime(sampleTime);
            sample.SetSampleDuration(frameDuration);
            if (events is null) EncodeSynchronously(sample, output);
            else EncodeAsynchronously(sample, output);
        }
        finally
        {
            Marshal.ReleaseComObject(sample);
            Marshal.ReleaseComObject(buffer);
        }
    }

    private void EncodeSynchronously(IMFSample sample, Action<byte[], ulong> output)
    {
        try { transform.ProcessInput(0, sample, 0); }
        catch (COMException exception) when (exception.HResult == MF_E_NOTACCEPTING)
        {
            Drain(output);
            transform.ProcessInput(0, sample, 0);
        }
        Drain(output);
    }

    /// <summary>
    /// Waits until the encoder asks for input and hands the frame over. Low latency gives one output
    /// per input, so its output is awaited before returning; an encoder that asks for more input
    /// first is given OutputWaitMs for it.
    /// </summary>
    private void EncodeAsynchronously(IMFSample sample, Action<byte[], ulong> output)
    {
        while (inputRequests == 0) HandleEvent(wait: true, output);
        inputRequests--;
        transform.ProcessInput(0, sample, 0);
        var before = outputs;
        var deadline = Environment.TickCount64 + OutputWaitMs;
        while (outputs == before && (inputRequests == 0 || Environment.TickCount64 < deadline))
            if (!HandleEvent(wait: inputRequests == 0, output)) Thread.Sleep(1);
        while (HandleEvent(wait: false, output)) { }
    }

    private bool HandleEvent(bool wait, Action<byte[], ulong> output)
    {
        var result = events!.GetEvent(wait ? 0 : MF_EVENT_FLAG_NO_WAIT, out var mediaEvent);
        if (result == MF_E_NO_EVENTS_AVAILABLE) return false;
        Marshal.ThrowExceptionForHR(result);
        try
        {
            mediaEvent.GetType(out var type);
            mediaEvent.GetStatus(out var status);
            // A failing encoder ends the encode, and VideoCapture starts a new one.
            if (type == MediaEventType.MEError) throw new COMException("The H.264 encoder failed.", status);
            if (type == MediaEventType.METransformNeedInput) inputRequests++;
            else if (type == MediaEventType.METransformHaveOutput) TakeOutput(output);
        }
        finally { Marshal.ReleaseComObject(mediaEvent); }
        return true;
    }

    private void Drain(Action<byte[], ulong> output)
    {
        while (TakeOutput(output)) { }
    }

    private bool TakeOutput(Action<byte[], ulong> output)
    {
        IMFSample? provided = null;
        if (!providesSamples)
        {
            provided = MediaFoundationApi.CreateSample();
            var buffer = MediaFoundationApi.CreateMemoryBuffer(outputSize);
            provided.AddBuffer(buffer);
            Marshal.ReleaseComObject(buffer);
        }
        var buffers = new[] { new MFT_OUTPUT_DATA_BUFFER { dwStreamID = 0, pSample = provided! } };
        try
        {
            var result = transform.ProcessOutput(_MFT_PROCESS_OUTPUT_FLAGS.None, 1, buffers, out _);
            if (result == MF_E_TRANSFORM_NEED_MORE_INPUT) return false;
            if (result == MF_E_TRANSFORM_STREAM_CHANGE)
            {
                // Some hardware encoders renegotiate their output type before the first frame; an
                // asynchronous one then says again when it has output.
                transform.GetOutputAvailableType(0, 0, out var renegotiated);
                transform.SetOutputType(0, renegotiated, _MFT_SET_TYPE_FLAGS.None);
                Marshal.ReleaseComObject(renegotiated);
                ReadOutputStreamInfo();
                return events is null && TakeOutput(output);
            }
            Marshal.ThrowExceptionForHR(result);
            var encoded = buffers[0].pSample;
            encoded.GetSampleTime(out var sampleTime);
            encoded.ConvertToContiguousBuffer(out var contiguous);
            try
            {
                contiguous.Lock(out var pointer, out _, out var length);
                var bytes = new byte[length];
                Marshal.Copy(pointer, bytes, 0, length);
                contiguous.Unlock();
                output(bytes, frameTimes.Resolve(sampleTime));
                outputs++;
            }
            finally { Marshal.ReleaseComObject(contiguous); }
            return true;
        }
        finally
        {
            if (buffers[0].pSample is { } sample) Marshal.ReleaseComObject(sample);
            if (buffers[0].pEvents is { } collection) Marshal.ReleaseComObject(collection);
        }
    }

    /// <summary>The bitrate in effect afterwards: the new one, or the old one when the encoder refused it.</summary>
    public int TrySetBitrate(int bitrate)
    {
        if (codec is not null && SetValue(codec, CODECAPI_AVEncCommonMeanBitRate, (uint)bitrate)) this.bitrate = bitrate;
        return this.bitrate;
    }

    /// <summary>False where the encoder can't force one; the caller then recreates it.</summary>
    public bool ForceKeyframe() => codec is not null && SetValue(codec, CODECAPI_AVEncVideoForceKeyFrame, 1u);

    public void Dispose()
    {
        try
        {
            transform.ProcessMessage(MFT_MESSAGE_TYPE.MFT_MESSAGE_NOTIFY_END_OF_STREAM, IntPtr.Zero);
            transform.ProcessMessage(MFT_MESSAGE_TYPE.MFT_MESSAGE_NOTIFY_END_STREAMING, IntPtr.Zero);
        }
        catch (COMException) { }
        (transform as IMFShutdown)?.Shutdown();
        Marshal.ReleaseComObject(transform);
    }

    /// <summary>ICodecAPI, which NAudio does not declare; only SetValue is called.</summary>
    [ComImport, Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICodecAPI
    {
        [PreserveSig] int IsSupported(ref Guid api);
        [PreserveSig] int IsModifiable(ref Guid api);
        [PreserveSig] int GetParameterRange(ref Guid api, IntPtr minimum, IntPtr maximum, IntPtr step);
        [PreserveSig] int GetParameterValues(ref Guid api, IntPtr values, IntPtr count);
        [PreserveSig] int GetDefaultValue(ref Guid api, IntPtr value);
        [PreserveSig] int GetValue(ref Guid api, IntPtr value);
        [PreserveSig] int SetValue(ref Guid api, [MarshalAs(UnmanagedType.Struct)] ref object value);
    }

    /// <summary>IMFMediaEventGenerator, for asynchronous (hardware) MFTs; only GetEvent is called.</summary>
    [ComImport, Guid("2CD0BD52-BCD5-4B89-B62C-EADC0C031E7D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFMediaEventGenerator
    {
        [PreserveSig] int GetEvent(int flags, out IMFMediaEvent mediaEvent);
    }

    /// <summary>IMFShutdown, which asynchronous MFTs expose so their worker threads end.</summary>
    [ComImport, Guid("97ec2ea4-0e42-4937-97ac-9d6d328824e1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFShutdown
    {
        [PreserveSig] int Shutdown();
    }
}
