// Stand-in for the Windows Runtime OCR API (Windows.Media.Ocr) and the imaging and stream types it
// needs (Windows.Graphics.Imaging, Windows.Storage.Streams, AsRandomAccessStream). Windows OCR is not
// available here, so recognition is handed to the tesseract program.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStream : IDisposable
    {
        Stream AsStream();
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static IRandomAccessStream AsRandomAccessStream(this Stream stream) => new StreamAdapter(stream);

        private sealed class StreamAdapter : IRandomAccessStream
        {
            private readonly Stream _stream;

            public StreamAdapter(Stream stream)
            {
                _stream = stream;
            }

            public Stream AsStream() => _stream;

            public void Dispose() => _stream.Dispose();
        }
    }
}

namespace Windows.Graphics.Imaging
{
    /// <summary>
    /// Holds the encoded image; tesseract decodes it itself.
    /// </summary>
    public sealed class SoftwareBitmap : IDisposable
    {
        internal SoftwareBitmap(byte[] encoded)
        {
            Encoded = encoded;
        }

        internal byte[] Encoded { get; }

        public void Dispose()
        {
        }
    }

    public sealed class BitmapDecoder
    {
        private static readonly byte[][] Signatures =
        {
            new byte[] { 0x89, 0x50, 0x4E, 0x47 }, // PNG
            new byte[] { 0xFF, 0xD8, 0xFF },       // JPEG
            new byte[] { 0x42, 0x4D },             // BMP
            new byte[] { 0x47, 0x49, 0x46 },      // GIF
            new byte[] { 0x49, 0x49, 0x2A, 0x00 }, // TIFF, little-endian
            new byte[] { 0x4D, 0x4D, 0x00, 0x2A }  // TIFF, big-endian
        };

        private readonly byte[] _encoded;

        private BitmapDecoder(byte[] encoded)
        {
            _encoded = encoded;
        }

        /// <summary>
        /// Like the Windows decoder, it refuses data that is not an image it knows.
        /// </summary>
        public static Task<BitmapDecoder> CreateAsync(IRandomAccessStream stream)
        {
            var ms = new MemoryStream();
            stream.AsStream().CopyTo(ms);
            byte[] data = ms.ToArray();
            if (!Signatures.Any(sig => data.Length >= sig.Length && sig.SequenceEqual(data.Take(sig.Length))))
            {
                throw new NotSupportedException("No imaging component suitable to complete this operation was found.");
            }
            return Task.FromResult(new BitmapDecoder(data));
        }

        public Task<SoftwareBitmap> GetSoftwareBitmapAsync() => Task.FromResult(new SoftwareBitmap(_encoded));
    }
}

namespace Windows.Media.Ocr
{
    public sealed class OcrLine
    {
        internal OcrLine(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }

    public sealed class OcrResult
    {
        internal OcrResult(IReadOnlyList<OcrLine> lines)
        {
            Lines = lines;
        }

        public IReadOnlyList<OcrLine> Lines { get; }
    }

    public sealed class OcrEngine
    {
        private OcrEngine()
        {
        }

        /// <summary>
        /// Null when no recognizer is installed, as Windows does when no OCR language is present.
        /// </summary>
        public static OcrEngine TryCreateFromUserProfileLanguages()
        {
            try
            {
                Run("--list-langs");
                return new OcrEngine();
            }
            catch (Exception)
            {
                return null;
            }
        }

        public Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        {
            return Task.Run(() =>
            {
                string file = Path.Combine(Path.GetTempPath(), "ocr_" + Guid.NewGuid().ToString("N"));
                File.WriteAllBytes(file, bitmap.Encoded);
                try
                {
                    // Page segmentation mode 6 reads the page as one block, so each table row stays
                    // on one line; preserve_interword_spaces keeps the gaps between columns.
                    string text = Run($"\"{file}\" stdout -l eng --psm 6 -c preserve_interword_spaces=1");
                    var lines = text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0)
                                    .Select(l => new OcrLine(l)).ToList();
                    return new OcrResult(lines);
                }
                finally
                {
                    File.Delete(file);
                }
            });
        }

        private static string Run(string arguments)
        {
            var psi = new ProcessStartInfo("tesseract", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            using (var process = Process.Start(psi))
            {
                var stderr = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("tesseract failed: " + stderr.Result);
                }
                return output;
            }
        }
    }
}
