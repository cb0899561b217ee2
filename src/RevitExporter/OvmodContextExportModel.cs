/*
 * Gathers each element's meshes, grouped by material, while the model is walked element by
 * element, and at Finish writes them with their materials and textures as one COLLADA 1.4.1
 * document. OnElementBegin decides per element whether to descend into its geometry, skip it, or
 * hand it to solid or decal export. Meshes then arrive through AddCurrentMesh under the current
 * material, and OnElementEnd turns an element that got any into an ElementNode with a fresh id and
 * its workset index. GetWorkset must have filled the workset tables before elements end and before
 * the file is written. Nodes accumulate over both passes, and the file is written once, by the
 * last pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Autodesk.Revit.DB;

namespace RevitExporter
{
    // The elements the walk exports, and the model file written from them at Finish (COLLADA 1.4.1).
    partial class OvmodContextExport
    {
        // An exported element: its meshes per material UID, under a workset (an index into worksetNames, or -1).
        class ElementNode
        {
            /// <summary>
            /// Numbered from 1 by lastNodeId; the same number keys the element's properties in
            /// m_eleProperty and names its COLLADA node, such as "node3".
            /// </summary>
            public uint Id;
            public string Name;
            public int Workset;
            public Dictionary<ulong, IList<IRevitMesh>> Meshes;
        }

        static readonly XNamespace Collada = "http://www.collada.org/2005/11/COLLADASchema";

        // Kept across the main and the solids pass: the file holds the elements of both.
        private List<ElementNode> elementNodes = new List<ElementNode>();
        /// <summary>
        /// Pre-incremented and never reset, so node ids start at 1 and stay unique across both
        /// passes.
        /// </summary>
        private uint lastNodeId = 0;
        /// <summary>
        /// Null until GetWorkset runs; WriteModel builds the workset nodes from it, so GetWorkset
        /// has to come first.
        /// </summary>
        private List<string> worksetNames = null;

        // Cancel was pressed: the file is not written, and no pass follows.
        public bool m_bCanceled = false;

        /// <summary>
        /// Gives each user workset its position in worksetNames, e.g. Shell 0 and Interior 1;
        /// dicWorksets maps the WorksetId to that position, which OnElementEnd stores and
        /// WriteModel uses to pick the "workset0" or "workset1" node. Both tables are rebuilt on
        /// each call, and it always returns true.
        /// </summary>
        bool GetWorkset()
        {
            dicWorksets = new Dictionary<WorksetId, Int32>();
            worksetNames = new List<string>();
            foreach (Workset workset in new FilteredWorksetCollector(mainDocument).OfKind(WorksetKind.UserWorkset))
            {
                dicWorksets.Add(workset.Id, worksetNames.Count);
                worksetNames.Add(workset.Name);
            }
            return true;
        }

        public virtual RenderNodeAction OnElementBegin(ElementId elementId)
        {
            // Counts every element begun, including those skipped below.
            ++Module1.nElementsBegun;
            // Looked up in the document on top of documentStack; an id it does not know gives
            // null, and such an element is skipped in the solids pass and, in the main pass,
            // proceeds but never becomes a node.
            m_Element = documentStack.Peek().GetElement(elementId);
            // A fresh map for each element, so an element that receives no mesh is dropped in
            // OnElementEnd.
            m_CurElementMesh = new Dictionary<ulong, IList<IRevitMesh>>();
            if (m_Element != null)
            {
                // This check comes before the structural one, so skipped interior elements are
                // neither counted in nSolids nor left to the solids pass.
                if (exportingOptions.SkipInteriorDetails && IsElementInInteriorCategory(m_Element))
                {
                    return RenderNodeAction.Skip;
                }
                // Kept in a field for the meshes this element goes on to produce.
                isElementDoubleSided = IsElementInDoubleSidedCategory(m_Element);
                bool isStructural = IsElementStructural(m_Element);
                // The solids pass visits structural elements, and links for the structural elements inside them.
                if (IsSolidsPass)
                {
                    if (isStructural)
                    {
                        nSolids++;
                        // With OptimizeSolids the element is exported whole by ExportSolids and
                        // its geometry is not walked; without it, Proceed lets the walk mesh it
                        // like any other element.
                        if (exportingOptions.OptimizeSolids)
                        {
                            hasGeometry = true;
                            ExportSolids(m_Element);
                            return RenderNodeAction.Skip;
                        }
                        return RenderNodeAction.Proceed;
                    }
                    return IsElementLink(m_Element) ? RenderNodeAction.Proceed : RenderNodeAction.Skip;
                }
                // In the main pass structural elements are only counted, and HasSolids records
                // that a solids pass is needed.
                if (isStructural)
                {
                    nSolids++;
                    HasSolids = true;
                    return RenderNodeAction.Skip;
                }
                // A decal is never walked as geometry; ExportDecal is skipped when its integer id
                // is already in exportedDecals.
                if (IsElementDecal(m_Element))
                {
                    if (!exportedDecals.Contains(elementId.IntegerValue))
                    {
                        ExportDecal(m_Element);
                    }
                    return RenderNodeAction.Skip;
                }
            }
            return IsSolidsPass ? RenderNodeAction.Skip : RenderNodeAction.Proceed;
        }

        // An element that produced meshes becomes a node of the model.
        public virtual void OnElementEnd(ElementId elementId)
        {
            // No node for an element that was not found, has already ended, or received no mesh.
            if (null == m_Element || 0 == m_CurElementMesh.Count)
            {
                return;
            }
            int workset;
            // An element whose WorksetId is not a user workset gets -1 and is written directly
            // under the scene.
            if (!dicWorksets.TryGetValue(m_Element.WorksetId, out workset))
            {
                workset = -1;
            }
            ElementNode node = new ElementNode { Id = ++lastNodeId, Name = GetElementFamilyName(m_Element), Workset = workset, Meshes = m_CurElementMesh };
            // WriteModel reads m_eleProperty[node.Id] for every node, so each node's properties
            // are recorded here under the same id.
            GetElementProperty(m_Element, node.Id);
            elementNodes.Add(node);
            // Taken once: a link ends after its elements, and adds no node of its own.
            m_Element = null;
        }

        // Adds a mesh to the current element's list for the current material.
        private void AddCurrentMesh(IRevitMesh mesh)
        {
            SelectCurrentPolymeshList(currentMaterialUID);
            m_CurPolymeshList.Add(mesh);
        }

        public virtual void Finish()
        {
            // The dialog is built on its own thread, which may not have got to it yet.
            while (null == dlgProgress)
            {
                Thread.Sleep(10);
            }
            // Cancel is read before the dialog is finished; setting dlgProgress to null makes the
            // next Finish wait for its own dialog.
            m_bCanceled = dlgProgress.m_bCancel;
            dlgProgress.Finish();
            dlgProgress = null;

            // A main pass that left structural elements to the solids pass leaves the file to it too.
            if (m_bCanceled || (HasSolids && !IsSolidsPass))
            {
                return;
            }
            // WriteModel writes each ColorTexture.strPath as it stands, so textures are collected
            // and their paths adjusted before it runs.
            List<MaterialInfo> usedMaterials = materialManager.UsedMaterials;
            CollectTextures(usedMaterials);
            MakeTexturePathsRelative(usedMaterials);
            WriteModel(usedMaterials);
        }

        /// <summary>
        /// XElement skips null content and adds the members of arrays and lists one by one, which
        /// WriteModel relies on for optional parts such as sampler, images and the uv source.
        /// </summary>
        private static XElement Node(string name, params object[] content)
        {
            return new XElement(Collada + name, content);
        }

        /// <summary>
        /// Invariant culture keeps the decimal point a dot whatever the machine's locale, as the
        /// XML number lists require.
        /// </summary>
        private static string Numbers(IEnumerable<double> values)
        {
            return string.Join(" ", values.Select(value => value.ToString(CultureInfo.InvariantCulture)));
        }

        private void WriteModel(List<MaterialInfo> usedMaterials)
        {
            XElement images = Node("library_images");
            XElement effects = Node("library_effects");
            XElement materials = Node("library_materials");
            XElement geometries = Node("library_geometries");
            XElement scene = Node("visual_scene", new XAttribute("id", "scene"));

            for (int i = 0; i < usedMaterials.Count; ++i)
            {
                MaterialInfo material = usedMaterials[i];
                // Material ids follow the order of usedMaterials, and the geometry bindings below
                // find them again with IndexOf.
                string id = "material" + i;
                // Colour bytes are scaled to 0 to 1, e.g. 180 becomes 180/255, about 0.706.
                XElement diffuse = Node("color", Numbers(new[] { material.Color.Red / 255.0, material.Color.Green / 255.0, material.Color.Blue / 255.0, 1 }));
                XElement[] sampler = null;
                if (material.ColorTexture.strPath != "")
                {
                    // m_Texture keeps one image per texture index, so materials sharing a texture
                    // share one image entry.
                    uint image = GetTextureIdIndex(material.ColorTexture.idTexture);
                    if (!m_Texture.ContainsKey(image))
                    {
                        m_Texture.Add(image, material.ColorTexture.strPath);
                        // Backslashes become forward slashes for the URI in init_from.
                        images.Add(Node("image", new XAttribute("id", "image" + image), Node("init_from", material.ColorTexture.strPath.Replace('\\', '/'))));
                    }
                    // The texture chain runs from the image to a surface newparam that reads it,
                    // then to a sampler2D over the surface; the diffuse colour is replaced by a
                    // texture reading that sampler with the UVSET0 coordinates.
                    sampler = new[]
                    {
                        Node("newparam", new XAttribute("sid", id + "-surface"), Node("surface", new XAttribute("type", "2D"), Node("init_from", "image" + image))),
                        Node("newparam", new XAttribute("sid", id + "-sampler"), Node("sampler2D", Node("source", id + "-surface"))),
                    };
                    diffuse = Node("texture", new XAttribute("texture", id + "-sampler"), new XAttribute("texcoord", "UVSET0"));
                }
                effects.Add(Node("effect", new XAttribute("id", id + "-effect"), Node("profile_COMMON", sampler,
                    Node("technique", new XAttribute("sid", "common"), Node("lambert", Node("diffuse", diffuse),
                        Node("transparency", Node("float", Numbers(new[] { 1 - material.Transparency }))))))));
                materials.Add(Node("material", new XAttribute("id", id), new XAttribute("name", material.Name), Node("instance_effect", new XAttribute("url", "#" + id + "-effect"))));
            }

            // One top-level node per user workset, in worksetNames order, so an ElementNode's
            // Workset index picks its parent; worksets without elements are still written.
            List<XElement> worksetNodes = worksetNames.Select((name, index) => Node("node", new XAttribute("id", "workset" + index), new XAttribute("name", name))).ToList();
            scene.Add(worksetNodes);
            foreach (ElementNode node in elementNodes)
            {
                XElement element = Node("node", new XAttribute("id", "node" + node.Id), new XAttribute("name", node.Name));
                foreach (KeyValuePair<ulong, IList<IRevitMesh>> meshes in node.Meshes)
                {
                    string material = "material" + usedMaterials.IndexOf(materialManager.GetMaterial(meshes.Key));
                    // Each mesh list adds one instance_geometry to the node, so the child count
                    // numbers its geometries: node3-geometry0, node3-geometry1 and so on.
                    string geometry = "node" + node.Id + "-geometry" + element.Elements().Count();
                    geometries.Add(Geometry(geometry, material, meshes.Value));
                    element.Add(Node("instance_geometry", new XAttribute("url", "#" + geometry), Node("bind_material", Node("technique_common",
                        Node("instance_material", new XAttribute("symbol", material), new XAttribute("target", "#" + material))))));
                }
                // The properties are added after all geometry instances, so they do not disturb
                // the child count used for the geometry ids.
                element.Add(Node("extra", Node("technique", new XAttribute("profile", "RevitExporter"), Node("properties", m_eleProperty[node.Id]))));
                (node.Workset < 0 ? scene : worksetNodes[node.Workset]).Add(element);
            }

            // One UTC time in the sortable "s" format serves as both created and modified.
            string now = DateTime.UtcNow.ToString("s");
            // Coordinates are written unchanged in Revit's feet, hence meter 0.3048 and Z up;
            // library_images is left out when no material has a texture, and the file at FilePath
            // is overwritten.
            new XDocument(Node("COLLADA", new XAttribute("version", "1.4.1"),
                Node("asset", Node("created", now), Node("modified", now), Node("unit", new XAttribute("name", "foot"), new XAttribute("meter", "0.3048")), Node("up_axis", "Z_UP")),
                images.HasElements ? images : null, effects, materials, geometries,
                Node("library_visual_scenes", scene),
                Node("scene", Node("instance_visual_scene", new XAttribute("url", "#scene"))))).Save(exportingOptions.FilePath);
        }

        // One material's meshes of an element: world positions, uvs where every mesh has them, and triangles;
        // a double-sided mesh gets each triangle a second time, reversed.
        private static XElement Geometry(string id, string material, IList<IRevitMesh> meshes)
        {
            // UVs are written only if every mesh has one per point, since the single uv source
            // must line up with the combined positions; otherwise the geometry has no TEXCOORD
            // input at all.
            bool hasUVs = meshes.All(mesh => mesh.UVs.Count == mesh.Points.Count);
            List<int> triangles = new List<int>();
            // Each mesh indexes its own points, and offset shifts them into the combined list:
            // after a first mesh of 4 points, the second mesh's index 0 becomes 4.
            int offset = 0;
            foreach (IRevitMesh mesh in meshes)
            {
                // The condition i + 2 < Count drops a trailing incomplete triangle.
                for (int i = 0; i + 2 < mesh.Indices.Count; i += 3)
                {
                    triangles.AddRange(new[] { mesh.Indices[i], mesh.Indices[i + 1], mesh.Indices[i + 2] }.Select(index => index + offset));
                    if (mesh.IsDoubleSided)
                    {
                        // Swapping the second and third index reverses the winding, so the copy
                        // faces the other way; a two-triangle quad then gives a count of 4.
                        triangles.AddRange(new[] { mesh.Indices[i], mesh.Indices[i + 2], mesh.Indices[i + 1] }.Select(index => index + offset));
                    }
                }
                offset += mesh.Points.Count;
            }
            List<XYZ> points = meshes.SelectMany(mesh => mesh.Points).ToList();
            // Both inputs use offset 0: one index per vertex serves position and uv alike, so p
            // lists each index once.
            return Node("geometry", new XAttribute("id", id), Node("mesh",
                Source(id + "-positions", points.SelectMany(p => new[] { p.X, p.Y, p.Z }), points.Count, "X", "Y", "Z"),
                hasUVs ? Source(id + "-uvs", meshes.SelectMany(mesh => mesh.UVs).SelectMany(uv => new[] { uv.U, uv.V }), points.Count, "S", "T") : null,
                Node("vertices", new XAttribute("id", id + "-vertices"), Node("input", new XAttribute("semantic", "POSITION"), new XAttribute("source", "#" + id + "-positions"))),
                Node("triangles", new XAttribute("material", material), new XAttribute("count", triangles.Count / 3),
                    Node("input", new XAttribute("semantic", "VERTEX"), new XAttribute("source", "#" + id + "-vertices"), new XAttribute("offset", 0)),
                    hasUVs ? Node("input", new XAttribute("semantic", "TEXCOORD"), new XAttribute("source", "#" + id + "-uvs"), new XAttribute("offset", 0), new XAttribute("set", 0)) : null,
                    Node("p", string.Join(" ", triangles)))));
        }

        /// <summary>
        /// float_array holds count times stride values and the accessor reads them stride at a
        /// time, e.g. 8 points with X, Y, Z give 24 floats, count 8, stride 3; values must supply
        /// exactly that many.
        /// </summary>
        private static XElement Source(string id, IEnumerable<double> values, int count, params string[] names)
        {
            return Node("source", new XAttribute("id", id),
                Node("float_array", new XAttribute("id", id + "-array"), new XAttribute("count", count * names.Length), Numbers(values)),
                Node("technique_common", Node("accessor", new XAttribute("source", "#" + id + "-array"), new XAttribute("count", count), new XAttribute("stride", names.Length),
                    names.Select(name => Node("param", new XAttribute("name", name), new XAttribute("type", "float"))))));
        }
    }
}
