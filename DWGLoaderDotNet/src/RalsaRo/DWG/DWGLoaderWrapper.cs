/*
 * Wraps the native dwgloader_x64.dll. Each loader marshals the file name to an ANSI HGLOBAL string
 * and calls the native export. It copies out the text or image that comes back, then frees the
 * native buffers through FreeTextBuffer and the marshalled strings before returning. The geometry
 * and xref loaders read a native table of 50 string pointers. Thumbnail, load and xref calls all
 * run under one static lock, so they never reach the native library at the same time. Saving
 * follows a start, save, finish sequence of native calls.
 */
using System;
using System.IO;
using RalsaRo.Geometry2D;
using System.Runtime.InteropServices;
using RalsaRo.KML;
using RalsaRo.DWG.Elements;
using System.Drawing;

namespace RalsaRo.DWG
{	
	public class DWGLoaderWrapper
	{		
		[DllImport("dwgloader_x64.dll", EntryPoint = "LoadADTRooms")]
		static extern IntPtr LoadADTRooms64(IntPtr fileName, IntPtr layername, int require_polylines, int extract_names);
		[DllImport("dwgloader_x64.dll", EntryPoint = "LoadGeometry")]
		static extern IntPtr LoadGeometry64(IntPtr fileName, int include_all_layers);
		[DllImport("dwgloader_x64.dll", EntryPoint = "LoadVectorizedGeometry")]
		static extern IntPtr LoadVectorizedGeometry64(IntPtr fileName, int include_all_layers, int skiphatches, int simplifycurves, int simplifytext);
		[DllImport("dwgloader_x64.dll", EntryPoint = "Load3DGeometry")]
		static extern IntPtr Load3DGeometry64(IntPtr fileName, int include_all_layers);
		[DllImport("dwgloader_x64.dll", EntryPoint = "LoadDGNGeometry")]
		static extern IntPtr LoadDGNGeometry64(IntPtr fileName, int include_all_layers);
		[DllImport("dwgloader_x64.dll", EntryPoint = "Load3DDGNGeometry")]
		static extern IntPtr Load3DDGNGeometry64(IntPtr fileName, int include_all_layers);
		[DllImport("dwgloader_x64.dll", EntryPoint = "FreeTextBuffer")]
		static extern void FreeTextBuffer64(IntPtr buffer);
		[DllImport("dwgloader_x64.dll", EntryPoint = "CombineDWGs")]
		static extern IntPtr CombineDWGs_dll64(IntPtr dstfilename, IntPtr srcfiles, IntPtr matrices, int count, IntPtr boundingboxfile);



		[DllImport("dwgloader_x64.dll", EntryPoint = "StartSaveFile")]
		static extern int StartSaveFile64();
		[DllImport("dwgloader_x64.dll", EntryPoint = "FinishSaveFile")]
		static extern int FinishSaveFile64(IntPtr fileName, double viewportsize);
		[DllImport("dwgloader_x64.dll", EntryPoint = "SaveMesh")]
		static extern int SaveMesh64(IntPtr doublebuffer, int vertexcount, IntPtr unsignedshortbuffer, int tricount);
		[DllImport("dwgloader_x64.dll", EntryPoint = "SaveLines")]
		static extern int SaveLines64(IntPtr doublebuffer, int linecount);
		[DllImport("dwgloader_x64.dll", EntryPoint = "GetXrefs")]
		static extern IntPtr GetXrefs64(IntPtr fileName);
		[DllImport("dwgloader_x64.dll", EntryPoint = "LoadThumbnail")]
		static extern IntPtr LoadThumbnail64(IntPtr fileName, ref int imageSize, ref bool isBmp);
		[DllImport("dwgloader_x64.dll", EntryPoint = "LoadDgnThumbnail")]
		static extern IntPtr LoadDgnThumbnail64(IntPtr fileName, ref int imageSize);
		


		/// <summary>
		/// Taken by the thumbnail, load and xref methods so their native calls never overlap; the
		/// save methods and CombineDWGs_dll do not take it.
		/// </summary>
		static object threadsafety = new object();

		/// <summary>
		/// Every pointer the loaders get back, the outer table and each string in it, is released
		/// through here after its contents have been copied.
		/// </summary>
		public static void FreeTextBuffer(IntPtr buffer)
		{
			FreeTextBuffer64(buffer);
		}


