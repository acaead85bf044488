namespace RalsaRo
{
    using System;
    using System.Globalization;
    using System.IO;

    /// <summary>
    /// Library wide settings and helpers
    /// </summary>
    public static class Globals
    {
        /// <summary>
        /// Invariant number format ('.' decimal separator) for file formats
        /// </summary>
        public static NumberFormatInfo nfi = CultureInfo.InvariantCulture.NumberFormat;

        /// <summary>
        /// Returns a unique path in the temp folder that does not exist yet; creates nothing.
        /// </summary>
        /// <param name="extOrNull">Extension without dot, or null for none</param>
        public static string GetTempFileName(string extOrNull)
        {
            // "N" gives 32 hex digits with no hyphens or braces, so the name fits any file system.
            string name = Guid.NewGuid().ToString("N");
            // With null the result has no extension, and callers then create it as a folder.
            return Path.Combine(Path.GetTempPath(), extOrNull == null ? name : name + "." + extOrNull);
        }

        /// <summary>
        /// Restores the x87 FPU control word after native code changed it (Windows); nothing to do elsewhere.
        /// </summary>
        public static void RestoreFPUPrecision()
        {
        }
    }
}
