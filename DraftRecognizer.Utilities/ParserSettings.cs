namespace DraftRecognizer.Utilities
{
    /// <summary>
    /// Store parser settings.
    /// </summary>
    public class ParserSettings
    {
        /// <summary>
        /// Filter coincident components.
        /// </summary>
        public bool FilterCoincidenceComponents;

        /// <summary>
        /// Glue segments.
        /// </summary>
        public bool GlueSegments;

        /// <summary>
        /// Recognize dash lines.
        /// </summary>
        public bool RecognizeDashLines;

        /// <summary>
        /// Recognize trapezium shape
        /// </summary>
        public bool RecognizeTrapezium;

        /// <summary>
        /// Recognize zigzag lines
        /// </summary>
        public bool RecognizeZigzag;

        /// <summary>
        /// Ignore rotation in glueing
        /// </summary>
        public bool IgnoreRotation;

        /// <summary>
        /// Build nodes.
        /// </summary>
        public bool BuildNodes;

        /// <summary>
        /// Print to console coincident components built from glueing.
        /// </summary>
        public bool WriteCoincidenceComponents;

        /// <summary>
        /// Print to console components.
        /// </summary>
        public bool WriteComponents;

        /// <summary>
        /// Parser default settings.
        /// </summary>
        public ParserSettings()
        {
            // Defaults enable every recognition step and component printing, but not printing of
            // coincident components.
            FilterCoincidenceComponents = true;
            GlueSegments = true;
            RecognizeDashLines = true;
            RecognizeTrapezium = true;
            RecognizeZigzag = true;
            IgnoreRotation = true;
            BuildNodes = true;
            WriteCoincidenceComponents = false;
            WriteComponents = true;
        }

        /// <summary>
        /// Reinitialize all settings to false
        /// </summary>
        public void ResetAll()
        {
            // Unlike the constructor, this turns output of components off as well.
            FilterCoincidenceComponents = false;
            GlueSegments = false;
            RecognizeDashLines = false;
            RecognizeTrapezium = false;
            RecognizeZigzag = false;
            IgnoreRotation = false;
            BuildNodes = false;
            WriteCoincidenceComponents = false;
            WriteComponents = false;
        }
    }

}