		public static System.Drawing.Bitmap LoadDgnThumbnail(string fileName)
		{
			return GenerateBitmap(fileName, true);
		}

		public static System.Drawing.Bitmap LoadThumbnail(string fileName)
		{
			return GenerateBitmap(fileName);
		}

		/// <summary>
		/// Returns null on any failure, because every exception, including the one raised for an
		/// empty result, is caught below. DGN thumbnails are always decoded as a raw 8-bit DIB.
		/// Other files take that path only when the native call sets isBmp; otherwise the buffer is
		/// treated as an encoded image file.
		/// </summary>
		public static System.Drawing.Bitmap GenerateBitmap(string fileName, bool isDgn = false)
		{
			int imageSize = 0;
			bool isBmp = false;

			lock (threadsafety)
			{
				IntPtr name = Marshal.StringToHGlobalAnsi(fileName);
				IntPtr buffer = IntPtr.Zero;

				try
				{
					if ( isDgn )
					{
						buffer = LoadDgnThumbnail64(name, ref imageSize);

					}else{					
						buffer = LoadThumbnail64(name, ref imageSize, ref isBmp);
					}

					// A zero pointer or a non-positive size means no thumbnail; the throw is
					// caught below, so the caller gets null.
					if (buffer == IntPtr.Zero || imageSize <= 0)
					{
						throw new Exception();
					}

					System.Drawing.Bitmap bitmap;

					// The buffer starts with a 40-byte BITMAPINFOHEADER: width at offset 4, height
					// at offset 8, palette entry count at offset 32. The 4-byte palette entries
					// follow it, then the pixel rows.
					if ( isBmp || isDgn )
					{
						// read bmp header
						int x = Marshal.ReadInt32((IntPtr)(buffer.ToInt64() + 4));
						int y = Marshal.ReadInt32((IntPtr)(buffer.ToInt64() + 8));
						int count = Marshal.ReadInt32((IntPtr)(buffer.ToInt64() + 32));
						// Pixels start after the header and palette; with 256 colours that is 40 +
						// 256*4 = 1064 bytes from the start.
						IntPtr scan0 = (IntPtr)(buffer.ToInt64() + 40 + count * 4);
						int scalefactor = 1;

						// create bitmap from buffer data
						bitmap = new Bitmap(x, y, 4 * ((x * scalefactor + 3) / 4), System.Drawing.Imaging.PixelFormat.Format8bppIndexed, scan0);
						System.Drawing.Imaging.ColorPalette bp = bitmap.Palette;
						Color[] pal = bp.Entries;

						// Each palette entry is stored blue, green, red, reserved; alpha is forced
						// to 255 so every indexed colour is opaque.
						for (int i = 0; i < count; i++)
						{
							int blue = Marshal.ReadByte((IntPtr)(buffer.ToInt64() + 40 + i * 4));
							int green = Marshal.ReadByte((IntPtr)(buffer.ToInt64() + 40 + i * 4 + 1));
							int red = Marshal.ReadByte((IntPtr)(buffer.ToInt64() + 40 + i * 4 + 2));
							pal[i] = Color.FromArgb(255, red, green, blue);
						}

						// Bitmap.Palette hands out a copy, so the edited palette only takes effect
						// once it is assigned back.
						bitmap.Palette = bp;
						// A 180-degree rotation plus a horizontal flip equals a vertical flip,
						// which turns the bottom-up DIB rows the right way up.
						bitmap.RotateFlip(RotateFlipType.Rotate180FlipX);
						// copy the pixels out of the loader's buffer, which is freed below
						using (Bitmap view = bitmap) bitmap = view.Clone(new Rectangle(0, 0, x, y), view.PixelFormat);
					}
					else
					{
						// Non-DIB data is copied into managed memory and decoded by GDI+, which
						// detects the format from the bytes.
						byte[] tmp = new byte[imageSize];
						Marshal.Copy(buffer, tmp, 0, imageSize);
						bitmap = new Bitmap(new MemoryStream(tmp));
					}

					return bitmap;
				}
				catch
				(Exception)
				{
					return null;
				}
				finally
				{
					// Runs on every path, after the returned bitmap already holds its own copy of
					// the pixels.
					Marshal.FreeHGlobal(name);
					FreeTextBuffer(buffer);
				}

			}
		}

