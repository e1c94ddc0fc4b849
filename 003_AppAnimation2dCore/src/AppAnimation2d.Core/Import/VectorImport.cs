using System.Threading;
using System.Threading.Tasks;
using AppAnimation2d.Core.Import.Pdf;

namespace AppAnimation2d.Core.Import
{
    /// <summary>Importer for a vector file: a single <c>.svg</c>, or a page of a
    /// <c>.pdf</c> / <c>.ai</c> (Illustrator saves a PDF inside the AI envelope).
    /// <c>.eps</c> is PostScript with no parser here and is rejected with its own error.</summary>
    public static class VectorImport
    {
        /// <summary>
        /// Sniffing looks at the first 1024 bytes only, except the SVG test, which gets the whole
        /// file.
        /// </summary>
        private const int HeadSize = 1024;

        /// <summary>Reads the whole file, then decodes it on a background thread.</summary>
        public static async Task<VectorDocument> ReadAsync(string path, int page = 0,
                                                           CancellationToken cancellationToken = default)
        {
            var data = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
            // The token reaches Task.Run only, so it can keep the decode from starting but cannot
            // interrupt Read once running.
            return await Task.Run(() => Read(data, page), cancellationToken).ConfigureAwait(false);
        }

        /// <summary><paramref name="page"/> counts from 0 and clamps, for multi-page documents.</summary>
        public static VectorDocument Read(byte[] data, int page = 0)
        {
            var head = data.AsSpan(0, Math.Min(data.Length, HeadSize));
            // PDF is tried first, so an AI file carrying a PDF decodes as PDF. A negative page
            // becomes 0 here; a page past the end is clamped later.
            if (PdfFile.LooksLikePdf(head)) return ReadPdf(data, Math.Max(0, page));
            if (SvgReader.LooksLikeSvg(data)) return SvgReader.Read(data);
            // Must stay ahead of the next check: a text EPS head can also contain the PostScript
            // marker tested there.
            if (IsEps(head)) throw new VectorImportException(VectorImportError.Eps);
            if (head.IndexOf("%!PS-Adobe"u8) >= 0 || head.IndexOf("%AI"u8) >= 0)
                throw new VectorImportException(VectorImportError.AiWithoutPdf);
            throw new VectorImportException(VectorImportError.NotVector);
        }

        private static bool IsEps(ReadOnlySpan<byte> head)
        {
            // Binary EPS carries the DOS header; text EPS says so beside the PostScript.
            return head.Length >= 4 && head[0] == 0xC5 && head[1] == 0xD0 && head[2] == 0xD3 && head[3] == 0xC6
                || (head.StartsWith("%!PS"u8) && head.IndexOf("EPSF"u8) >= 0);
        }

        private static VectorDocument ReadPdf(byte[] data, int page)
        {
            PdfFile file;
            List<PdfFile.Page> pages;
            try
            {
                file = PdfFile.Open(data);
                // Thrown inside the try, but it is not a PdfFormatException, so it passes out
                // unchanged.
                if (file.IsEncrypted) throw new VectorImportException(VectorImportError.Encrypted);
                pages = file.Pages();
            }
            catch (PdfFormatException e)
            {
                throw new VectorImportException(VectorImportError.Damaged, e.Message);
            }
            if (pages.Count == 0) throw new VectorImportException(VectorImportError.Empty);
            var doc = PdfContent.Read(file, pages[Math.Min(page, pages.Count - 1)]);
            // A page with nothing drawable reports Empty, the same error as a document with no
            // pages.
            if (doc.Items.Count == 0) throw new VectorImportException(VectorImportError.Empty);
            return doc;
        }
    }
}
