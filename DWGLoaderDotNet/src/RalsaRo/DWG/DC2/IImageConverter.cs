/*
 * Declares image formats and an interface that converts image bytes into a chosen format.
 */
using System;

namespace RalsaRo.DWG.DC2
{
	public enum ImageFormat
	{
		Unknown,
		Jpg,
		Png
	}

	public interface IImageConverter
	{
		byte[] Convert(byte[] data, ImageFormat format);
	}
}
