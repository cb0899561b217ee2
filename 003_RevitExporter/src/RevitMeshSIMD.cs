using System.Collections.Generic;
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
        public IList<int> Indices { get; } = new List<int>();
        public IList<UV> UVs { get; }

        public RevitMeshSIMD(Transform transform, PolymeshTopology polymesh)
            : this(transform, polymesh.GetPoints(), new List<int>(), null, polymesh.GetUVs())
        {
            foreach (PolymeshFacet facet in polymesh.GetFacets())
            {
                Indices.Add(facet.V1);
                Indices.Add(facet.V2);
                Indices.Add(facet.V3);
            }
        }

        public RevitMeshSIMD(Transform transform, Mesh mesh)
            : this(transform, mesh.Vertices, new List<int>(), null, null)
        {
            for (int i = 0; i < mesh.NumTriangles; ++i)
            {
                MeshTriangle triangle = mesh.get_Triangle(i);
                for (int corner = 0; corner < 3; ++corner)
                {
                    Indices.Add((int)triangle.get_Index(corner));
                }
            }
        }

        // The normals are not kept: the model file takes them from the triangles' winding.
        public RevitMeshSIMD(Transform transform, IList<XYZ> points, IList<int> indices, IList<XYZ> normals, IList<UV> uvs)
        {
            foreach (XYZ point in points)
            {
                Points.Add(transform.OfPoint(point));
            }
            foreach (int index in indices)
            {
                Indices.Add(index);
            }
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
