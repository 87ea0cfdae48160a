/*
 * Decodes a base64 image, scales it to the given width and height, and returns it re-encoded as
 * base64, keeping PNG, JPEG, icon or GIF formats and writing anything else as BMP.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;


namespace ALDENOR.Imaging
{
	public static class ImageResizeUtility
	{
		public static string ResizeImageContent(string base64Image, int imageWidth, int imageHeight)
		{
			//convert string to bitmap
			byte[] byteBuffer = Convert.FromBase64String(base64Image);

			//do resize
			using (MemoryStream memoryStream = new MemoryStream(byteBuffer))
			{
				using (Bitmap source = new Bitmap(memoryStream))
				{
					// This constructor stretches the source to exactly these dimensions, so the
					// aspect ratio is not preserved.
					using (Bitmap target = new Bitmap(source, imageWidth, imageHeight))
					{
						using (MemoryStream resultStream = new MemoryStream())
						{
							// The format is read from the source because the resized bitmap is
							// built in memory and carries no original encoding.
							target.Save(resultStream, DetermineImageFormat(source));
							return Convert.ToBase64String(resultStream.ToArray());
						}
					}
				}
			}
		}

		private static ImageFormat DetermineImageFormat(Bitmap sourceImage)
		{
			if(sourceImage.RawFormat.Equals(ImageFormat.Png))
				return ImageFormat.Png;
			if(sourceImage.RawFormat.Equals(ImageFormat.Jpeg))
				return ImageFormat.Jpeg;
			if(sourceImage.RawFormat.Equals(ImageFormat.Icon))
				return ImageFormat.Icon;
			if(sourceImage.RawFormat.Equals(ImageFormat.Gif))
				return ImageFormat.Gif;



			return ImageFormat.Bmp;
		}
	}


}
