namespace AppAnimation2d.App.Services;

/// <summary>Resultado del registro de asociaciones de archivo, con un texto opcional.</summary>
public sealed record FileAssociationReport(bool Success, string? Text);
