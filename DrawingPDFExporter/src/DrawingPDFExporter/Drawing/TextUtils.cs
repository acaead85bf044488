/*
 * Resolves iTextSharp fonts for drawing text so it can be written to PDF. System and per-user font
 * folders are registered once. Font bytes stored in the drawing are registered through temporary
 * files. Each Text element is mapped to a family, bold/italic style, size and colour, and falls
 * back to a default family when lookup fails. Most calls into FontFactory are serialized on the
 * static ThreadLock. Font managers work in uniquely named subfolders of one fixed temp folder, and
 * ClearOldFontFiles deletes subfolders older than a day.
 */
using System;
using System.Collections.Generic;
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;
using RalsaRo;
using RalsaRo.DWG;
using RalsaRo.Geometry3D;
using RalsaRo.DWG.Elements;
using RalsaRo.DWG.DC2;
using static RalsaRo.DWG.LoadDWG;
using font = RalsaRo.DWG.Elements.Font;
using Font = iTextSharp.text.Font;

namespace Calbedex.Utilities.DrawingPDFExporter.Drawing {
    public class TextUtils {

        /// <summary>
        /// Thrown by GetDefaultFont and getBaseFont when not even the default family yields a
        /// usable base font.
        /// </summary>
        public class FontMissingException : Exception {
            public FontMissingException(string msg) : base(msg) {}
        }

        // Only one (main) thread can use iTextSharp at a time. By enforcing that, we also avoid iTextSharp
        // having to lock its RegisteredFonts dictionary.
        private static object ThreadLock = new object();

        /// <summary>
        /// Set after the first RegisterSystemFonts call, so the directory scans run only once per
        /// process.
        /// </summary>
        private static bool systemDirRegistered = false;

        public static bool AllowDefaultFontFallback = false;

        private static string _defaultFont = null;
        /// <summary>
        /// Chosen once, on first read, from whatever is registered at that moment: "Arial Unicode
        /// MS" if present, otherwise "Arial". Reading it after RegisterSystemFonts lets the system
        /// folders count.
        /// </summary>
        private static string DefaultFont {
            get {
                if (_defaultFont == null) {
                    _defaultFont = FontFactory.IsRegistered("Arial Unicode MS") ? "Arial Unicode MS" : "Arial";
                }
                return _defaultFont;
            }
        }

        /// <summary>
        /// Remains null until SetTempFontDir runs; every method that uses it calls SetTempFontDir
        /// first.
        /// </summary>
        private static string TempFontDir = null;

        /// <summary>
        /// Gives each font manager its own fresh subfolder, so its files can be removed later
        /// without touching other managers.
        /// </summary>
        public static GlyphTypefaceFontManager CreateFontManager() {
            SetTempFontDir();

            lock (ThreadLock) {
                // Create unique sub-directory in the directory, which we then clean at the start of our applications next run.
                var tempDir = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Replace ("+", "").Replace ("=", "").Replace ("/", "");
                // The 16 GUID bytes encode to 24 Base64 characters, two of which are '=' padding.
                // Removing '+', '/' and '=' leaves at most 22 letters and digits, all valid in a
                // path.
                return new GlyphTypefaceFontManager(Path.Combine(TempFontDir, tempDir));
            }
        }

        /// <summary>
        /// Idempotent: the folder is created only on the first call, and Directory.CreateDirectory
        /// does not fail if the folder already exists.
        /// </summary>
        public static void SetTempFontDir() {
            lock (ThreadLock) {
                if (TempFontDir == null) {
                    TempFontDir = Path.Combine(Path.GetTempPath(), "ABA59D96-0CAE-4EEB-9BAB-0D37C026BF38");
                    Directory.CreateDirectory(TempFontDir);
                }
            }
        }

        public static string GetTempFontDir() {
            lock (ThreadLock) {
                return TempFontDir;
            }
        }

