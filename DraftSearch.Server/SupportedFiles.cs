/*
 * Lists the drawing file extensions handled by the service and checks file names against them; the
 * same constants define the change rules.
 */
using System.Collections.Generic;
using System.IO;

namespace DraftSearch.Server
{
    internal class SupportedFiles
    {
        public static string XPS_FILE_EXTENSION = ".xps";
        
        public static string OXPS_FILE_EXTENSION = ".oxps";
        
        public static string DWFX_FILE_EXTENSION = ".dwfx";

        public static readonly List<string> SupportedFileExtensions = new List<string>
        {
            XPS_FILE_EXTENSION,
            OXPS_FILE_EXTENSION,
            DWFX_FILE_EXTENSION
        };

        public static bool IsSupported(string fileName)
        {
            var extension = Path.GetExtension(fileName);
            // A name without an extension is compared whole; "readme" is looked up as "readme" and
            // not found.
            if (string.IsNullOrEmpty(extension)) extension = fileName;
        
            // List.Contains compares exactly, so "plan.XPS" is not treated as supported.
            return SupportedFileExtensions.Contains(extension);
        }
    }
}
