// Stand-in for iText's iText.Kernel.Geom, iText.Kernel.Colors and iText.Kernel.Pdf.Extgstate:
// only the members src/ calls.
namespace iText.Kernel.Geom
{
    public class Rectangle
    {
        protected float x, y, width, height;
        public Rectangle(float x, float y, float width, float height)
        { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float GetLeft() => x;
        public float GetBottom() => y;
        public float GetWidth() => width;
        public float GetHeight() => height;
        public float GetRight() => x + width;
        public float GetTop() => y + height;
    }

    public class PageSize : Rectangle
    {
        public static readonly PageSize A3 = new(842, 1191), A4 = new(595, 842), A5 = new(420, 595),
            LETTER = new(612, 792), LEGAL = new(612, 1008);
        public PageSize(float width, float height) : base(0, 0, width, height) { }
        public PageSize(Rectangle r) : base(r.GetLeft(), r.GetBottom(), r.GetWidth(), r.GetHeight()) { }
        /// <summary>The same size with width and height swapped (landscape).</summary>
        public PageSize Rotate() => new(height, width);
    }

    public class Vector
    {
        public const int I1 = 0, I2 = 1;
        private readonly float[] _v;
        public Vector(float x, float y, float z) { _v = new[] { x, y, z }; }
        public float Get(int index) => _v[index];
    }

    public class LineSegment
    {
        private readonly Vector _start, _end;
        public LineSegment(Vector start, Vector end) { _start = start; _end = end; }
        public Vector GetStartPoint() => _start;
        public Vector GetEndPoint() => _end;
    }

    /// <summary>A 3x3 affine matrix [a b 0; c d 0; e f 1], stored row by row.</summary>
    public class Matrix
    {
        private readonly float[] _m;
        public Matrix() : this(1, 0, 0, 1, 0, 0) { }
        public Matrix(float a, float b, float c, float d, float e, float f) { _m = new[] { a, b, 0, c, d, 0, e, f, 1 }; }
        public float Get(int index) => _m[index];
        /// <summary>this x other: a point transformed by this, then by other.</summary>
        public Matrix Multiply(Matrix o) => new(
            _m[0] * o._m[0] + _m[1] * o._m[3], _m[0] * o._m[1] + _m[1] * o._m[4],
            _m[3] * o._m[0] + _m[4] * o._m[3], _m[3] * o._m[1] + _m[4] * o._m[4],
            _m[6] * o._m[0] + _m[7] * o._m[3] + o._m[6], _m[6] * o._m[1] + _m[7] * o._m[4] + o._m[7]);
        internal Vector Transform(float x, float y) => new(x * _m[0] + y * _m[3] + _m[6], x * _m[1] + y * _m[4] + _m[7], 1);
    }
}

namespace iText.Kernel.Colors
{
    public class Color
    {
        internal readonly float[] Components;
        protected Color(float[] components) { Components = components; }
    }

    public class DeviceRgb : Color
    {
        /// <summary>
        /// Values outside 0 to 255 are not clamped, so 300 gives a component of about 1.18, unlike
        /// iText, which clamps each component to the range 0 to 1.
        /// </summary>
        public DeviceRgb(int r, int g, int b) : base(new[] { r / 255f, g / 255f, b / 255f }) { }
    }
}

namespace iText.Kernel.Pdf.Extgstate
{
    public class PdfExtGState
    {
        internal readonly Dictionary<string, object> Entries = new();
        public PdfExtGState SetFillOpacity(float a) { Entries["/ca"] = a; return this; }
        public PdfExtGState SetStrokeOpacity(float a) { Entries["/CA"] = a; return this; }
        public PdfExtGState SetBlendMode(PdfName mode) { Entries["/BM"] = mode; return this; }
    }
}
