/*
 * Exports Tekla model objects as a DC3 package, a zip holding an XML scene description and one or
 * more binary data streams. WriteModelObjects walks the selected objects, and ReadGeometry
 * recurses into bolts, rebars, pours, welds, assemblies and components. For each visible solid it
 * sets a temporary work plane, triangulates the faces and appends the triangles to mesh buffers
 * grouped by color. Each buffer is then vertex-deduplicated and written by WriteGeometry as a
 * Shape element whose coordinates and indices go into BinWriters memory streams, referenced by
 * offset attributes. WriteFile then annotates the streams, saves the XML and zips everything, and
 * visitedElements is reset after each call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Solid;
using RalsaRo.Geometry2D;
using PluginCore.Utilities;
using System.Diagnostics;
using TeklaShared.Common;
 using System.Runtime.InteropServices;
using RalsaRo.Geometry3D;
using System.Xml;
using System.IO.Packaging;
using System.Xml.Linq;
using System.Text;
using Tekla.Structures.Model.UI;
using System.Windows.Forms;
using Tekla.Structures.Model.Operations;
using TeklaShared.UI;
using PluginCore.Logging;
using Microsoft.Toolkit.Wpf.UI.Controls;

namespace Tekla2019.Upload
{
	public class DC3Writer
	{
		/// <summary>
		/// Compares points with Point's own == operator and hashes by XOR of the three coordinates;
		/// used to merge identical vertices in WriteModelObjects.
		/// </summary>
		public class PointComparer : EqualityComparer<Point>
		{
			public override int GetHashCode(Point a)
			{
				return a.X.GetHashCode() ^ a.Y.GetHashCode() ^ a.Z.GetHashCode();
			}

			public override bool Equals(Point a, Point b)
			{
				return (a==b);
			}
		}
		/// <summary>
		/// Triangle buffer for one color: Indices holds triples into Vertices, PolygonIds holds one
		/// model ID per triangle when element2ModelId is set, and MaterialName comes from the solid
		/// that created the node.
		/// </summary>
		class MeshNode { 
			public string MaterialName; public Int4 Color;
			public List<Point> Vertices=new List<Point>();
			public List<int> Indices=new List<int>();
			public List<int> PolygonIds = new List<int>();
			public string Name = ""; }

		/// <summary>
		/// Integer RGBA color used as the grouping key for meshes; equality compares all four
		/// components.
		/// </summary>
		public struct Int4 {
			public Int4(int r, int g, int b, int t) { R = r; G = g; B = b; A = t; }
			public int R, G, B, A;
			public static bool operator==(Int4 c0, Int4 c1) { return c0.R==c1.R && c0.G==c1.G && c0.B==c1.B && c0.A==c1.A; }
			public static bool operator!=(Int4 c0, Int4 c1) { return c0.R!=c1.R || c0.G!=c1.G || c0.B!=c1.B || c0.A!=c1.A; }
			public override string ToString()
			{	return $"({R},{G},{B},{A})";
			}
			/// <summary>
			/// Sentinel color; WriteGeometry emits no Material element for a mesh with this color.
			/// </summary>
			public static readonly Int4 Invalid=new Int4(-1, -1, -1, -1);

		}

		/// <summary>
		/// Object types exported; used for the initial model selection and, by exact runtime type,
		/// to filter children in IsValidType.
		/// </summary>
		static Type [] validObjectTypes=new Type[] { typeof(PourObject), typeof(Part), typeof(BoltArray), typeof(Reinforcement), typeof(BaseWeld) };

		string _Warnings = null;
		///<summary>HTML listing of object conversion warnings. If null, no warnings were filed</summary>
		public string Warnings
		{
			// Never returns null: a cleared value reads back as an empty string.
			get
			{
				if (_Warnings == null) _Warnings = "";
				return _Warnings;
			}
			private set
			{
				_Warnings = value;
			}
		}

		HashSet<string> _FailedMaterials;
		/// <summary>
		/// Lazily created on first read; WriteFile sets it to null so each export starts with a new
		/// set.
		/// </summary>
		HashSet<string> FailedMaterials
		{
			get
			{
				if (_FailedMaterials == null)
					_FailedMaterials = new HashSet<string>();
				return _FailedMaterials;
			}
			set
			{
				_FailedMaterials= value;
			}
		}
		/// <summary>
		/// Every object ReadGeometry has entered during the current export; stops an object reached
		/// through several parents from being meshed twice, and becomes the exported list in
		/// WriteFile.
		/// </summary>
		HashSet<ModelObject> visitedElements = new HashSet<ModelObject>();
		public PluginCore.Utilities.Element2ModelID element2ModelId { get; set; }

		/// <summary>
		/// Captures the current transformation plane before ReadGeometry switches planes, so
		/// ResetPlaneHandler can restore it afterwards.
		/// </summary>
		public DC3Writer(Model model)
		{
			this.model=model;
			planeHandler = model.GetWorkPlaneHandler();
			currentPlane = planeHandler.GetCurrentTransformationPlane();
			ModelObjectEnumerator.AutoFetch=true;
		}
		Tekla.Structures.Geometry3d.AABB world;
		int elementCount;
		WorkPlaneHandler planeHandler;
		readonly TransformationPlane currentPlane;
		Model model;
		bool mirror=false;

		///<summary>Writes a DC3 file containing all exportable model objects</summary>
		///<param name="exportElements">List of exportable model objects. If null, all are exported. However, returns the list of objects that were exported</param>
		///<param name="VertexExtents">If specified, outputs coordinates into this array so as to incrementally compute the model extents.</param>
		///<param name="VertexExtentsTolerance">If specified, will round up vertex coordinates ot this level of precision and incrementally add results to the output list. </param>
		///<param name="offset">If specified, offsets the result</param>
		public int WriteFile(ref List<Tekla.Structures.Model.ModelObject> exportElements, string dc3FileName, 
			List<Point> VertexExtents, float VertexExtentsTolerance=1f, Point offset=null)
		{
			// Both setters take null; the getters recreate empty values on next use.
			Warnings = null;
			FailedMaterials = null;
			
			Logger.Instance.Log("Extracting");

			XDeclaration dd=new XDeclaration("1.0", "utf-8", "yes");
			XDocument doc0=new XDocument(dd);
			XElement scene=new XElement("Scene");
			doc0.Add(scene);

			int totc=0;
			using (MemoryStream structbuff=new MemoryStream())
			{	using (BinWriters bws=new BinWriters(false))
				{	 
					var stopwatch=new Stopwatch();
					stopwatch.Start();

					// Returns the total triangle count; exportElements is filled with the full
					// model selection when passed as null.
					totc=WriteModelObjects(ref exportElements, scene, bws, VertexExtents, VertexExtentsTolerance, offset);
					stopwatch.Stop();

					// Replaces the caller's list with every object actually entered, including
					// children reached by recursion, and clears the set for the next call.
					exportElements=visitedElements.ToList();
					visitedElements=new HashSet<ModelObject>();

					// Must run after all geometry is written and before the XML is saved, since it
					// adds Stream elements to the scene and may rewrite stream buffers in place.
					EncodeStreamsForCompression(scene, bws);

					XmlTextWriter structf=new XmlTextWriter(structbuff, Encoding.ASCII);
					doc0.Save(structf); structf.Flush();

					Logger.Instance.Log("Zipping");
					ZipStreams(bws, structbuff, dc3FileName);
				}
			}

			return totc;
		}

		/// <summary>
		/// Flushes each writer so its MemoryStream holds all bytes, then zips the underlying
		/// streams in writer order, matching the indices used by offset attributes.
		/// </summary>
		public static void ZipStreams(BinWriters datas, MemoryStream structure, string filename)
		{
			foreach (BinWriter write in datas.Writers)
				write.BW.Flush();

			ZipStreams(datas.Writers.Select(x=> (MemoryStream)x.BW.BaseStream).ToArray(), structure, filename);

		}

		public static void ZipStreams(MemoryStream[] datas, MemoryStream structure, string filename)
		{
			// Rewind so the whole XML buffer is copied into the package part.
			structure.Seek(0, SeekOrigin.Begin);

			ZipPackage pack=null;
			try
			{
				//delete the file if exists.
				pack=(ZipPackage)Package.Open(filename, FileMode.Create);

				PackagePart part0=pack.CreatePart(new Uri("/structure.xml", UriKind.Relative), "text/xml", CompressionOption.Normal);
				ZipHelper.CopyStream(structure, part0.GetStream());
				int k=0;
				foreach (MemoryStream data in datas)
				{
					data.Seek(0, SeekOrigin.Begin);
					// Part names data.b00, data.b01 and so on follow the writer index, the same
					// names EncodeStreamsForCompression writes into the Stream elements.
					PackagePart part=pack.CreatePart(new Uri("/data.b"+k.ToString("00"), UriKind.Relative), "binary/octet-stream", CompressionOption.Normal);
					ZipHelper.CopyStream(data, part.GetStream()); k++;
				}
				pack.Close();
			}
			catch (Exception ex)
			{	string s="";
				for (int k=0; k<datas.Length; k++) s+=" "+datas[k].Length;
				// Rethrows with the structure length, each data stream length and at most the last
				// 350 characters of the original stack trace.
				throw new Exception(structure.Length+s+" "+ex.StackTrace.Substring(Math.Max(ex.StackTrace.Length-350, 0)));
			}
			finally
			{	pack?.Close();
			}
		}

		public void BenchmarkMethod(Action method, string methodName, string[] extras=null)
		{	DateTime startTime=DateTime.Now;
			method();
			long elapsed=(DateTime.Now-startTime).Milliseconds;
			string extrastr= (extras!=null) ? string.Join("\t", extras) : string.Empty;
			if (elapsed>500)
			{
			}
		}

		/// <summary>
		/// Works in two phases: first every element is read into shared MeshNode buffers, then each
		/// buffer is deduplicated, offset and written. Returns the number of triangles written,
		/// counted from the index lists.
		/// </summary>
		int WriteModelObjects(ref List<Tekla.Structures.Model.ModelObject> exportElements, XElement rootNode, BinWriters bws, List<Point> VertexExtents=null, float VertexExtentsTolerance=1f, Point offset=null)
		{	List<MeshNode> meshes=new List<MeshNode>();
			GC.Collect();
			int meshOrdinal=0;
			if (exportElements==null) 
				exportElements=model.GetModelObjectSelector().GetAllObjectsWithType(validObjectTypes).ToList<ModelObject>(false);
			// Progress is refreshed only when the element index is a multiple of this divider,
			// keeping UI updates sparse on large models.
			int divider=GetRandomDivider(exportElements.Count);
			int percent;
			Color color;
			Func<int> getmodelid;
			for (int k=0; k<exportElements.Count; k++)
			{	int start=k; 
				var element=exportElements[k];

				color=Conversion.GetModelObjectColor(element);
				// The ID lookup is deferred in a delegate so it runs only when polygon IDs are
				// recorded.
				getmodelid=()=>{ return element2ModelId.ConvertToModelID(element.Identifier.ID); };
				elementCount+=ReadGeometry(element, getmodelid, meshes, null, color);
				// Example: with 50 elements the divider is 2, so at k=0 start becomes 1, percent
				// is 2 and the text shows 0; at k=2 percent is 6 and the text shows 3.
				if (start%divider==0) { percent=100*(++start)/exportElements.Count;
					BuildingExplorerExport.Progress.Text=string.Format($"Extracting model objects: {(start==1 ? 0 : start)}.");
					BuildingExplorerExport.Progress.Value=percent; BuildingExplorerExport.Progress.Update();
				} 
			}
			BuildingExplorerExport.Progress.Text="Extracting model objects finished";
			BuildingExplorerExport.Progress.Value=100; BuildingExplorerExport.Progress.Update();

			// Restores the plane captured in the constructor; ReadGeometry leaves the last
			// object's plane active.
			ResetPlaneHandler();
			int totc=0;

			HashSet<Int3> unique=new HashSet<Int3>();
			// The offset is given in output axis order. Vertices are later written as (Y,Z,X), so
			// it is stored here as (Z,X,Y): offset (1,2,3) ends up adding 1, 2 and 3 to the
			// written x, y and z.
			var origin3=(offset!=null) ? new Point(offset.Z, offset.X, offset.Y) : new Point();

			GC.Collect();
			foreach (MeshNode mesh in meshes)
			{	
				if (!mesh.Indices.Any()) continue;
				totc+=mesh.Indices.Count/3;

				// Rebuilds the vertex list so each distinct point appears once, and rewrites the
				// indices to the new positions. Example: indices 0,1,2,3 where vertex 3 equals
				// vertex 0 become 0,1,2,0 over three vertices.
				var triangleLookup=new Dictionary<Point, int>(new PointComparer());
				var resultingVerts=new List<Point>();
				for (int k=0; k<mesh.Indices.Count; k++)
				{
					var original=mesh.Vertices[mesh.Indices[k]]+origin3;
					int offseted;
					if (!triangleLookup.TryGetValue(original, out offseted))
					{	offseted=resultingVerts.Count;
						triangleLookup.Add(original, offseted);
						resultingVerts.Add(original);
					}
					mesh.Indices[k]=offseted;
				}
				mesh.Vertices=resultingVerts;

				// Only unnamed meshes get node0, node1 and so on, in output order; MeshNode names
				// default to empty.
				if (mesh.Name=="") mesh.Name="node"+(meshOrdinal++);
				WriteGeometry(mesh, rootNode, bws);

				if (VertexExtents!=null)
					AddVertexExtents(resultingVerts, VertexExtents, VertexExtentsTolerance, unique);
				
			}
			return totc;
		}

		/// <summary>
		/// Returns the progress update interval: 2 below 100 elements, otherwise a random value in
		/// a range that grows tenfold with each order of magnitude (e.g. 100 to 999 for 5000
		/// elements), and a fixed 100000 from one million up.
		/// </summary>
		private static int GetRandomDivider(int count)
		{
			Random random=new Random();
			if (count<100) return 2;
			if (count<1000) return random.Next(10, 100);
			if (count<10000) return random.Next(100, 1000);
			if (count<100000) return random.Next(1000, 10000);
			if (count<1000000) return random.Next(10000, 100000);
			return 100000;
		}

		/// <summary>
		/// Emits one Shape element with an optional material and a Geometry element whose
		/// Coordinates, TriangleIndices and optional PolygonIds point into the binary streams.
		/// </summary>
		private void WriteGeometry(MeshNode mesh, XElement parentNode, BinWriters bws)
		{
			XElement shape=new XElement("Shape"); parentNode.Add(shape);
			shape.SetAttributeValue("name", mesh.Name);

			if (mesh.Color!=Int4.Invalid)
			{	XElement material=new XElement("Material"); shape.Add(material);
				string name=mesh.MaterialName ?? mesh.Color.ToString();
				material.SetAttributeValue("name", name);
				XElement materialparams=new XElement("MaterialParams"); material.Add(materialparams);

				int spec=0, power=0, t=mesh.Color.A;
				// Diffuse is 80% and ambient 30% of the color, with integer division: R=200 gives
				// diffuse 160 and ambient 60.
				int R=mesh.Color.R*8/10, G=mesh.Color.G*8/10, B=mesh.Color.B*8/10;
				int r=mesh.Color.R*3/10, g=mesh.Color.G*3/10, b=mesh.Color.B*3/10;

				materialparams.SetAttributeValue("ambient", string.Format("{0} {1} {2}", r, g, b));
				materialparams.SetAttributeValue("diffuse", string.Format("{0} {1} {2}", R, G, B));
				materialparams.SetAttributeValue("specular", string.Format("{0} {0} {0}", spec));
				materialparams.SetAttributeValue("power", power);

				// Alpha is read as a percentage: A=50 writes transparency 0.5 and is_transparent
				// True.
				materialparams.SetAttributeValue("transparency", (t*0.01f).ToString(MathUtils.nfi));
				materialparams.SetAttributeValue("is_transparent", (t>0).ToString());
			}

			XElement geometry=new XElement("Geometry"); shape.Add(geometry);
			XElement xCoords=new XElement("Coordinates"); geometry.Add(xCoords);

			// 12 bytes per vertex, three 32-bit floats; the writer index returned here must be
			// used for both the link and the writes.
			int positionBytes=bws.Allocate(mesh.Vertices.Count*12, EncoderHint.None);

			// The link is recorded before writing, so its offset is the stream position where
			// these coordinates begin.
			WriteBinLink(xCoords, bws, mesh.Vertices.Count, "3f32", positionBytes);

			if (!mirror)
			{	foreach (var p in mesh.Vertices)
				{
					// Written in (Y,Z,X) order, the same axis order the offset handling and
					// AddVertexExtents follow.
					bws[positionBytes].BW.Write((float)p.Y);
					bws[positionBytes].BW.Write((float)p.Z);
					bws[positionBytes].BW.Write((float)p.X);
				}
			}
			else
			{	foreach (var p in mesh.Vertices)
				{
					bws[positionBytes].BW.Write((float)p.Y);
					bws[positionBytes].BW.Write(-(float)p.Z);
					bws[positionBytes].BW.Write((float)p.X);
				}
				for (int k=0; k<(mesh.Indices.Count-2); k+=3)
				{	//reverting triangle orientation because we mirrored the points
					int p0=mesh.Indices[k+0];
					int p1=mesh.Indices[k+1];
					int p2=mesh.Indices[k+2];
					mesh.Indices[k+2]=p1;
					mesh.Indices[k+1]=p2;
				}
			}

			// Swaps the second and third index of each triangle, reversing winding: (0,1,2)
			// becomes (0,2,1).
			for (int k=0; k<(mesh.Indices.Count-2); k+=3)
			{	int p0=mesh.Indices[k+0];
				int p1=mesh.Indices[k+1];
				int p2=mesh.Indices[k+2];
				mesh.Indices[k+2]=p1;
				mesh.Indices[k+1]=p2;
			}

			XElement xTris=new XElement("TriangleIndices"); geometry.Add(xTris);

			// 16-bit indices are used when every vertex index fits in a signed short, that is,
			// fewer than 32768 vertices.
			WriteIntArray(xTris, bws, mesh.Vertices.Count<32768, mesh.Indices, false, false);

			if (element2ModelId!=null)
			{
				XElement xPolyID=new XElement("PolygonIds"); geometry.Add(xPolyID);
				// An empty PolygonIds list takes the 32-bit path because Max would throw on it.
				WriteIntArray(xPolyID, bws, mesh.PolygonIds.Any() && mesh.PolygonIds.Max()<32768, mesh.PolygonIds, false, false);
			}
		}

		/// <summary>
		/// Writes a list as a linked binary array. The format string gives count, sign and bit
		/// width, e.g. "1i16" for signed 16-bit scalars. With skipforth every fourth element is
		/// dropped, so 8 values give 6 entries.
		/// </summary>
		private static void WriteIntArray(XElement xe, BinWriters bws, bool shortindices, List<int> array, bool skipforth, bool unsigned)
		{
			string format=$"1{((unsigned) ? "u" : "i")}{((shortindices) ? "16" : "32")}";
			int dataSize=skipforth ? array.Count/4*3 : array.Count;
			int bw=bws.Allocate(shortindices ? dataSize*2 : dataSize*4, (shortindices ? EncoderHint.Int16 : EncoderHint.Int32));
			WriteBinLink(xe, bws, dataSize, format, bw);

			for (int k=0; k<array.Count;)
			{	//skip forth decimation!
				if (skipforth && (k&3)==3) { k++; continue; }

				if (unsigned)
				{	if (shortindices) bws[bw].BW.Write((ushort)array[k]); else bws[bw].BW.Write((uint)array[k]);
				}
				else
				{	if (shortindices) bws[bw].BW.Write((short)array[k]); else bws[bw].BW.Write(array[k]);
				}
				k++;
			}
		}

		private static void WriteBinLink(XElement xe, BinWriters bws, int entries, string format, int bwidx=0)
		{
			// Position of the chosen writer, not of writer 0, so offsets stay relative to the
			// stream the data goes into.
			long location=bws[bwidx].Position;
			
			//large writes into MemoryStreams are horribly slow!, we got to helping him along.
			if (location>700000000 && bws[bwidx].BW.BaseStream is MemoryStream mem)
			{	if (mem.Length+12*entries>mem.Capacity)
				{	int newc=Math.Max(mem.Capacity, (int)Math.Min(Int32.MaxValue-56, (mem.Length+12*entries)*11L/10L));
					// Once a stream passes 700,000,000 bytes, its capacity is grown ahead to 110%
					// of the needed length, assuming 12 bytes per entry, capped just below
					// Int32.MaxValue and never shrunk.
					mem.Capacity=newc;
				}				
			}

			//Writing first a binary buffer, and then properties 
			if (bwidx>0) xe.SetAttributeValue("offset", bwidx+":"+location);
			else xe.SetAttributeValue("offset", location);
			
			// offset is "index:position" for writers after the first and a bare position for
			// writer 0, e.g. "1:1024".
			xe.SetAttributeValue("entries", entries);
			xe.SetAttributeValue("format", format);
		}
        
		/// <summary>
		/// Meshes one object and recurses into its children, appending triangles to nodes. Returns
		/// only the triangles of the object's own solid; the children's counts are not added. Any
		/// exception is logged and the partial count returned.
		/// </summary>
		int ReadGeometry(ModelObject element, Func<int> elementid, List<MeshNode> nodes, Material parentMaterial, Color parentcolor)
		{	//traverse what could be considered as "child elements" in this hierarchical structure

			Material mat=null;
			int totc=0;

			// Add returns false for an object already visited, so that object is skipped without
			// output.
			if (!visitedElements.Add(element)) return totc;
			try
			{
				if (element is Part part)
				{	//include the box point locations in the geom extents
					// mat is the part's material only when no parent material is passed; otherwise
					// null goes on to ReadSolid.
					if (parentMaterial==null) mat=part.Material;
					Solid solid=part.GetSolid();
					if (solid==null || !solid.IsVisibleInView(world)) return totc;
					Tekla.Structures.Model.UI.Color color=Conversion.GetModelObjectColor(part);
					if (color==null) color=parentcolor;
					  
					// Makes the part's coordinate system the current plane; that plane's matrix to
					// global is passed to ReadSolid to transform every face vertex.
					TransformationPlane tpraw; SetTempWorkPlane(part, out tpraw);
					totc+=ReadSolid(solid, elementid, nodes, tpraw.TransformationMatrixToGlobal, mat, color);
				}
				else if (element is BoltArray barray)
				{
					// Bolt arrays whose Bolt flag is false produce no geometry, and their children
					// are not visited.
					if (barray.Bolt)
					{
						TransformationPlane tpraw; SetTempWorkPlane(barray, out tpraw);
						Solid solid=barray.GetSolid(true);
						if (solid==null || !solid.IsVisibleInView(world)) return totc;
						Color color=Conversion.GetModelObjectColor(barray);
						totc+=ReadSolid(solid, elementid, nodes, tpraw.TransformationMatrixToGlobal, parentMaterial, (color ?? parentcolor));

						// Only children whose exact type is in validObjectTypes are followed. Each
						// gets its own deferred ID lookup and is passed this object's color, which
						// may be null.
						foreach (ModelObject child in barray.GetChildren().ToList<ModelObject>(false).Where(IsValidType))
						{
							ReadGeometry(child, ()=> { return element2ModelId.ConvertToModelID(child.Identifier.ID); }, nodes, parentMaterial, color);
						}
					}
				}
				else if (element is Reinforcement rebar)
				{	TransformationPlane tpraw; SetTempWorkPlane(rebar, out tpraw);
					Solid solid=rebar.GetSolid();
					if (solid==null || !solid.IsVisibleInView(world)) return totc;
					Color color=Conversion.GetModelObjectColor(rebar);
					totc+=ReadSolid(solid, elementid, nodes, tpraw.TransformationMatrixToGlobal, parentMaterial, (color ?? parentcolor));
					foreach (ModelObject child in rebar.GetChildren().ToList<ModelObject>(false).Where(IsValidType))
					{	ReadGeometry(child, ()=> { return element2ModelId.ConvertToModelID(child.Identifier.ID); }, nodes, parentMaterial, color);
					}
				}
				else if (element is PourObject pour)
				{	TransformationPlane tpraw; SetTempWorkPlane(pour, out tpraw);
					Solid solid=pour.GetSolid();
					if (solid==null || !solid.IsVisibleInView(world)) return totc;
					Color color=Conversion.GetModelObjectColor(pour);
					totc+=ReadSolid(solid, elementid, nodes, tpraw.TransformationMatrixToGlobal, parentMaterial, (color ?? parentcolor));
					foreach (ModelObject child in pour.GetChildren().ToList<ModelObject>(false).Where(IsValidType))
					{	ReadGeometry(child, ()=> { return element2ModelId.ConvertToModelID(child.Identifier.ID); }, nodes, parentMaterial, color);
					}
				}
				else if (element is BaseWeld weld)
				{	TransformationPlane tpraw; SetTempWorkPlane(weld, out tpraw);
					Solid solid=weld.GetSolid();
					if (solid==null || !solid.IsVisibleInView(world)) return totc;
					Color color=Conversion.GetModelObjectColor(weld);
					totc+=ReadSolid(solid, elementid, nodes, tpraw.TransformationMatrixToGlobal, parentMaterial, (color ?? parentcolor));
					foreach (ModelObject child in weld.GetChildren().ToList<ModelObject>(false).Where(IsValidType))
					{	ReadGeometry(child, ()=> { return element2ModelId.ConvertToModelID(child.Identifier.ID); }, nodes, parentMaterial, color);
					}
				}
				else if (element is Assembly assembly)
				{	var objects=new List<ModelObject>();
					// Assemblies produce no geometry themselves; their parts are gathered and each
					// one is read with its own color.
					ExplodeAssembly(assembly, ref objects);
					foreach (var mo in objects)
					{	Color color=Conversion.GetModelObjectColor(mo);
						ReadGeometry(mo, ()=> { return element2ModelId.ConvertToModelID(mo.Identifier.ID); }, nodes, parentMaterial, color);
					}
				}
				else if (element is BaseComponent comp)
				{
					// Component children are not type-filtered; each is read with its own color.
					foreach (ModelObject child in comp.GetChildren().ToList<ModelObject>())
					{	ReadGeometry(child, ()=> { return element2ModelId.ConvertToModelID(child.Identifier.ID); }, nodes, parentMaterial, Conversion.GetModelObjectColor(child));
					}
				}
			}
			catch (Exception ex)
			{	Logger.Instance.Log($"Failed to read geometry from element id: {element.Identifier.ID} \n{ex.Message}", ex);
			}
			
			return totc;
		}

		/// <summary>
		/// Collects the main part and secondaries of this assembly and, recursively, of its
		/// children and sub-assemblies; the Contains check keeps each object once in the list.
		/// </summary>
		private static void ExplodeAssembly(Assembly assembly, ref List<ModelObject> objects)
		{	ModelObject mainPart=assembly.GetMainPart();
			if (mainPart!=null && !objects.Contains(mainPart)) objects.Add(mainPart);
			foreach (ModelObject child in assembly.GetSecondaries()) if (!objects.Contains(child)) objects.Add(child);
			foreach (Assembly child in assembly.GetChildren()) ExplodeAssembly(child, ref objects);
			foreach (Assembly child in assembly.GetSubAssemblies()) ExplodeAssembly(child, ref objects);
		}

		/// <summary>
		/// Compares exact runtime types, so a subclass of a listed type does not match.
		/// </summary>
		bool IsValidType(ModelObject arg) => validObjectTypes.Contains(arg.GetType());

		/// <summary>
		/// Changes the model's current work plane globally; callers rely on ResetPlaneHandler to
		/// restore it after all reading.
		/// </summary>
		private void SetTempWorkPlane(ModelObject modelObject, out TransformationPlane tp)
		{
			var coords=modelObject.GetCoordinateSystem();
			tp=new TransformationPlane(coords);
			planeHandler.SetCurrentTransformationPlane(tp);
		}

		private void ResetPlaneHandler()
		{
			planeHandler.SetCurrentTransformationPlane(currentPlane);
		}


		/// <summary>
		/// Triangulates every face of the solid into the node chosen by color. A face's loops,
		/// outer first and holes after, are flattened in the same order into faceVertices, so the
		/// triangulator's indices are treated as positions in that list. Returns the triangles
		/// added; a failure part way keeps the faces already added.
		/// </summary>
		private int ReadSolid(Solid solid, Func<int> elementId, List<MeshNode> nodes, Matrix tranformation, Material mat, Color color)
		{	if (solid==null) return 0;
			int counter=0;
			if (solid!=null)
			{	MeshNode node=LookUpMesh(nodes, mat, color);
				try
				{	foreach (var face in solid.GetFaceEnumerator().ToList<Face>())
					{	//holes support: use the mesh generator to generate this 
						var loops=face.GetLoopEnumerator().ToList<Loop>(); //first loop is the outer one, rest are the holes
						var plyloops=new List<List<Double3>>();
						var faceVertices=new List<Point>();
						foreach (Loop loop in loops)
						{	var vertices=loop.GetVertexEnumerator().ToList<Point>();
							var plyloop=new List<Double3>();
							foreach (Point vertex in vertices) plyloop.Add(new Double3(vertex.X, vertex.Y, vertex.Z));
							faceVertices.AddRange(vertices);
							plyloops.Add(plyloop);
						}
						var indices=Mesher2DLibTess.Triangulate(plyloops);

						//discard empty or invalid heuristics
						if (indices.Length<3) continue;

						counter+=ReadMesh(elementId, tranformation, indices, node, faceVertices);
					}
				}
				catch (Exception ex)
				{	Logger.Instance.Log($"Failed to read solid geometry \n{ex.Message}", ex);
				}
			}
			return counter;
		}

		/// <summary>
		/// Appends the triangles of one face. Indices are shifted by the node's current vertex
		/// count before the face's vertices are appended: with 10 vertices already present, 0,1,2
		/// becomes 10,11,12. Vertices are transformed to global coordinates and converted to
		/// meters.
		/// </summary>
		private int ReadMesh(Func<int> GetModelID, Matrix tranformation, int[] indices, MeshNode node, List<Point> vertices)
		{	int triangles=0;

			for (int k=0; k<indices.Length; k+=3)
			{
				for (int j=0; j<3; j++) 
					node.Indices.Add(indices[k+j]+node.Vertices.Count);

				if (element2ModelId!=null)
					node.PolygonIds.Add(GetModelID());

				triangles++;
			}
			foreach (var vertex in vertices)
				node.Vertices.Add((Point)tranformation.Transform(vertex).ToMeter());

			return triangles;
		}
		/// <summary>
		/// Same merge as above, but for a Mesh with a fixed model ID, writing into separate lists.
		/// </summary>
		private int ReadMesh(Mesh mesh, int modelId, List<Point> mnVertices, List<int> mnIndices, List<int> mnPolygonIds, Matrix transform, bool twoSided=false)
		{	//merge meshes  
			int triangles=0;
			if (mesh != null)
			{
				for (int k=0; k<mesh.Triangles.Count; k+=3)
				{
					for(int j=0; j<3; j++) 
						mnIndices.Add((int) mesh.Triangles[k+j]+mnVertices.Count);

				    if (element2ModelId!=null)
						mnPolygonIds.Add(modelId); 

					triangles++;
				}

				foreach (Point vertex in mesh.Points)
					mnVertices.Add((Point)transform.Transform(vertex).ToMeter());
			}
			return triangles;
		}
		/// <summary>
		/// Meshes are grouped by color only; the material is stored only when a new node is
		/// created. A node is reused until it holds 25,000,000 indices or 12,500,000 vertices,
		/// after which a new node with the same color is started.
		/// </summary>
		private MeshNode LookUpMesh(List<MeshNode> nodes, Material material, Color modelObjectColor)
		{	Int4 colorref=Conversion.ConvertToInt4(modelObjectColor);
			foreach (var node in nodes)
			{	bool fits=node.Color==colorref; 
				fits&=node.Indices.Count<25000000 && node.Vertices.Count<12500000;
				if (fits) return node;
			}
			MeshNode newnode=new MeshNode() { MaterialName=material?.MaterialString, Color=colorref };
			nodes.Add(newnode);
			return newnode;
		}

		/// <summary>
		/// Adds a Stream element for every writer and, for 16- and 32-bit integer streams, rewrites
		/// the buffer in place before zipping.
		/// </summary>
		static 
		void EncodeStreamsForCompression(XElement xe, BinWriters bws)
		{
			for (int idx=0; idx<bws.Writers.Count; idx++)
			{	XElement xfile=new XElement("Stream");
				xfile.SetAttributeValue("file", "data.b"+idx.ToString("00"));
				bws[idx].BW.Flush();
				if (bws[idx].Hint==EncoderHint.Int16 || bws[idx].Hint==EncoderHint.Int16x4)
				{	int length=bws[idx].Length/2;
					// GetBuffer exposes the stream's own array, so changes through the overlaid
					// view change the zipped bytes; the length comes from the stream, not the
					// possibly larger buffer.
					short[] values=new MixBuffer { Bytes=((MemoryStream)bws[idx].BW.BaseStream).GetBuffer() }.Shorts;
					if (bws[idx].Hint==EncoderHint.Int16x4)
					{	xfile.SetAttributeValue("interleave16x4", "true");
						// Splits groups of four into four planes: a0 b0 c0 d0 a1 b1 c1 d1 becomes
						// a0 a1 b0 b1 c0 c1 d0 d1.
						short[] flat=new short[length];
						Buffer.BlockCopy(values, 0, flat, 0, length*2);
						for (int k=0; k<length; k+=4)
						{	values[k/4+0]=flat[k];
							values[k/4+length/4]=flat[k+1];
							values[k/4+length/4*2]=flat[k+2];
							values[k/4+length/4*3]=flat[k+3];
						}
					}
					xfile.SetAttributeValue("delta16", "true");
					// Delta encoding runs from the end, so each value subtracts its still
					// unchanged predecessor: 5,7,10 becomes 5,2,3.
					for (int k=length-1; k>0; k--) values[k]-=values[k-1];
				}

				if (bws[idx].Hint==EncoderHint.Int32)
				{	int length=bws[idx].Length/4;
					int[] values=new MixBuffer { Bytes=((MemoryStream)bws[idx].BW.BaseStream).GetBuffer() }.Ints;
					xfile.SetAttributeValue("delta32", "true");
					for (int k=length-1; k>0; k--) values[k]-=values[k-1];
				}

				xe.Add(xfile);
			}
		}

		/// <summary>
		/// With tolerance 0, every vertex is appended in (Y,Z,X) order. Otherwise coordinates are
		/// scaled by tolerance, truncated and deduplicated through the map shared across meshes,
		/// and the snapped point is appended: tolerance 10 turns 1.234 into key 12 and output 1.2.
		/// </summary>
		private void AddVertexExtents(List<Point> vertices, List<Point> result, float tolerance, HashSet<Int3> map)
		{	if (tolerance==0f)
			{	foreach (var vertex in vertices) result.Add(new Point(vertex.Y, vertex.Z, vertex.X));
			}
			else
			{	foreach (var vertex in vertices)
				{	var key=new Int3 { X=(int)(vertex.Y*tolerance), Y=(int)(vertex.Z*tolerance), Z=(int)(vertex.X*tolerance) };
					if (!map.Contains(key))
					{	map.Add(key);
						result.Add(new Point(key.X/tolerance, key.Y/tolerance, key.Z/tolerance));
					}
				}
			}
		}

		/// <summary>
		/// All three fields share offset 0, so one array object can be read as bytes, shorts or
		/// ints without copying.
		/// </summary>
		[StructLayout(LayoutKind.Explicit, Pack=2)]
		private class MixBuffer
		{
			[FieldOffset(0)] public byte[] Bytes;
			[FieldOffset(0)] public short[] Shorts;
			[FieldOffset(0)] public int[] Ints;
		}

		public
		 class BinWriter
		{	public int Position => ((int)BW.BaseStream.Position);

			public BinaryWriter BW; public EncoderHint Hint;
			public int Length => (int)BW.BaseStream.Length;
			public void Close()
			{	BW.Close();
				BW.Dispose();
			}
		}

		/// <summary>
		/// Owns the binary output streams, each a MemoryStream behind a BinaryWriter; Dispose
		/// closes them, so zipping must happen inside the using block.
		/// </summary>
		public class BinWriters : IDisposable
		{
			public List<BinWriter> Writers=new List<BinWriter>();
			/// <summary>
			/// Compact mode creates one writer per hint; otherwise a single untyped writer.
			/// </summary>
			public BinWriters(bool compactmodesetup)
			{	if (compactmodesetup)
				{	Writers.Add(new BinWriter() { Hint=EncoderHint.Int16, BW=new BinaryWriter(new MemoryStream()) });
					Writers.Add(new BinWriter() { Hint=EncoderHint.Int32, BW=new BinaryWriter(new MemoryStream()) });
					Writers.Add(new BinWriter() { Hint=EncoderHint.Int16x4, BW=new BinaryWriter(new MemoryStream()) });
				}
				else 
				{	Writers.Add(new BinWriter() { BW=new BinaryWriter(new MemoryStream()) });
				}
			}
			public BinWriter this[int idx] {  get { return Writers[idx]; } }
			public void Dispose()
			{	foreach (BinWriter bw in Writers) bw.Close();
				Writers.Clear();
			}

			/// <summary>
			/// Picks the last writer with the requested hint, else the last untyped writer, else
			/// the last writer.
			/// </summary>
			public int Lookup(EncoderHint datatype)
			{	for (int k=Writers.Count-1; (k>=0); k--) if (Writers[k].Hint==datatype) return k;
				for (int k=Writers.Count-1; (k>=0); k--) if (Writers[k].Hint==EncoderHint.None) return k;
				return Writers.Count-1;
			}

			/// <summary>
			/// Returns the writer to use for bytesize more bytes. If that writer would pass
			/// 700,000,000 bytes, a new writer with the same hint is appended and returned; later
			/// lookups find it first because they search from the end.
			/// </summary>
			public int Allocate(int bytesize, EncoderHint datatype)
			{	int idx=Lookup(datatype);
				if (Writers[idx].Length+bytesize>700000000)
				{	Writers.Add(new BinWriter() { BW=new BinaryWriter(new MemoryStream()), Hint=Writers[idx].Hint });
					return Writers.Count-1;
				}
				return idx;
			}
		}

		public enum EncoderHint:int
		{
			None=0, Int16=1, Int32=2, Int16x4=3
		}

        /// <summary>
        /// Snapped grid key for AddVertexExtents; default struct equality lets the HashSet compare
        /// all three fields.
        /// </summary>
        private struct Int3
        {
            public int X;
            public int Y;
            public int Z;
        }
    }
}