		/// <summary>
		/// Loads all ADT_ROOM_xxx layers, or all layers matching the name argument of the DWG file containing a room layer.
		/// </summary>
		/// <param name="fileName">Full path to the file to compute</param>
		public static StringReader[] LoadADTRooms(string fileName, string layername = null, bool require_polylines_per_room = true, bool extract_names = false)
		{
			lock ( threadsafety )
			{
				// The array is fixed at 50 slots to mirror the native pointer table. Slots whose
				// native pointer is zero stay null, so callers must skip null entries.
				StringReader[] readers = new StringReader[50];

				IntPtr name = Marshal.StringToHGlobalAnsi(fileName);
				// A null layername is sent as a null pointer, which is why both later frees of
				// layer are guarded on layername.
				IntPtr layer = (layername == null ) ? IntPtr.Zero : Marshal.StringToHGlobalAnsi(layername);
				IntPtr buffer = LoadADTRooms64(name, layer, (require_polylines_per_room ? 1 : 0), (extract_names ? 1 : 0));

				// A zero result means nothing was loaded; the marshalled strings are freed before
				// returning null.
				if (buffer == IntPtr.Zero)
				{
					Marshal.FreeHGlobal(name);
					if (layername!=null)
						Marshal.FreeHGlobal(layer);
					return null;
				}

				IntPtr[] buffers = new IntPtr[50];
				// The native result is read as exactly 50 pointers. Each non-zero pointer is an
				// ANSI string that is copied into a managed string and freed at once.
				Marshal.Copy(buffer, buffers, 0, 50);

				for (int i = 0; i < 50; i++)
				{
					if (buffers[i] != IntPtr.Zero)
					{
						readers[i] = new StringReader(Marshal.PtrToStringAnsi(buffers[i]));
						FreeTextBuffer(buffers[i]);
					}
				}
        
				Marshal.FreeHGlobal(name);
				if (layername!=null)
					Marshal.FreeHGlobal(layer);

				// The table itself is freed last, after every string it pointed to has been
				// released.
				FreeTextBuffer(buffer);
				return readers;
			}
		}

		/// <summary>
		/// Uses the same 50-slot table as LoadADTRooms. include_all_layers is passed through as an
		/// int unchanged, while the other loaders convert a bool to 1 or 0.
		/// </summary>
		public static StringReader[] LoadGeometry(string fileName, int include_all_layers)
		{
			lock ( threadsafety )
			{
				StringReader[] readers = new StringReader[50];

				IntPtr name = Marshal.StringToHGlobalAnsi(fileName);
				IntPtr buffer = LoadGeometry64(name, include_all_layers);

				if (buffer == IntPtr.Zero)
				{
					Marshal.FreeHGlobal(name);
					return null;
				}

				IntPtr[] buffers = new IntPtr[50];
				Marshal.Copy(buffer, buffers, 0, 50);

				for (int i = 0; i < 50; i++)
				{
					if (buffers[i] != IntPtr.Zero)
					{
						readers[i] = new StringReader(Marshal.PtrToStringAnsi(buffers[i]));
						FreeTextBuffer(buffers[i]);
					}
				}
        
      
				FreeTextBuffer(buffer);
				Marshal.FreeHGlobal(name);
				return readers;
			}

		}

