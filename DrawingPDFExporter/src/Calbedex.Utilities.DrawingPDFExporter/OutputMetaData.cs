/*
 * Returns export results to the caller: font bytes keyed by font key name, stored exactly as the
 * constructor receives them.
 */
using System.Collections.Generic;

namespace Calbedex.Utilities.DrawingPDFExporter
{
    public class OutputMetaData
    {
        public Dictionary<string, byte[]> ReplacementFontsByFontKeyName;

        public OutputMetaData(Dictionary<string, byte[]> replacementFontsByFontKeyName)
        {
            ReplacementFontsByFontKeyName = replacementFontsByFontKeyName;
        }
    }
}
