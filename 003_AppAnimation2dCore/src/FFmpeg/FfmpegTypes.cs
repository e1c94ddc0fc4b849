namespace AppAnimation2d.Core.Video;

/// <summary>Por qué falló ffmpeg (<see cref="FfmpegException"/>).</summary>
public enum FfmpegFailure
{
    NotFound,
    NoEncoder,
    ExtractFailed,
    DecodeFailed,
    EncodeFailed,
    ExportFailed,
    UnsupportedPlatform,
    HashMismatch,
    DownloadFailed,
}

/// <summary>De dónde salió el ffmpeg que se usa.</summary>
public enum FfmpegSource
{
    Path,
    Installed,
    Environment,
    Bundled,
}

/// <summary>El formato del paquete de ffmpeg descargado.</summary>
public enum FfmpegArchiveKind
{
    Zip,
    TarXz,
}
