/*
 * Carries one latitude/longitude pair, which the EXIF reader fills with signed decimal degrees.
 */
namespace ALDENOR.ImageGeoExif
{
    public class GeoLocation
    {
        public decimal Latitude { get; set; }
        public decimal Longitude { get; set; }
    }
}