		/// <summary>
		/// Uses the same 50-slot table. An OutOfMemoryException raised while marshalling or copying
		/// the strings becomes a null result.
		/// </summary>
		public static StringReader[] LoadDGNGeometry(string fileName, bool include_all_layers)
		{     
			lock ( threadsafety ) {
				try {          
					StringReader[] readers = new StringReader[50];

					IntPtr name = Marshal.StringToHGlobalAnsi(fileName);
					IntPtr buffer = LoadDGNGeometry64(name, (include_all_layers ? 1 : 0));

					if (buffer == IntPtr.Zero)
					{
						Marshal.FreeHGlobal(name);
						return null;
					}

					IntPtr[] buffers = new IntPtr[50];
					Marshal.Copy(buffer, buffers, 0, 50);

					for (int i = 0; i < 50; i++)
					{
						if (buffers[i] != IntPtr.Zero)
						{
							readers[i] = new StringReader(Marshal.PtrToStringAnsi(buffers[i]));
							FreeTextBuffer(buffers[i]);
						}
					}
					FreeTextBuffer(buffer);
					Marshal.FreeHGlobal(name);
					return readers;
				} 
				catch ( System.OutOfMemoryException )
				{
					return null;
				}
			}
		}
		/// <summary>
		/// The 3D counterpart of LoadDGNGeometry, with identical marshalling and the same null
		/// result on OutOfMemoryException.
		/// </summary>
		public static StringReader[] Load3DDGNGeometry(string fileName, bool include_all_layers)
		{     
			lock ( threadsafety ) {
				try {          
					StringReader[] readers = new StringReader[50];

					IntPtr name = Marshal.StringToHGlobalAnsi(fileName);
					IntPtr buffer = Load3DDGNGeometry64(name, (include_all_layers ? 1 : 0));

					if (buffer == IntPtr.Zero)
					{
						Marshal.FreeHGlobal(name);
						return null;
					}

					IntPtr[] buffers = new IntPtr[50];
					Marshal.Copy(buffer, buffers, 0, 50);

					for (int i = 0; i < 50; i++)
					{
						if (buffers[i] != IntPtr.Zero)
						{
							readers[i] = new StringReader(Marshal.PtrToStringAnsi(buffers[i]));
							FreeTextBuffer(buffers[i]);
						}
					}
					FreeTextBuffer(buffer);
					Marshal.FreeHGlobal(name);
					return readers;
				} 
				catch ( System.OutOfMemoryException )
				{
					return null;
				}
			}
		}
		/// <summary>
		/// The 3D DWG loader, using the same 50-slot table and the same null result on
		/// OutOfMemoryException.
		/// </summary>
		public static StringReader[] Load3DGeometry(string fileName, bool include_all_layers)
		{     
			lock ( threadsafety ) {
				try {          
					StringReader[] readers = new StringReader[50];

					IntPtr name = Marshal.StringToHGlobalAnsi(fileName);
					IntPtr buffer = Load3DGeometry64(name, (include_all_layers ? 1 : 0));

					if (buffer == IntPtr.Zero)
					{
						Marshal.FreeHGlobal(name);
						return null;
					}

					IntPtr[] buffers = new IntPtr[50];
					Marshal.Copy(buffer, buffers, 0, 50);

					for (int i = 0; i < 50; i++)
					{
						if (buffers[i] != IntPtr.Zero)
						{
							readers[i] = new StringReader(Marshal.PtrToStringAnsi(buffers[i]));
							FreeTextBuffer(buffers[i]);
						}
					}
					FreeTextBuffer(buffer);
					Marshal.FreeHGlobal(name);
					return readers;
				} 
				catch ( System.OutOfMemoryException )
				{
					return null;
				}
			}
		}
		/// <summary>
		/// Each option is sent to the native call as 1 or 0; results come back through the same
		/// 50-slot table.
		/// </summary>
		public static StringReader[] LoadVectorizedGeometry(string fileName, bool include_all_layers, bool skip_hatches, bool simplify_curves, bool simplify_text)
		{     
			lock ( threadsafety ) {
				try {          
					StringReader[] readers = new StringReader[50];

					IntPtr name = Marshal.StringToHGlobalAnsi(fileName);

					IntPtr buffer = LoadVectorizedGeometry64(name, (include_all_layers ? 1 : 0), (skip_hatches ? 1 : 0), (simplify_curves ? 1 : 0), (simplify_text ? 1 : 0));

					if (buffer == IntPtr.Zero)
					{
						Marshal.FreeHGlobal(name);
						return null;
					}

					IntPtr[] buffers = new IntPtr[50];
					Marshal.Copy(buffer, buffers, 0, 50);

					for (int i = 0; i < 50; i++)
					{
						if (buffers[i] != IntPtr.Zero)
						{
							readers[i] = new StringReader(Marshal.PtrToStringAnsi(buffers[i]));
							FreeTextBuffer(buffers[i]);
						}
					}
					FreeTextBuffer(buffer);
					Marshal.FreeHGlobal(name);
					return readers;
				} 
				catch ( System.OutOfMemoryException )
				{
					return null;
				}
			}
		}

		/// <summary>
		/// Passes its pointers straight through with no marshalling, lock or freeing, so the caller
		/// owns every argument and the returned pointer.
		/// </summary>
		public static IntPtr CombineDWGs_dll(IntPtr dstfilename, IntPtr srcfiles, IntPtr matrices, int count, IntPtr boundingboxfile)
		{
			return CombineDWGs_dll64(dstfilename, srcfiles, matrices, count, boundingboxfile);
		}

