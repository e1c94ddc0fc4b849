namespace AppAnimation2d.App.Services;

using System;
using System.Diagnostics;
using AppAnimation2d.Core.Audio;
using SoundFlow.Abstracts;
using SoundFlow.Abstracts.Devices;
using SoundFlow.Backends.MiniAudio;
using SoundFlow.Backends.MiniAudio.Devices;
using SoundFlow.Backends.MiniAudio.Enums;
using SoundFlow.Enums;
using SoundFlow.Structs;

/// <summary>
/// Audio del proyecto a través del dispositivo: reproducción y grabación desde el micrófono.
/// <para>
/// Los dispositivos usan periodos de 10 ms con 3 búferes.
/// </para></summary>
public sealed class AudioOutputService : IDisposable
{
    /// <summary>Instancia compartida.</summary>
    public static AudioOutputService Shared { get; } = new();

    /// <summary>Reloj del proyecto que controla la reproducción.</summary>
    public AudioTransport Transport { get; } = new();

    /// <summary>Si la salida está disponible.</summary>
    public bool IsAvailable => _device is not null;

    /// <summary>Latencia de la salida en frames.</summary>
    public static double DeviceLatencyFrames => (double)Rate * PeriodMilliseconds / 1000 * Periods;

    /// <summary>
    /// DeviceLatencyFrames: 48000 × 10 / 1000 × 3 = 1440 frames, which is 30 ms.
    /// </summary>
    private const int PeriodMilliseconds = 10;
    private const int Periods = 3;

    /// <summary>
    /// Playback is stereo; TransportComponent fills only two-channel buffers and silences any
    /// others.
    /// </summary>
    private static readonly AudioFormat Format = new()
    {
        Format = SampleFormat.F32,
        Channels = 2,
        SampleRate = Rate
    };

    /// <summary>
    /// Capture is mono at the same Rate, so OnCaptured converts elapsed time to frames with one
    /// rate.
    /// </summary>
    private static readonly AudioFormat CaptureFormat = new()
    {
        Format = SampleFormat.F32,
        Channels = 1,
        SampleRate = Rate
    };

    private MiniAudioEngine? _engine;
    private AudioPlaybackDevice? _device;
    private AudioCaptureDevice? _capture;
    private CaptureTake? _take;
    private int _takePlayId;
    private bool _tried;

    /// <summary>Inicia la grabación a una pista.</summary>
    public bool StartCapture(CaptureTake take, int playId)
    {
        // Stopping first releases any previous device and take before a new one opens.
        StopCapture();
        if (!EnsureStarted() || _engine is null)
        { return false; }
        try
        {
            // The take and play id are set before the device starts, because OnCaptured reads
            // them.
            _take = take;
            _takePlayId = playId;
            _capture = _engine.InitializeCaptureDevice(null, CaptureFormat,
                new MiniAudioDeviceConfig
                {
                    PeriodSizeInMilliseconds = (uint)PeriodMilliseconds,
                    Periods = (uint)Periods
                });
            _capture.OnAudioProcessed += OnCaptured;
            _capture.Start();
            return true;
        }
        catch (Exception failure)
        {
            Trace.TraceError("No se pudo abrir el micrófono: " + failure);
            // This releases a half-opened device and clears the take, so nothing more is written
            // to it.
            StopCapture();
            return false;
        }
    }

    /// <summary>Detiene la grabación en curso.</summary>
    public void StopCapture()
    {
        AudioCaptureDevice? capture = _capture;
        if (capture is not null)
        {
            // The handler is detached before Stop and Dispose, so no callback reaches OnCaptured
            // after this.
            capture.OnAudioProcessed -= OnCaptured;
            capture.Stop();
            capture.Dispose();
        }
        _capture = null;
        _take = null;
    }

    private void OnCaptured(Span<float> samples, Capability _)
    {
        // _take is read once, so a StopCapture between the check and Write cannot make it null.
        CaptureTake? take = _take;
        if (take is null) { return; }
        // La posición se estima desde el último avance del transporte; fuera de la toma actual no hay posición.
        (int playId, long playFrame, long avsync) = Transport.Position();
        // Example: 5 ms after the last transport advance at 48000 Hz, head = playFrame + 240. It
        // is -1 when the play id differs or avsync is 0.
        long head = playId == _takePlayId && avsync != 0
            ? playFrame + (long)((Stopwatch.GetTimestamp() - avsync) *
                                (double)Rate / Stopwatch.Frequency)
            : -1;
        take.Write(samples, CaptureFormat.Channels, head);
    }

    private const int Rate = 48000;

    /// <summary>Abre la salida de audio.</summary>
    public bool EnsureStarted()
    {
        // Only one attempt is made; after a failure every later call returns false without
        // retrying.
        if (_tried) { return IsAvailable; }
        _tried = true;
        try
        {
            _engine = new MiniAudioEngine(Backends());
            MiniAudioDeviceConfig config = new()
            {
                PeriodSizeInMilliseconds = (uint)PeriodMilliseconds,
                Periods = (uint)Periods
            };
            _device = _engine.InitializePlaybackDevice(null, Format, config);
            _device.MasterMixer.AddComponent(new TransportComponent(_engine, Format, Transport));
            _device.Start();
        }
        catch (Exception failure)
        {
            Trace.TraceError("No se pudo abrir la salida de audio: " + failure);
            // Dispose nulls the device, so IsAvailable reports false.
            Dispose();
        }
        return IsAvailable;
    }

    // Backends preferidos según el sistema operativo.
    private static MiniAudioBackend[] Backends()
    {
        if (OperatingSystem.IsWindows()) { return [MiniAudioBackend.Wasapi]; }
        if (OperatingSystem.IsMacOS()) { return [MiniAudioBackend.CoreAudio]; }
        // Other systems try PulseAudio first, then Alsa.
        return [MiniAudioBackend.PulseAudio, MiniAudioBackend.Alsa];
    }

    /// <summary>Libera los recursos de audio.</summary>
    public void Dispose()
    {
        // Capture is stopped before the engine that created it is disposed.
        StopCapture();
        _device?.Stop();
        _device?.Dispose();
        _engine?.Dispose();
        _device = null;
        _engine = null;
    }

    // Rellena la salida con el audio del transporte; si no es estéreo, silencio.
    private sealed class TransportComponent(AudioEngine engine, AudioFormat format, AudioTransport transport)
        : SoundComponent(engine, format)
    {
        public override string Name { get; set; } = nameof(AudioOutputService);

        protected override void GenerateAudio(Span<float> buffer, int channels)
        {
            if (channels == 2) { transport.Fill(buffer); }
            else { buffer.Clear(); }
        }
    }
}
