using System;

namespace AppAnimation2d.Core.Import.Pdf;

/// <summary>Estructura de fichero no válida.</summary>
public sealed class PdfFormatException(string detail) : Exception(detail);
