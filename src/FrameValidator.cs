/*
 * Checks that a JPEG begins with the start-of-image marker. It then walks the marker segments to
 * the first frame header, which must report 8-bit samples and the expected width and height.
 */
using System.IO;

namespace Dordavio {
    internal static class FrameValidator {
        public static void Validate (byte [] data, int width, int height) {
            if (width < 1 || height < 1 || width > 1600 || height > 1600 || data.Length < 4 || data [0] != 0xff || data [1] != 0xd8)
                throw new IOException ("Неверный JPEG-кадр");
            int offset = 2;
            while (offset + 4 <= data.Length) {
                if (data [offset++] != 0xff)
                    break;
                while (offset < data.Length && data [offset] == 0xff)
                    offset++;
                if (offset >= data.Length)
                    break;
                int marker = data [offset++];
                // Reaching start-of-scan or end-of-image before a frame header means no size can
                // be read, so the loop stops and the method throws.
                if (marker == 0xda || marker == 0xd9 || offset + 2 > data.Length)
                    break;
                // The big-endian length counts its own two bytes, so adding it to offset lands on
                // the next marker.
                int length = (data [offset] << 8) | data [offset + 1];
                if (length < 2 || offset + length > data.Length)
                    break;
                if (marker == 0xc0 || marker == 0xc1 || marker == 0xc2) {
                    // Height comes before width: the bytes 08 01 E0 02 80 mean 8-bit samples,
                    // height 480 and width 640.
                    if (length < 8 || data [offset + 2] != 8 || ((data [offset + 3] << 8) | data [offset + 4]) != height || ((data [offset + 5] << 8) | data [offset + 6]) != width)
                        throw new IOException ("Размер JPEG-кадра не совпадает");
                    return;
                }
                offset += length;
            }
            throw new IOException ("Заголовок JPEG не найден");
        }
    }
}
