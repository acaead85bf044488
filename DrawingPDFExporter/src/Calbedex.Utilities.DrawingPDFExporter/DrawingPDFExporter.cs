/*
 * Static entry points that turn a drawing into PDF output through a new Document on each call. The
 * drawing comes either as a file path or as element and layer lists. The ExportPDF overloads give
 * Document an output path to write to. The WriteDrawing2PDF overloads draw onto the caller's
 * iTextSharp content byte and writer inside the given box. Each call runs LoadOptions when options
 * are passed, then LoadDrawing, then the output step, and returns the document's replacement-font
 * map.
 */
using iTextSharp.awt.geom;
using iTextSharp.text.pdf;
using RalsaRo.DWG;
using System.Collections.Generic;
using RalsaRo.Geometry2D;
using RalsaRo.Geometry3D;
using static RalsaRo.DWG.LoadDWG;
using Calbedex.Utilities.DrawingPDFExporter.Drawing;

namespace Calbedex.Utilities.DrawingPDFExporter
{
    public class DrawingPDFExporter
    {
        /// <summary>
        /// No options object is loaded here, so Document keeps whatever settings it starts with.
        /// </summary>
        public static OutputMetaData ExportPDF(string drawingPath, string outputPath)
        {
            var doc = new Document();
            doc.LoadDrawing(drawingPath);
            doc.Export(outputPath);

            // The result carries only the replacement fonts; the PDF itself goes to outputPath.
            return new OutputMetaData(doc.ReplacementFontsByFontKeyName);
        }

        public static OutputMetaData ExportPDF(string drawingPath, string outputPath, PDFExporterOptions options)
        {
            var doc = new Document();
            // Every overload that takes options loads them before the drawing; keep that order
            // when adding overloads.
            doc.LoadOptions(options);
            doc.LoadDrawing(drawingPath);
            doc.Export(outputPath);

            return new OutputMetaData(doc.ReplacementFontsByFontKeyName);
        }

        /// <summary>
        /// Takes already parsed elements and layers instead of reading a file, and otherwise
        /// matches the path overload.
        /// </summary>
        public static OutputMetaData ExportPDF(List<DWGElement> elements, List<DWGLayer> layers, string outputPath)
        {
            var doc = new Document();
            doc.LoadDrawing(elements, layers);
            doc.Export(outputPath);
            return new OutputMetaData(doc.ReplacementFontsByFontKeyName);
        }

        public static OutputMetaData ExportPDF(List<DWGElement> elements, List<DWGLayer> layers, string outputPath, PDFExporterOptions options)
        {
            var doc = new Document();
            doc.LoadOptions(options);
            doc.LoadDrawing(elements, layers);
            doc.Export(outputPath);
            return new OutputMetaData(doc.ReplacementFontsByFontKeyName);
        }

        /// <summary>
        /// Draws into a PDF the caller owns: content and writer come from the caller, drawingBB
        /// goes to Document.Write, and nothing here closes the writer.
        /// </summary>
        public static OutputMetaData WriteDrawing2PDF(string drawingPath, PdfContentByte content, PdfWriter writer, AABS drawingBB)
        {
            Document doc = new Document();
            doc.LoadDrawing(drawingPath);
            doc.Write(content, writer, drawingBB);

            return new OutputMetaData(doc.ReplacementFontsByFontKeyName);
        }

        public static OutputMetaData WriteDrawing2PDF(string drawingPath, PdfContentByte content, PdfWriter writer, AABS drawingBB, PDFExporterOptions options)
        {
            Document doc = new Document();
            doc.LoadOptions(options);
            doc.LoadDrawing(drawingPath);
            doc.Write(content, writer, drawingBB);

            return new OutputMetaData(doc.ReplacementFontsByFontKeyName);
        }

        public static OutputMetaData WriteDrawing2PDF(List<DWGElement> elements, List<DWGLayer> layers, PdfContentByte content, PdfWriter writer, AABS drawingBB)
        {
            Document doc = new Document();
            doc.LoadDrawing(elements, layers);
            doc.Write(content, writer, drawingBB);
            return new OutputMetaData(doc.ReplacementFontsByFontKeyName);
        }

        public static OutputMetaData WriteDrawing2PDF(List<DWGElement> elements, List<DWGLayer> layers, PdfContentByte content, PdfWriter writer, AABS drawingBB, PDFExporterOptions options)
        {
            Document doc = new Document();
            doc.LoadOptions(options);
            doc.LoadDrawing(elements, layers);
            doc.Write(content, writer, drawingBB);
            return new OutputMetaData(doc.ReplacementFontsByFontKeyName);
        }
    }
}
