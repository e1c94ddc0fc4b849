namespace AppAnimation2d.Core.Audio;

/// <summary>Modelo del archivo de audio: los assets, las pistas, la ganancia maestra en dB y los marcadores.</summary>
internal sealed record AudioFileData(
    AudioAssetData[] Assets, AudioTrackData[] Tracks, float MasterDb = 0f, AudioMarker[]? Markers = null);

/// <summary>Un fichero de audio del archivo: su entrada, extensión y tamaño; <see cref="Variant"/>, si lo hay, acompaña al asset.</summary>
internal sealed record AudioAssetData(Guid Id, string Name, string Entry, string Extension, long Length, AudioVariant? Variant = null);
