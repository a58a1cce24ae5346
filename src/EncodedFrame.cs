/*
 * Encodes a bitmap as a JPEG of at most 49152 bytes and returns the bytes along with the size that
 * was actually encoded. It first tries lowering the quality, then shrinks the image. Each round
 * makes three quality attempts, and if none fits, a smaller copy is redrawn from the original
 * source and the round repeats.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Dordavio {
    internal sealed class EncodedFrame {
        public byte [] Data;
        public int Width;
        public int Height;
        public static EncodedFrame Encode (Bitmap source, int quality) {
            ImageCodecInfo codec = null;
            foreach (var encoder in ImageCodecInfo.GetImageEncoders ())
                if (encoder.MimeType == "image/jpeg")
                    codec = encoder;
            if (codec == null)
                throw new IOException ("JPEG encoder is unavailable");
            var output = source;
            Bitmap scaled = null;
            try {
                while (true) {
                    for (int attempt = 0; attempt < 3; attempt++) {
                        using (var body = new MemoryStream ())
                        using (var parameters = new EncoderParameters (1)) {
                            // Quality drops by 20 per attempt and never goes below 25, so 80 tries
                            // 80, 60 and 40, while 30 tries 30, 25 and 25.
                            int value = Math.Max (25, quality - attempt * 20);
                            parameters.Param [0] = new EncoderParameter (Encoder.Quality, (long)value);
                            output.Save (body, codec, parameters);
                            // If the longer side is 480 or less, the third attempt is returned
                            // even when it is too large, and this is what ends the loop.
                            if (body.Length <= 49152 || (attempt == 2 && Math.Max (output.Width, output.Height) <= 480))
                                return new EncodedFrame { Data = body.ToArray (), Width = output.Width, Height = output.Height };
                        }
                    }
                    // The new longer side is three quarters of the current one but never below
                    // 480, always scaled from the source: 1920x1080 becomes 1440x810, then
                    // 1080x607, then 810x455, heading toward 480.
                    double multiplier = (double)Math.Max (480, Math.Max (output.Width, output.Height) * 3 / 4) / Math.Max (source.Width, source.Height);
                    var resized = new Bitmap (Math.Max (1, (int)(source.Width * multiplier)), Math.Max (1, (int)(source.Height * multiplier)), PixelFormat.Format24bppRgb);
                    using (var graphics = Graphics.FromImage (resized))
                        graphics.DrawImage (source, 0, 0, resized.Width, resized.Height);
                    if (scaled != null)
                        scaled.Dispose ();
                    output = scaled = resized;
                }
            } finally {
                // Only the intermediate copies are disposed here, and the caller's source bitmap
                // is left alone.
                if (scaled != null)
                    scaled.Dispose ();
            }
        }
    }
}
