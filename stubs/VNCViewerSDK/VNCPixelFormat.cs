// Stands in for the maker's closed viewer SDK: the RFB pixel format, compared by value. See
// README.md.
namespace EldaLio.VNCViewerSDK
{
    public class VNCPixelFormat
    {
        public readonly int bitsPerPixel;
        public readonly int depth;
        public readonly bool bigEndian;
        public readonly bool trueColorFlag;
        public readonly int redMax;
        public readonly int greenMax;
        public readonly int blueMax;
        public readonly int redShift;
        public readonly int greenShift;
        public readonly int blueShift;

        public VNCPixelFormat(int bitsPerPixel, int depth, bool bigEndian, bool trueColorFlag,
                              int redMax, int greenMax, int blueMax,
                              int redShift, int greenShift, int blueShift)
        {
            this.bitsPerPixel = bitsPerPixel;
            this.depth = depth;
            this.bigEndian = bigEndian;
            this.trueColorFlag = trueColorFlag;
            this.redMax = redMax;
            this.greenMax = greenMax;
            this.blueMax = blueMax;
            this.redShift = redShift;
            this.greenShift = greenShift;
            this.blueShift = blueShift;
        }

        public override string ToString()
        {
            return string.Format("{0}bpp depth {1}{2} {3}", bitsPerPixel, depth, bigEndian ? " big-endian" : "",
                trueColorFlag ? string.Format("RGB max {0},{1},{2} shift {3},{4},{5}", redMax, greenMax, blueMax,
                                              redShift, greenShift, blueShift) : "colour-mapped");
        }

        public override bool Equals(object obj)
        {
            return obj is VNCPixelFormat && ToString() == obj.ToString();
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        public static bool operator ==(VNCPixelFormat lhs, VNCPixelFormat rhs)
        {
            return ReferenceEquals(lhs, rhs) || (!ReferenceEquals(lhs, null) && lhs.Equals(rhs));
        }

        public static bool operator !=(VNCPixelFormat lhs, VNCPixelFormat rhs)
        {
            return !(lhs == rhs);
        }
    }
}
