namespace RalraLio.core {
    /// <summary>
    /// Holds a 3×3 grid of integer weights plus Factor and Offset, where the centre Pixel and
    /// Factor start at 1.
    /// </summary>
    public class ConvMatrix {
        public int TopLeft;
        public int TopMid;
        public int TopRight;
        public int MidLeft;
        public int Pixel = 1;
        public int MidRight;
        public int BottomLeft;
        public int BottomMid;
        public int BottomRight;
        public int Factor = 1;
        public int Offset;
        /// <summary>
        /// Overwrites all nine grid cells, including Pixel, but leaves Factor and Offset untouched.
        /// </summary>
        public void SetAll(int nVal) { TopLeft = TopMid = TopRight = MidLeft = Pixel = MidRight = BottomLeft = BottomMid = BottomRight = nVal; }
    }
}