        public static void ClearOldFontFiles() {
            SetTempFontDir();

            lock (ThreadLock) {
                // Clean up all directories older than 24 hours.
                foreach (var dirStr in Directory.GetDirectories(TempFontDir)) {
                    var dirCreationTime = Directory.GetCreationTime(dirStr);
                    // 24 * 60 = 1440 minutes. A folder created 25 hours ago is deleted, and one
                    // created 23 hours ago is kept; both times are local.
                    if ((DateTime.Now - dirCreationTime).TotalMinutes > 24 * 60) {
                        try {
                            // The deletion is recursive, so the manager's font files go with the
                            // folder. Any failure, such as a file still in use, leaves that folder
                            // for a later run.
                            Directory.Delete(dirStr, true);
                        } catch (Exception) {
                            // It is not important if we can't delete an old directory.
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The font bytes are passed directly, so the file name only needs to be distinct; a new
        /// GUID makes each name unique. The result is an embedded 12-point font.
        /// </summary>
        public static Font GetFont(Byte[] data) {
            lock (ThreadLock) {
                var guid = Guid.NewGuid();
                return new Font(BaseFont.CreateFont(guid + ".ttf", FontFactory.DefaultEncoding, true, true, data, null), 12);
            }
        }

        /// <summary>
        /// Gathers every Text element, each paired with 0, and every font element with a non-empty
        /// name, keyed by name. A later font element with the same name replaces an earlier one.
        /// The generation itself runs under the lock.
        /// </summary>
        public static void GenerateTypefaces(FontManager fontManager, List<DWGElement> drawingElements, List<DWGLayer> drawingLayers) {
            lock (ThreadLock) {
                var text = new List<KeyValuePair<Text, int>>();

                // Read fonts into a list available for sorting down in GenerateTypefaces.
                var fonts = new Dictionary<string, font>();

                foreach (var element in drawingElements) {
                    var t = element as Text;
                    if (t != null) {
                        text.Add(new KeyValuePair<Text,int>(t, 0));
                    }
                    var f = element as font;
                    if (f != null && f.name != null && f.name != "") {
                        fonts[f.name] = f;
                    }
                }

                fontManager.GenerateTypefaces(text, drawingLayers, fonts, filetypes.dwg, false);
            }
        }

        public static void RegisterSystemFonts() {
            lock (ThreadLock) {
                if (!systemDirRegistered) {
                    // Scans the standard system font folders that FontFactory knows about.
                    FontFactory.RegisterDirectories();

                    // Some fonts are installed in C:\Users\[userid]\AppData\Local\Microsoft\Windows\Fonts.
                    // Register that directory as well so that FontFactory can find them.
                    var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft/Windows/Fonts");
                    // The per-user folder may not exist, so registration is skipped in that case
                    // rather than failing.
                    if (Directory.Exists(directory)) {
                        FontFactory.RegisterDirectory(directory);
                    }

                    systemDirRegistered = true;
                }
            }
        }

        /// <summary>
        /// Ensures the system folders are registered first, so a font already installed on the
        /// machine is not re-registered from the drawing's copy.
        /// </summary>
        public static void RegisterFont(font font) {
            RegisterSystemFonts();

            lock (ThreadLock) {
                // Register the font if it's not already registered and we have data to
                // back it up with.
                if (!FontFactory.IsRegistered(font.name) && font.file.Length > 0) {
                    // FontFactory.Register takes a path, so the bytes are first written to a
                    // temporary .ttf file. Unreadable font data is swallowed and just leaves the
                    // name unregistered.
                    try {
                        // iTextSharp only works with file paths it seems.
                        var filePath = Globals.GetTempFileName("ttf");
                        File.WriteAllBytes(filePath, font.file);
                        FontFactory.Register(filePath);
                        FontFactory.IsRegistered(font.name);
                    }
                    // Font file couldn't be loaded, i.e., consider that there just isn't
                    // a font there.
                    catch (Exception) {
                    }
                }
            }
        }

        /// <summary>
        /// Resolution order: the text's font name (or the default if it is empty); if that name is
        /// not registered, a styled variant or the default; then a lookup with Identity-H encoding
        /// and embedding; and a last retry with the default family if iTextSharp reports an unknown
        /// family or gives no base font.
        /// </summary>
        public static Font GetFont(Text text, double size = 0) {
            RegisterSystemFonts();

            string fontName = !string.IsNullOrEmpty(text.fontname) ? text.fontname : DefaultFont;

            lock (ThreadLock) {
                // Fetch a styled version of the font if necessary.
                if (!FontFactory.IsRegistered(fontName))
                    fontName = GetStyledOrDefaultFontName (text);
            }

            var style = 0;
            if (text.bold)
                style |= Font.BOLD;
            if (text.italic)
                style |= Font.ITALIC;

            // Any size below 0.001, including the default 0, falls back to the text's own scale.
            // Size 0 with scale 2.5 gives 2.5, while size 10 gives 10.
            float scale = (size < 0.001) ? text.scale : (float)size;

            Double3 rgb;
            double alpha;
            // Only the RGB part is used; the alpha that comes out is ignored.
            DrawingUtils.ToColor(text.rgb, out rgb, out alpha);
            var color = DrawingUtils.ToColor(rgb);

            var embed = true;
            // Identity-H addresses glyphs directly, so any Unicode text can be shown, and it needs
            // the font embedded.
            var encoding = BaseFont.IDENTITY_H;
            iTextSharp.text.Font ret;
            lock (ThreadLock) {
                ret = FontFactory.GetFont(fontName, encoding, embed, scale, style, color);
            }

            // Every time the font can't be found, the Familyname is set to "unknown." So if we
            // get this name back from the iTextSharp, we fall back to use the DefaultFont.
            if (ret.Familyname == "unknown" || ret.BaseFont == null) {
                lock (ThreadLock) {
                    ret = FontFactory.GetFont(DefaultFont, encoding, embed, scale, style, color);
                }
            }

            return ret;
        }

        /// <summary>
        /// Builds the same style, size and colour as GetFont, but always uses the default family.
        /// It throws instead of falling back when that family cannot be loaded.
        /// </summary>
        public static Font GetDefaultFont(Text text, double size = 0) {
            var style = 0;
            if (text.bold)
                style |= Font.BOLD;
            if (text.italic)
                style |= Font.ITALIC;

            float scale = (size < 0.001) ? text.scale : (float)size;

            Double3 rgb;
            double alpha;
            DrawingUtils.ToColor(text.rgb, out rgb, out alpha);
            var color = DrawingUtils.ToColor(rgb);

            var embed = true;
            var encoding = BaseFont.IDENTITY_H;
            iTextSharp.text.Font ret = null;
            lock (ThreadLock) {
                ret = FontFactory.GetFont(DefaultFont, encoding, embed, scale, style, color);
            }

            if (ret == null || ret.Familyname == "unknown" || ret.BaseFont == null) {
                throw new FontMissingException("Default font missing: " + DefaultFont);
            }

            return ret;
        }

        /// <summary>
        /// Goes through GetFont, so all of its fallbacks apply. If no base font is found, it
        /// retries the default family with the same size and style, without the Identity-H
        /// encoding. The error names both fonts, as in "Missing font: Arial AND Foo".
        /// </summary>
        public static BaseFont getBaseFont(Text text, double size = 0) {
            var font = GetFont(text, size);
            BaseFont baseFont;
            if (font.BaseFont != null) {
                baseFont = font.BaseFont;
            } else {
                lock (ThreadLock) {
                    baseFont = FontFactory.GetFont(DefaultFont, font.Size, font.Style).BaseFont;
                }
            }
            if (baseFont == null) {
                var fontNames = DefaultFont;
                if (!string.IsNullOrEmpty(text.fontname)) {
                    fontNames += " AND " + text.fontname;
                }
                throw new FontMissingException("Missing font: " + fontNames);
            }

            return baseFont;
        }

        /// <summary>
        /// Builds a style-suffixed name when the plain name is not registered. For "Foo": italic
        /// tries "Foo-italic" then "Foo-oblique"; bold tries only "Foo-bold"; bold italic tries
        /// "Foo-bolditalic" then "Foo-boldoblique"; no style goes straight to the default.
        /// </summary>
        private static string GetStyledOrDefaultFontName (Text text) {
            string fontName = null;
            lock (ThreadLock) {
                // Combine text.fontname and style to create the final PDF font name.
                if (!string.IsNullOrEmpty(text.fontname)) {
                    fontName = text.fontname;
                    if (!FontFactory.IsRegistered(fontName)) {
                        var style = 0;
                        if (text.bold)
                            style |= Font.BOLD;
                        if (text.italic)
                            style |= Font.ITALIC;

                        string oblique = "";
                        // Font.BOLDITALIC equals BOLD | ITALIC, so the combined bits select their
                        // own case.
                        switch (style) {
                            case Font.BOLD:
                                fontName += "-bold";
                                break;
                            case Font.ITALIC:
                                oblique = fontName + "-oblique";
                                fontName += "-italic";
                                if (!FontFactory.IsRegistered(fontName)) {
                                    fontName = oblique;
                                }
                                break;
                            case Font.BOLDITALIC:
                                oblique = fontName + "-boldoblique";
                                fontName += "-bolditalic";
                                if (!FontFactory.IsRegistered(fontName)) {
                                    fontName = oblique;
                                }
                                break;
                            default:
                                fontName = DefaultFont;
                                break;
                        }
                    }
                }

                // Final guard: an empty font name, or any suffixed candidate that is still
                // unregistered, resolves to the default family.
                if (string.IsNullOrEmpty(fontName) || !FontFactory.IsRegistered(fontName)) {
                    fontName = DefaultFont;
                }
            }

            return fontName;
        }

        public static int GetNumRegisteredFonts() {
            lock (ThreadLock) {
                return FontFactory.RegisteredFonts.Count;
            }
        }

        public static bool IsFontRegistered(string font) {
            lock (ThreadLock) {
                return FontFactory.IsRegistered(font);
            }
        }

    }

}
