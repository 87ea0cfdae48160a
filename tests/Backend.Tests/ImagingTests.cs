using System;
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
            var resized = Decode(ImageResizeUtility.ResizeImageContent(Convert.ToBase64String(Picture(ImageFormat.Png)), 40, 30));

            using (var image = new Bitmap(new MemoryStream(resized)))
            {
                Assert.Equal(new Size(40, 30), image.Size);
                Assert.Equal(ImageFormat.Png, image.RawFormat);
            }
        }

        [Fact]
        public void DetermineLocation_GivesSignedDecimalDegrees_AndNullWithoutGpsTags()
        {
            var jpeg = Picture(ImageFormat.Jpeg);
            // 40 deg 26' 46.3" N, 79 deg 58' 56" W
            var tagged = WithGpsTags(jpeg, 'N', new uint[] { 40, 1, 26, 1, 463, 10 }, 'W', new uint[] { 79, 1, 58, 1, 56, 1 });

            var location = ImageGeoUtility.DetermineLocation(Convert.ToBase64String(tagged));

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
        /// Puts an EXIF segment with a GPS IFD (latitude and longitude as degrees, minutes, seconds) after the JPEG's start marker.
        /// </summary>
        private static byte[] WithGpsTags(byte[] jpeg, char latitudeRef, uint[] latitude, char longitudeRef, uint[] longitude)
        {
            var tiff = new MemoryStream();
            var writer = new BinaryWriter(tiff);
            writer.Write(new byte[] { (byte)'I', (byte)'I', 42, 0 });
            writer.Write(8u);
            // IFD0: one entry pointing at the GPS IFD at offset 26.
            writer.Write((ushort)1);
            WriteEntry(writer, 0x8825, 4, 1, 26);
            writer.Write(0u);
            // GPS IFD: references inline, rationals at offsets 80 and 104.
            writer.Write((ushort)4);
            WriteEntry(writer, 1, 2, 2, latitudeRef);
            WriteEntry(writer, 2, 5, 3, 80);
            WriteEntry(writer, 3, 2, 2, longitudeRef);
            WriteEntry(writer, 4, 5, 3, 104);
            writer.Write(0u);
            foreach (var value in latitude.Concat(longitude))
                writer.Write(value);

            var exif = new byte[] { (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0 }.Concat(tiff.ToArray()).ToArray();
            var length = exif.Length + 2;
            var segment = new byte[] { 0xFF, 0xE1, (byte)(length >> 8), (byte)length }.Concat(exif);
            return jpeg.Take(2).Concat(segment).Concat(jpeg.Skip(2)).ToArray();
        }

        private static void WriteEntry(BinaryWriter writer, ushort tag, ushort type, uint count, uint value)
        {
            writer.Write(tag);
            writer.Write(type);
            writer.Write(count);
            writer.Write(value);
        }
    }
}
