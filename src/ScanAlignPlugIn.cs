using Rhino.PlugIns;

namespace ScanAlignRhino
{
    /// <summary>
    /// Entry point for the ScanAlign plug-in.
    /// </summary>
    public class ScanAlignPlugIn : PlugIn
    {
        /// <summary>
        /// Records the instance Rhino creates so other code can reach it statically.
        /// </summary>
        public ScanAlignPlugIn() { Instance = this; }

        public static ScanAlignPlugIn Instance { get; private set; }
    }
}