		#region Mesh save

		/// <summary>
		/// Saves lines in x1 y1 x2 y2 format
		/// </summary>
		public static int SaveLines(string fileName, double[] lines, int linecount, double viewportsize)
		{
			IntPtr name = Marshal.StringToHGlobalAnsi(fileName);
			// Marshal.SizeOf(lines[0]) is 8 for a double, so lines must be non-empty because its
			// first element sizes the buffer.
			IntPtr buffer = Marshal.AllocHGlobal(lines.Length * Marshal.SizeOf(lines[0]));
			Marshal.Copy(lines, 0, buffer, lines.Length);

			try
			{
				// A negative start result is returned as is, and no lines are sent.
				int r = StartSaveFile64();

				if (r >= 0)
				{
					int saveVal = SaveLines64(buffer, linecount);

					// Finish runs even when SaveLines64 failed, and a non-zero finish result takes
					// precedence; only a zero finish reports saveVal. For example, saveVal -2 with
					// finish 0 returns -2, and with finish 3 returns 3.
					r = FinishSaveFile64(name, viewportsize);

					if (r == 0)
						r = saveVal;
				}

				return r;
			}
			finally
			{
				Marshal.FreeHGlobal(name);
				Marshal.FreeHGlobal(buffer);
			}
		}

		public static int StartSaveFile()
		{
			return StartSaveFile64();
		}

		public static int FinishSaveFile(string fileName, double viewportsize)
		{
			IntPtr name = Marshal.StringToHGlobalAnsi(fileName);

			try
			{
				// The marshalled name is freed in finally even if the native call throws.
				return FinishSaveFile64(name, viewportsize);
			}
			finally
			{
				Marshal.FreeHGlobal(name);
			}
		}

		/// <summary>
		/// Saves a mesh given two arrays, first one with x,y,z triplets, second with one index-triplet per triangle.
		/// </summary>
		public static int SaveMesh(double[] vertices, short[] indices)
		{
			// Both arrays must be non-empty because their first elements size the buffers: 8 bytes
			// per double and 2 per short.
			IntPtr vertex_buffer = Marshal.AllocHGlobal(vertices.Length * Marshal.SizeOf(vertices[0]));
			Marshal.Copy(vertices, 0, vertex_buffer, vertices.Length);
			IntPtr index_buffer = Marshal.AllocHGlobal(indices.Length * Marshal.SizeOf(indices[0]));
			Marshal.Copy(indices, 0, index_buffer, indices.Length);
			try
			{
				// Counts come from dividing by three: 12 doubles give 4 vertices and 6 indices
				// give 2 triangles, and any remainder is dropped. Unlike SaveLines, this method
				// makes no StartSaveFile64 or FinishSaveFile64 call.
				return SaveMesh64(vertex_buffer, vertices.Length/3, index_buffer, indices.Length/3);
			}
			finally
			{
				Marshal.FreeHGlobal(index_buffer);
				Marshal.FreeHGlobal(vertex_buffer);
			}
		}
		#endregion
		/// <summary>
		/// Reads the same 50-pointer table as the loaders but joins every non-null string into one
		/// StringReader with no separator. A table of only zero pointers yields a reader over an
		/// empty string, while a zero result gives null.
		/// </summary>
		public static StringReader GetXrefs(string fileName)
		{
			lock ( threadsafety )
			{
				IntPtr name = Marshal.StringToHGlobalAnsi(fileName);

				IntPtr buffer = GetXrefs64(name);
				string file = "";

				if (buffer == IntPtr.Zero)
				{
					Marshal.FreeHGlobal(name);
					return null;
				}

				IntPtr[] buffers = new IntPtr[50];
				Marshal.Copy(buffer, buffers, 0, 50);

				for (int i = 0; i < 50; i++)
				{
					if (buffers[i] != IntPtr.Zero)
					{
						file += Marshal.PtrToStringAnsi(buffers[i]);
						FreeTextBuffer(buffers[i]);
					}
				}

				FreeTextBuffer(buffer);
				Marshal.FreeHGlobal(name);

				return new StringReader(file);
			}
		}
	}
}
