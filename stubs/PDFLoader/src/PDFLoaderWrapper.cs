// Stand-in for PDFLoaderDotNet.PDFLoaderWrapper (the native PDF loader that DWGLoaderDotNet's LoadDWG calls for .pdf files).
// It reads no PDF: the .pdf file already holds the loader's text records, one a line (the records LoadDWG reads,
// PDF records such as PageCount and PageSize included), handed back as page 0 in up to 50 chunks split at line
// ends, a PolylineStart..PolylineEnd block kept in one chunk; an EmbeddedImage record carries the image bytes in hex
// in place of the address, and they are handed over in memory. A file that cannot be read comes back as one
// "Exception :<message>" record, as from the dwgloader stand-in.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace PDFLoaderDotNet
{
	public static class PDFLoaderWrapper
	{
		public static StringReader[] LoadVectorizedPDF(string file, int page)
		{
			StringReader[] readers = new StringReader[50];
			string text;

			try
			{
				text = File.ReadAllText(file);
			}
			catch (Exception e)
			{
				readers[0] = new StringReader("Exception :" + e.Message);
				return readers;
			}

			int target = text.Length / 50 + 1, count = 0;
			bool inPolyline = false;
			StringBuilder chunk = new StringBuilder();
			using (StringReader reader = new StringReader(text))
			{
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					if (line.StartsWith("EmbeddedImage "))
					{
						// the image bytes in hex, handed over in memory as the native loader does
						int last = line.LastIndexOfAny(new[] { ' ', ',' }) + 1;
						byte[] data = new byte[(line.Length - last) / 2];
						for (int i = 0; i < data.Length; i++)
							data[i] = Convert.ToByte(line.Substring(last + 2 * i, 2), 16);
						IntPtr address = Marshal.AllocHGlobal(data.Length);
						Marshal.Copy(data, 0, address, data.Length);
						line = line.Substring(0, last) + "0x" + address.ToString("x");
					}
					chunk.Append(line).Append('\n');
					if (line.StartsWith("PolylineStart"))
						inPolyline = true;
					else if (line.StartsWith("PolylineEnd"))
						inPolyline = false;
					if (!inPolyline && chunk.Length >= target && count < 49)
					{
						readers[count++] = new StringReader(chunk.ToString());
						chunk.Clear();
					}
				}
			}
			if (chunk.Length > 0)
				readers[count] = new StringReader(chunk.ToString());
			return readers;
		}
	}
}
