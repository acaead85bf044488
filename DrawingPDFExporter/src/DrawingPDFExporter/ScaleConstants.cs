/*
 * Declares the option values for page size, orientation, scaling, zoom and drawing placement used
 * for PDF pages.
 */
namespace Calbedex.Utilities.DrawingPDFExporter {

    public enum PageSize { A0, A1, A2, A3, A4, A5, A6, A7, A8, A9, A10 };
    public enum Orientation { Portrait, Landscape };
    public enum ScaleOrGrow { None, Scale, ScaleIfNeeded, Grow, GrowIfNeeded };
    public enum ZoomBehavior { Letterbox, Fill, Fixed };
    public enum Placement { Origin, Center, Canvas, CenterIfNeeded, OriginNoTranslate };

}
