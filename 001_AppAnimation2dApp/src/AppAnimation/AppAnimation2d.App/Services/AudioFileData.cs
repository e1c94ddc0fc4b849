namespace AppAnimation2d.App.Services;

/// <summary>
/// 音声ファイルの情報を保持するレコード
/// Data: バイナリデータ
/// Name: ファイル名
/// Extension: 拡張子
/// </summary>
public sealed record AudioFileData(string Name, string Extension, byte[] Data);
