using System.Collections.Generic;
using RalsaRo.DWG;
using RalsaRo.Geometry2D;

namespace Calbedex.Utilities.DrawingPDFExporter.OBJToPDF {
    public static class DWGUtils {

        /// <summary>
        /// Loads the elements and layers of a drawing file (all layers, polylines, vectorized); with unit scaling
        /// the drawing comes in meters.
        /// </summary>
        public static List<DWGElement> LoadDrawing(string path, out List<LoadDWG.DWGLayer> layers, bool ignoreUnitScaling) {
            // ignoreUnitScaling is passed through unchanged. The other flags are fixed, and a
            // fresh empty dictionary is passed on every call.
            return LoadDWG.GetDWGData(path, false, ignoreUnitScaling, true, out layers, true, true, new Dictionary<string, string[]>());
        }

        /// <summary>
        /// The elements that lie inside the box.
        /// </summary>
        public static List<DWGElement> Clip(List<DWGElement> elements, AABS box) {
            // Filtering is left entirely to LoadDWG.CullElements.
            return LoadDWG.CullElements(elements, box);
        }

    }

}

namespace Calbedex.Utilities.DrawingPDFExporter.OBJToPDF.Extensions {
}
