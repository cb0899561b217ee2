// A plain stand-in of the Revit API's custom export, not Autodesk's code. CustomExporter walks a document as
// Revit orders its calls: Start (false ends the walk); OnViewBegin; each element with geometry in id order,
// IsCanceled before each (true stops the walk), OnElementBegin, on Proceed its output (a family instance inside
// OnInstanceBegin/OnInstanceEnd, a link inside OnLinkBegin/OnLinkEnd walking the linked document, each face as
// OnMaterial then OnPolymesh), OnElementEnd for every element; OnViewEnd; Finish, which always runs.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB
{
    public enum RenderNodeAction { Proceed, Skip }

    /// <summary>
    /// This stub's walk never calls OnFaceBegin, OnFaceEnd, OnRPC or OnLight, whereas Revit calls
    /// OnRPC and OnLight for RPC content and light sources.
    /// </summary>
    public interface IExportContext
    {
        bool Start();
        void Finish();
        bool IsCanceled();
        RenderNodeAction OnViewBegin(ViewNode node);
        void OnViewEnd(ElementId elementId);
        RenderNodeAction OnElementBegin(ElementId elementId);
        void OnElementEnd(ElementId elementId);
        RenderNodeAction OnInstanceBegin(InstanceNode node);
        void OnInstanceEnd(InstanceNode node);
        RenderNodeAction OnLinkBegin(LinkNode node);
        void OnLinkEnd(LinkNode node);
        RenderNodeAction OnFaceBegin(FaceNode node);
        void OnFaceEnd(FaceNode node);
        void OnRPC(RPCNode node);
        void OnLight(LightNode node);
        void OnMaterial(MaterialNode node);
        void OnPolymesh(PolymeshTopology node);
    }

    public class ViewNode
    {
        public int LevelOfDetail { get; set; } = -1;
    }

    public class SymbolGeometryId
    {
        internal SymbolGeometryId(ElementId symbolId) { SymbolId = symbolId; }

        public ElementId SymbolId { get; }
    }

    public class InstanceNode
    {
        readonly GeometryInstance instance;

        internal InstanceNode(GeometryInstance instance) { this.instance = instance; }

        public SymbolGeometryId GetSymbolGeometryId() => new SymbolGeometryId(instance.Symbol.Id);
        public Transform GetTransform() => instance.Transform;
    }

    public class LinkNode
    {
        readonly RevitLinkInstance link;

        internal LinkNode(RevitLinkInstance link) { this.link = link; }

        public Document GetDocument() => link.GetLinkDocument();
        public Transform GetTransform() => link.GetTransform();
    }

    public class FaceNode { }
    public class RPCNode { }
    public class LightNode { }

    /// <summary>The material of the faces that follow: the document's Material, or Revit's grey default without one.</summary>
    public class MaterialNode
    {
        readonly Asset appearance;

        internal MaterialNode(Document document, ElementId materialId)
        {
            MaterialId = materialId;
            Material material = document.GetElement(materialId) as Material;
            Color = material?.Color ?? new Color(128, 128, 128);
            Transparency = (material?.Transparency ?? 0) / 100.0;
            appearance = material == null ? null
                : (document.GetElement(material.AppearanceAssetId) as AppearanceAssetElement)?.GetRenderingAsset();
        }

        public ElementId MaterialId { get; }
        public Color Color { get; }
        public double Transparency { get; }

        public Asset GetAppearance() => appearance;
    }

    public class PolymeshFacet
    {
        internal PolymeshFacet(int v1, int v2, int v3) { V1 = v1; V2 = v2; V3 = v3; }

        public int V1 { get; }
        public int V2 { get; }
        public int V3 { get; }
    }

    /// <summary>A face's triangles in the coordinates of the instance or link being walked.</summary>
    public class PolymeshTopology
    {
        readonly Face face;

        internal PolymeshTopology(Face face) { this.face = face; }

        public int NumberOfPoints => face.Points.Count;
        public int NumberOfFacets => face.Triangles.Count / 3;
        public int NumberOfUVs => face.UVs.Count;

        public IList<XYZ> GetPoints() => face.Points;
        public IList<UV> GetUVs() => face.UVs;

        public IList<PolymeshFacet> GetFacets() =>
            Enumerable.Range(0, NumberOfFacets)
                .Select(i => new PolymeshFacet(face.Triangles[3 * i], face.Triangles[3 * i + 1], face.Triangles[3 * i + 2])).ToList();
    }

    public class CustomExporter
    {
        readonly Document document;
        readonly IExportContext context;

        public CustomExporter(Document document, IExportContext context)
        {
            this.document = document;
            this.context = context;
        }

        /// <summary>
        /// The whole document is walked whatever the view shows, and the view only supplies the id
        /// given to OnViewEnd, while Revit walks just what the given 3D view displays.
        /// </summary>
        public void Export(View3D view)
        {
            if (context.Start() && context.OnViewBegin(new ViewNode()) == RenderNodeAction.Proceed)
            {
                WalkDocument(document);
                context.OnViewEnd(view.Id);
            }
            context.Finish();
        }

        // False once the context has cancelled the export.
        bool WalkDocument(Document walked)
        {
            foreach (Element element in walked.elements.Values.ToList())
            {
                RevitLinkInstance link = element as RevitLinkInstance;
                // A type's geometry is walked only through its instances.
                if ((element.Geometry.Count == 0 && link == null) || element is ElementType)
                    continue;
                if (context.IsCanceled())
                    return false;
                bool goOn = true;
                if (context.OnElementBegin(element.Id) == RenderNodeAction.Proceed)
                {
                    if (link != null)
                    {
                        LinkNode node = new LinkNode(link);
                        if (context.OnLinkBegin(node) == RenderNodeAction.Proceed)
                            goOn = WalkDocument(link.GetLinkDocument());
                        context.OnLinkEnd(node);
                    }
                    else
                    {
                        WalkGeometry(walked, element.Geometry);
                    }
                }
                context.OnElementEnd(element.Id);
                if (!goOn)
                    return false;
            }
            return true;
        }

        void WalkGeometry(Document walked, IEnumerable<GeometryObject> geometry)
        {
            foreach (GeometryObject geometryObject in geometry)
            {
                GeometryInstance instance = geometryObject as GeometryInstance;
                Solid solid = geometryObject as Solid;
                if (instance != null)
                {
                    InstanceNode node = new InstanceNode(instance);
                    if (context.OnInstanceBegin(node) == RenderNodeAction.Proceed)
                        WalkGeometry(walked, instance.GetSymbolGeometry());
                    context.OnInstanceEnd(node);
                }
                else if (solid != null)
                {
                    for (int i = 0; i < solid.Faces.Size; i++)
                    {
                        context.OnMaterial(new MaterialNode(walked, solid.Faces[i].MaterialElementId));
                        context.OnPolymesh(new PolymeshTopology(solid.Faces[i]));
                    }
                }
            }
        }
    }
}
