// A plain stand-in of the Revit API's geometry, not Autodesk's code: it has the members the add-in, its example
// and its tests call. The vector and transform math is real; the geometry kernel is not rebuilt: a face
// triangulates into the triangles it was made with, a curve tessellates into the points it was made with.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator *(XYZ a, double d) => new XYZ(a.X * d, a.Y * d, a.Z * d);

        public double DotProduct(XYZ b) => X * b.X + Y * b.Y + Z * b.Z;
        public XYZ CrossProduct(XYZ b) => new XYZ(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
        public XYZ Normalize() => this * (1 / Math.Sqrt(DotProduct(this)));
    }

    public class UV
    {
        public UV(double u, double v) { U = u; V = v; }

        public double U { get; }
        public double V { get; }
    }

    /// <summary>An affine transform: the images of the three axes and of the origin.</summary>
    public class Transform
    {
        Transform(XYZ x, XYZ y, XYZ z, XYZ origin) { BasisX = x; BasisY = y; BasisZ = z; Origin = origin; }

        public XYZ BasisX { get; }
        public XYZ BasisY { get; }
        public XYZ BasisZ { get; }
        public XYZ Origin { get; }

        public static Transform Identity => CreateTranslation(XYZ.Zero);

        public static Transform CreateTranslation(XYZ vector) => new Transform(XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ, vector);

        /// <summary>Rotation by angle (radians, counterclockwise) about an axis through the origin.</summary>
        public static Transform CreateRotation(XYZ axis, double angle)
        {
            XYZ k = axis.Normalize();
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            Func<XYZ, XYZ> rotate = v => v * cos + k.CrossProduct(v) * sin + k * (k.DotProduct(v) * (1 - cos));
            return new Transform(rotate(XYZ.BasisX), rotate(XYZ.BasisY), rotate(XYZ.BasisZ), XYZ.Zero);
        }

        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);

        /// <summary>this * right: right is applied first.</summary>
        public Transform Multiply(Transform right) =>
            new Transform(OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ), OfPoint(right.Origin));

        public static Transform operator *(Transform left, Transform right) => left.Multiply(right);

        public Transform Inverse
        {
            get
            {
                // The rows of the inverse of the basis matrix are the cross products of its columns over its determinant.
                double det = BasisX.DotProduct(BasisY.CrossProduct(BasisZ));
                XYZ r0 = BasisY.CrossProduct(BasisZ) * (1 / det);
                XYZ r1 = BasisZ.CrossProduct(BasisX) * (1 / det);
                XYZ r2 = BasisX.CrossProduct(BasisY) * (1 / det);
                Transform inverse = new Transform(new XYZ(r0.X, r1.X, r2.X), new XYZ(r0.Y, r1.Y, r2.Y), new XYZ(r0.Z, r1.Z, r2.Z), XYZ.Zero);
                return CreateTranslation(inverse.OfVector(Origin) * -1).Multiply(inverse);
            }
        }
    }

    public enum Visibility { Visible = 0, Invalid = 3 }

    public enum ViewDetailLevel { Fine }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public ViewDetailLevel DetailLevel { get; set; }
    }

    public class GeometryObject
    {
        /// <summary>
        /// Every object here reports Visible and an invalid graphics style, while Revit gives each
        /// object its own visibility and style.
        /// </summary>
        public Visibility Visibility => Visibility.Visible;
        public ElementId GraphicsStyleId => ElementId.InvalidElementId;
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        readonly IList<GeometryObject> objects;

        internal GeometryElement(IList<GeometryObject> objects) { this.objects = objects; }

        public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A family symbol's geometry placed by a transform.</summary>
    public class GeometryInstance : GeometryObject
    {
        public GeometryInstance(ElementType symbol, Transform transform) { Symbol = symbol; Transform = transform; }

        public ElementType Symbol { get; }
        public Transform Transform { get; }

        public GeometryElement GetSymbolGeometry() => new GeometryElement(Symbol.Geometry);
    }

    public class Solid : GeometryObject
    {
        public Solid(params Face[] faces) { Faces = new FaceArray(faces); }

        public FaceArray Faces { get; }
    }

    public class FaceArray
    {
        readonly Face[] faces;

        internal FaceArray(Face[] faces) { this.faces = faces; }

        public int Size => faces.Length;
        public Face this[int index] => faces[index];
    }

    /// <summary>A face made of triangles (three point indices each) and, where given, a uv per point.</summary>
    public class Face : GeometryObject
    {
        public Face(ElementId materialElementId, IList<XYZ> points, IList<int> triangles, IList<UV> uvs = null)
        {
            MaterialElementId = materialElementId;
            Points = points;
            Triangles = triangles;
            UVs = uvs ?? new List<UV>();
        }

        public ElementId MaterialElementId { get; }
        internal IList<XYZ> Points { get; }
        internal IList<int> Triangles { get; }
        internal IList<UV> UVs { get; }

        /// <summary>
        /// The levelOfDetail argument is ignored in this stub, while in Revit it sets how finely
        /// the face is triangulated.
        /// </summary>
        public Mesh Triangulate(double levelOfDetail) => new Mesh(Points, Triangles);
    }

    public class Mesh : GeometryObject
    {
        readonly IList<int> triangles;

        internal Mesh(IList<XYZ> vertices, IList<int> triangles) { Vertices = vertices; this.triangles = triangles; }

        public IList<XYZ> Vertices { get; }
        public int NumTriangles => triangles.Count / 3;
        public MeshTriangle get_Triangle(int index) => new MeshTriangle(triangles, index * 3);
    }

    public class MeshTriangle
    {
        readonly IList<int> triangles;
        readonly int first;

        internal MeshTriangle(IList<int> triangles, int first) { this.triangles = triangles; this.first = first; }

        public uint get_Index(int corner) => (uint)triangles[first + corner];
    }

    public abstract class Curve : GeometryObject
    {
        readonly IList<XYZ> points;

        internal Curve(IList<XYZ> points) { this.points = points; }

        public IList<XYZ> Tessellate() => points;
    }

    public class Line : Curve
    {
        Line(XYZ end0, XYZ end1) : base(new[] { end0, end1 }) { }

        public static Line CreateBound(XYZ end0, XYZ end1) => new Line(end0, end1);

        public XYZ Origin => Tessellate()[0];
    }

    public class Arc : Curve
    {
        internal Arc(IList<XYZ> points) : base(points) { }
    }
}
