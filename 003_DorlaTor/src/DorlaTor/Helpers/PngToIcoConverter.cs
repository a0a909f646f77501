using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace DorlaTor.Helpers
{
	public static class PngToIcoConverter
	{
		/// <summary>
		/// Writes the image as an icon of size x size pixels, holding one PNG image. With
		/// preserveAspectRatio the image is fitted in that square and centred.
		/// </summary>
		public static void Convert(Stream input, Stream output, int size, bool preserveAspectRatio)
		{
			using (var source = new Bitmap(input))
			using (var icon = new Bitmap(size, size, PixelFormat.Format32bppArgb))
			using (var png = new MemoryStream())
			{
				int width = size, height = size;
				if (preserveAspectRatio)
				{
					var scale = Math.Min((double)size / source.Width, (double)size / source.Height);
					width = (int)(source.Width * scale);
					height = (int)(source.Height * scale);
				}

				using (var g = Graphics.FromImage(icon))
				{
					g.InterpolationMode = InterpolationMode.HighQualityBicubic;
					g.DrawImage(source, (size - width) / 2, (size - height) / 2, width, height);
				}

				icon.Save(png, ImageFormat.Png);

				var writer = new BinaryWriter(output);
				// ICONDIR: reserved, type 1 (icon), one image.
				writer.Write((short)0);
				writer.Write((short)1);
				writer.Write((short)1);
				// ICONDIRENTRY: width and height (0 means 256), no palette, planes, bits per pixel,
				// size of the image data and its offset (6 + 16 bytes of headers).
				writer.Write((byte)(size >= 256 ? 0 : size));
				writer.Write((byte)(size >= 256 ? 0 : size));
				writer.Write((byte)0);
				writer.Write((byte)0);
				writer.Write((short)1);
				writer.Write((short)32);
				writer.Write((int)png.Length);
				writer.Write(6 + 16);
				writer.Write(png.ToArray());
				writer.Flush();
			}
		}
	}
}
