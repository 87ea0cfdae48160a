using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

namespace ALDENOR.ImageGeoExif
{
    public static class ImageGeoUtility
    {
        // Designations
        private static readonly int EXIF_Latitude_Id        = 2;
        /// <summary>
        /// EXIF GPS tag numbers: 1 and 3 hold the N/S and E/W letters, 2 and 4 hold three rationals
        /// each.
        /// </summary>
        private static readonly int EXIF_LatitudeRef_Id     = 1;
        private static readonly int EXIF_Longitude_Id       = 4;
        private static readonly int EXIF_LongitudeRef_Id    = 3;

        // Process a Base64 encoded representation of an image to determine geolocations (where applicable)
        public static GeoLocation DetermineLocation(string base64Image)
        {
            // Convert Base64 representation back to bytes format
            byte[] imageBytes = Convert.FromBase64String(base64Image);

            // Access EXIF data (Mono's libgdiplus reads EXIF property items only from a file path, not from a stream)
            string imagePath = Path.GetTempFileName();
            File.WriteAllBytes(imagePath, imageBytes);
            // The temporary file is deleted even when Bitmap rejects the bytes.
            try
            {
                using (Bitmap image = new Bitmap(imagePath))
                {
                    PropertyItem latitudePropertyItem       = image.PropertyItems.FirstOrDefault(propertyItem => propertyItem.Id == EXIF_Latitude_Id);
                    PropertyItem latitudeRefPropertyItem    = image.PropertyItems.FirstOrDefault(propertyItem => propertyItem.Id == EXIF_LatitudeRef_Id);
                    PropertyItem longitudePropertyItem      = image.PropertyItems.FirstOrDefault(propertyItem => propertyItem.Id == EXIF_Longitude_Id);
                    PropertyItem longitudeRefPropertyItem   = image.PropertyItems.FirstOrDefault(propertyItem => propertyItem.Id == EXIF_LongitudeRef_Id);

                    // Determine if geo-location data is available
                    if (latitudePropertyItem != null && latitudeRefPropertyItem != null &&
                        longitudePropertyItem != null && longitudeRefPropertyItem != null)
                    {
                        // GDI+ hands rationals in the machine's byte order; libgdiplus (off Windows) hands them in the EXIF segment's own,
                        // which the TIFF header after "Exif\0\0" names ("MM" or "II")
                        string imageText = Environment.OSVersion.Platform != PlatformID.Win32NT ? Encoding.ASCII.GetString(imageBytes) : string.Empty;
                        // IndexOf gives -1 when the marker is absent, so the result is 5; the
                        // check below treats that as not found.
                        int tiffHeader = imageText.IndexOf("Exif\0\0", StringComparison.Ordinal) + 6;
                        // Swap only when the segment's order differs from the machine's: "MM" on
                        // little-endian or "II" on big-endian. On Windows the text is empty, so
                        // nothing is swapped.
                        if (tiffHeader > 5 && (string.CompareOrdinal(imageText, tiffHeader, "MM", 0, 2) == 0) == BitConverter.IsLittleEndian)
                        {
                            foreach (PropertyItem coordinatePropertyItem in new[] { latitudePropertyItem, longitudePropertyItem })
                            {
                                // Each 4-byte numerator and denominator is reversed on its own, in
                                // place, so DetermineCoordinateValue reads the corrected bytes.
                                // Trailing bytes short of a full word stay untouched.
                                for (int offset = 0; offset + 4 <= coordinatePropertyItem.Value.Length; offset += 4)
                                {
                                    Array.Reverse(coordinatePropertyItem.Value, offset, 4);
                                }
                            }
                        }

                        return new GeoLocation()
                        {
                            Latitude = DetermineCoordinateValue(latitudePropertyItem, latitudeRefPropertyItem),
                            Longitude = DetermineCoordinateValue(longitudePropertyItem, longitudeRefPropertyItem)
                        };
                    }
                }
            }
            finally
            {
                File.Delete(imagePath);
            }

            // Reached when any of the four GPS tags is missing.
            return null;
        }

        // A utility method to take coordinate values and convert them into signed decimal degrees
        private static decimal DetermineCoordinateValue(PropertyItem coordinatePropertyItem, PropertyItem referencePropertyItem)
        {
            // Determine the EXIF direction reference (S, W represent negative coordinate values for latitude/longitude)
            string exifReference = Encoding.ASCII.GetString(new byte[] { referencePropertyItem.Value[0] });

            // Coordinates are represented by a series of bytes within the a property item
            UInt32 degreesNumerator = BitConverter.ToUInt32(coordinatePropertyItem.Value, (0 * 4));
            // Value must hold at least 24 bytes (three rationals), or BitConverter throws.
            UInt32 degreesDenominator = BitConverter.ToUInt32(coordinatePropertyItem.Value, (1 * 4));

            UInt32 minutesNumerator = BitConverter.ToUInt32(coordinatePropertyItem.Value, (2 * 4));
            UInt32 minutesDenominator = BitConverter.ToUInt32(coordinatePropertyItem.Value, (3 * 4));

            UInt32 secondsNumerator = BitConverter.ToUInt32(coordinatePropertyItem.Value, (4 * 4));
            UInt32 secondsDenominator = BitConverter.ToUInt32(coordinatePropertyItem.Value, (5 * 4));

            // Convert to decimal values
            Decimal degrees = Decimal.Divide(degreesNumerator, degreesDenominator);
            Decimal minutes = Decimal.Divide(minutesNumerator, minutesDenominator);
            Decimal seconds = Decimal.Divide(secondsNumerator, secondsDenominator);

            // Determine decimal value for coordinate
            Decimal coordinateValue = degrees + ((minutes * 60) + seconds) / 3600;
            // Example: 40/1, 26/1 and 4632/100 give 40 + (1560 + 46.32) / 3600 = 40.446200.
            coordinateValue = Decimal.Round(coordinateValue, 6);
            // Only the first byte of the reference is checked; any letter other than S or W keeps
            // the value positive.
            if (exifReference == "S" || exifReference == "W")
            {
                coordinateValue = -coordinateValue;
            }

            return coordinateValue;
        }
    }
}
