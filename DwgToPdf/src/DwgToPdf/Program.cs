using System;
using System.Collections.Generic;
using System.IO;
using System.Security;

using RalsaRo.DWG;
using RalsaRo.Geometry2D;
using Calbedex.Utilities.DrawingPDFExporter;

namespace DwgToPdf
{
    class Program
    {
        /// <summary>
        /// at least 3 arguments must be given
        /// 1st is the path to the Dwg file
        /// 2nd and 3rd : width and height (in mm) wanted for the pdf format
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        static int Main(string[] args)
        {
            // dictionary of line type names
            Dictionary<string, string[]> LineTypeNamesToDescriptionsAndElements;

            // list of layers
            List<LoadDWG.DWGLayer> layers = null;

            try
            {
                // initiate dictionary for line types
                LineTypeNamesToDescriptionsAndElements = new Dictionary<string, string[]>();

                // decode the Dwg file
                List<DWGElement> iDWGElements = LoadDWG.GetDWGData(args[0], false, true, true, out layers, true, true, LineTypeNamesToDescriptionsAndElements, false, false);

                // get the bounding box of the drawing
                AABS drawingSize = LoadDWG.GetBoundingSquare(iDWGElements, false);

                // if no size detected, quit
                if (drawingSize.Size.X < 0.000000001f && drawingSize.Size.Y < 0.000000001f) return 12;

                // create result path
                int i = args[0].LastIndexOf(".dwg", StringComparison.OrdinalIgnoreCase);
                if (i == -1) return 14;

                string exportPath = args[0].Remove(i, 4).Insert(i, ".pdf");

                // Width and height are parsed with the current culture's number format. The sheet
                // spans from the origin to (width, height).
                AABS pdfSheetSize = new AABS(new Double2(0.0, 0.0), new Double2(Convert.ToDouble(args[1]), Convert.ToDouble(args[2])));

                // A drawing that does not fit the sheet at the origin is exported with an empty
                // rectangle, grown as needed and centred, instead of the requested sheet.
                if (!pdfSheetSize.Includes(drawingSize))
                {
                    DrawingPDFExporter.ExportPDF(iDWGElements, layers, exportPath, new PDFExporterOptions() { Rectangle = new AABS(Double2.Zero,Double2.Zero), Placement = Placement.Center, ScaleOrGrow = ScaleOrGrow.GrowIfNeeded });
                }
                else
                {
                    // export PDF
                    DrawingPDFExporter.ExportPDF(iDWGElements, layers, exportPath, new PDFExporterOptions() { Rectangle =pdfSheetSize });
                }
            }
            catch (Exception ex)
            {
                // exception handling without failure
                try
                {
                    // log file in %Temp%
                    string logFile = Path.GetTempPath() + "CalbedexARCHICAD.log";

                    // The log is only ever appended to. If the file does not already exist,
                    // nothing is written.
                    if (!File.Exists(logFile)) return 19;

                    // write error
                    using (StreamWriter w = File.AppendText(logFile))
                    {
                        w.WriteLine("process argument: " + args[0]);
                        w.WriteLine(ex.Message);
                        w.WriteLine(ex.StackTrace);
                        w.WriteLine("---------------------------------------");
                    }
                }
                catch (SecurityException)
                {
                    return 18; // error managing log file
                }
                catch (UnauthorizedAccessException)
                {
                    return 17; // no permission to write to %Temp%
                }
                catch
                {
                    return 16; // unknown error managing log file
                }

                return 15; // error written to log file
            }

            return 0; // all good
        }
    }
}
