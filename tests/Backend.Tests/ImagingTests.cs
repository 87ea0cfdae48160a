/*
 * Checks two imaging utilities against images built in memory: resizing a base64 image, and
 * reading GPS coordinates from EXIF. Picture draws and encodes a small bitmap, and WithGpsTags
 * splices a hand-built EXIF segment into that JPEG, so the reader sees known coordinates in either
 * byte order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using ALDENOR.ImageGeoExif;
using ALDENOR.Imaging;
using Xunit;

namespace Backend.Tests
{
    public class ImagingTests
    {
        [Fact]
        public void ResizeImageContent_GivesTheAskedSizeInTheSourceFormat()
        {
            // The 64 by 48 source is shrunk to 40 by 30.
            var resized = Decode(ImageResizeUtility.ResizeImageContent(Convert.ToBase64String(Picture(ImageFormat.Png)), 40, 30));

            using (var image = new Bitmap(new MemoryStream(resized)))
            {
                Assert.Equal(new Size(40, 30), image.Size);
                Assert.Equal(ImageFormat.Png, image.RawFormat);
            }
        }

        [Theory]
        [InlineData('I')]
        [InlineData('M')]
        public void DetermineLocation_GivesSignedDecimalDegrees_InEitherExifByteOrder_AndNullWithoutGpsTags(char byteOrder)
        {
            var jpeg = Picture(ImageFormat.Jpeg);
            // 40 deg 26' 46.3" N, 79 deg 58' 56" W
            var tagged = WithGpsTags(jpeg, byteOrder, 'N', new uint[] { 40, 1, 26, 1, 463, 10 }, 'W', new uint[] { 79, 1, 58, 1, 56, 1 });

            var location = ImageGeoUtility.DetermineLocation(Convert.ToBase64String(tagged));

            // 40 + 26/60 + 46.3/3600 = 40.446194; the W reference makes 79 + 58/60 + 56/3600 =
            // 79.982222 negative.
            Assert.Equal(40.446194m, location.Latitude);
            Assert.Equal(-79.982222m, location.Longitude);
            Assert.Null(ImageGeoUtility.DetermineLocation(Convert.ToBase64String(jpeg)));
        }

        private static byte[] Decode(string base64)
        {
            return Convert.FromBase64String(base64);
        }

        private static byte[] Picture(ImageFormat format)
        {
            using (var image = new Bitmap(64, 48))
            using (var graphics = Graphics.FromImage(image))
            using (var stream = new MemoryStream())
            {
                graphics.Clear(Color.SteelBlue);
                graphics.FillEllipse(Brushes.Orange, 8, 8, 40, 30);
                image.Save(stream, format);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Puts an EXIF segment with a GPS IFD (latitude and longitude as degrees, minutes, seconds) after the JPEG's start marker,
        /// in Intel ('I', "II") or Motorola ('M', "MM") byte order.
        /// </summary>
        private static byte[] WithGpsTags(byte[] jpeg, char byteOrder, char latitudeRef, uint[] latitude, char longitudeRef, uint[] longitude)
        {
            // Offsets below count from this first byte; the header, with 42 and the IFD0 offset 8,
            // takes 8 bytes.
            var tiff = new List<byte> { (byte)byteOrder, (byte)byteOrder };
            Action<uint, int> write = (value, size) =>
            {
                for (int i = 0; i < size; i++)
                    tiff.Add((byte)(value >> 8 * (byteOrder == 'M' ? size - 1 - i : i)));
            };
            Action<ushort, ushort, uint> entry = (tag, type, count) => { write(tag, 2); write(type, 2); write(count, 4); };
            write(42, 2);
            write(8, 4);
            // IFD0: one entry pointing at the GPS IFD at offset 26.
            write(1, 2);
            entry(0x8825, 4, 1);
            // IFD0 at 8 holds a 2-byte count, one 12-byte entry and a 4-byte link, so it ends at
            // 26.
            write(26, 4);
            write(0, 4);
            // GPS IFD: references inline (ASCII, the same in either order), rationals at offsets 80 and 104.
            write(4, 2);
            entry(1, 2, 2);
            tiff.AddRange(new[] { (byte)latitudeRef, (byte)0, (byte)0, (byte)0 });
            entry(2, 5, 3);
            // The GPS IFD takes 2 + 4 × 12 + 4 = 54 bytes, so data starts at 80; three 8-byte
            // rationals put longitude at 104.
            write(80, 4);
            entry(3, 2, 2);
            tiff.AddRange(new[] { (byte)longitudeRef, (byte)0, (byte)0, (byte)0 });
            entry(4, 5, 3);
            write(104, 4);
            write(0, 4);
            // Each rational is numerator then denominator, so 463, 10 gives 46.3 seconds.
            foreach (var value in latitude.Concat(longitude))
                write(value, 4);

            var exif = new byte[] { (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0 }.Concat(tiff).ToArray();
            // The length counts its own two bytes plus the payload: 6 + 128 + 2 = 136.
            var length = exif.Length + 2;
            var segment = new byte[] { 0xFF, 0xE1, (byte)(length >> 8), (byte)length }.Concat(exif);
            // The segment is inserted after the 2-byte start-of-image marker.
            return jpeg.Take(2).Concat(segment).Concat(jpeg.Skip(2)).ToArray();
        }
    }
}
