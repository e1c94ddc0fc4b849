namespace AppAnimation2d.Core.Audio;

/// <summary>音频轨道数据。</summary>
internal sealed record AudioTrackData(string Name, AudioTrackKind Kind,
    float VolumeDb, float Pan, bool Muted, bool Solo, bool Locked, AudioClipData[] Clips,
    float DuckDb = 0f,
    TrackEffects? Effects = null);

/// <summary>音频片段数据。</summary>
internal sealed record AudioClipData(Guid Asset, long Start, long SourceIn, long Length,
    float GainDb, long FadeIn, long FadeOut,
    EnvelopePoint[]? Envelope = null,
    LipSyncData? Lips = null);

/// <summary>口型同步数据 — 文本 + viseme 时间线。</summary>
internal sealed record LipSyncData(string Text, Viseme[] Shapes);
