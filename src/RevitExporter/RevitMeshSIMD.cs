using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitExporter
{
    // A triangle mesh in world coordinates, as the model file takes it.
    interface IRevitMesh
    {
        void SetDoubleSided(bool isDoubleSided);
        int GetVerticesCount();

        bool IsDoubleSided { get; }
        IList<XYZ> Points { get; }
        // Three point indices a triangle.
        IList<int> Indices { get; }
        // A uv per point, or empty.
        IList<UV> UVs { get; }
    }

    class RevitMeshSIMD : IRevitMesh
    {
        public bool IsDoubleSided { get; private set; }
        public IList<XYZ> Points { get; } = new List<XYZ>();
        public IList<int> Indices { get; }
        public IList<UV> UVs { get; }

        public RevitMeshSIMD(Transform transform, PolymeshTopology polymesh)
            : this(transform, polymesh.GetPoints(), polymesh.GetFacets().SelectMany(f => new[] { f.V1, f.V2, f.V3 }).ToList(), null, polymesh.GetUVs())
        {
        }

        public RevitMeshSIMD(Transform transform, Mesh mesh)
            : this(transform, mesh.Vertices, Enumerable.Range(0, 3 * mesh.NumTriangles).Select(i => (int)mesh.get_Triangle(i / 3).get_Index(i % 3)).ToList(), null, null)
        {
        }

        // The normals are not kept: the model file takes them from the triangles' winding.
        public RevitMeshSIMD(Transform transform, IList<XYZ> points, IList<int> indices, IList<XYZ> normals, IList<UV> uvs)
        {
            foreach (XYZ point in points)
            {
                Points.Add(transform.OfPoint(point));
            }
            Indices = new List<int>(indices);
            UVs = uvs ?? new List<UV>();
        }

        public void SetDoubleSided(bool isDoubleSided)
        {
            IsDoubleSided = isDoubleSided;
        }

        public int GetVerticesCount()
        {
            return Points.Count;
        }
    }
}
