/*
 * Implements a Revit IExportContext that walks the model's render nodes and collects triangle
 * meshes, grouped under 64-bit material keys, along with per-element property text and texture
 * indices. Start pushes the main document and a project-location transform, opens a progress
 * dialog on its own thread, and hands its result to GetWorkset. Link and instance callbacks push
 * and pop matching entries on the document and transform stacks, so each mesh is built with
 * whatever transform is on top at that moment. OnMaterial picks the current material and the mesh
 * list that OnPolymesh appends to, so a material has to arrive before an element's polymeshes.
 * Solids and decals are read straight from element geometry and go through the same transform
 * stack and AddCurrentMesh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using Autodesk.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using System.Collections;
using System.Threading;



namespace RevitExporter
{
    partial class OvmodContextExport : IExportContext
    {
        /// <summary>
        /// Export settings passed to the constructor; read for the output file path, detail levels,
        /// Unicode path cleaning, insertion point and the null-value filter of the property text.
        /// </summary>
        OptionsExporter exportingOptions = null;

        /// <summary>
        /// Static, so it is shared by every instance; the constructor resets it to null so that a
        /// dialog left over from an earlier export cannot answer IsCanceled before the new dialog
        /// exists.
        /// </summary>
        static private MyFormProgress dlgProgress = null;

        /// <summary>
        /// Built in the constructor and used wherever element geometry is read directly (solids,
        /// decals), independent of the level of detail set on the view node.
        /// </summary>
        Options geometryOptions = null;

        // Forms the basis for the embedded texture Id.
        private Dictionary<uint, uint> m_TextureIndex = null;
        /// <summary>
        /// Last index handed out by GetTextureIdIndex, which pre-increments it, so the first index
        /// given is 1.
        /// </summary>
        private uint m_idTextureIndex = 0;

        private Document mainDocument = null;
        private bool m_bElementSkip = false;

        /// <summary>
        /// The top entry is the accumulated world transform; Start pushes the project-location
        /// transform as the base, and each link, instance and geometry instance pushes the top
        /// multiplied by its own transform and pops it again when it ends.
        /// </summary>
        Stack<Transform> transformationStack = new Stack<Transform>();
        /// <summary>
        /// The main document sits at the bottom and each link pushes its own document; element,
        /// material and type ids are always looked up in the top document.
        /// </summary>
        Stack<Document> documentStack = new Stack<Document>();
        /// <summary>
        /// Integer ids of decals already exported; the id is stored on its own, without the
        /// document key.
        /// </summary>
        HashSet<int> exportedDecals = new HashSet<int>();
        /// <summary>
        /// Cleared when an instance begins and set by OnPolymesh; OnInstanceEnd records the
        /// instance transform in modelNodes only if it is true.
        /// </summary>
        bool hasGeometry = false;
        int modelNodeId = 0;
        /// <summary>
        /// Keys start at 1 because OnInstanceEnd pre-increments modelNodeId; Start clears both.
        /// </summary>
        Dictionary<int, Transform> modelNodes = new Dictionary<int, Transform>();

        RevitMaterialManager materialManager = null;
        /// <summary>
        /// Holds the document hash in the upper 32 bits and zero below; ulong.MaxValue means no
        /// document is selected.
        /// </summary>
        ulong currentDocumentUID = ulong.MaxValue;
        /// <summary>
        /// Last material key chosen; it is compared with each new key so that consecutive faces or
        /// nodes sharing a material do not reselect it.
        /// </summary>
        ulong currentMaterialUID = ulong.MaxValue;
        /// <summary>
        /// Applies to meshes created after it is set; OnInstanceBegin turns it on for CAD link
        /// instances and OnInstanceEnd recomputes it from m_Element's category.
        /// </summary>
        bool isElementDoubleSided = false;

        Dictionary<ulong, IList<IRevitMesh>> materialIdToMeshes = new Dictionary<ulong, IList<IRevitMesh>>();

        // Counters for debugging.
        int nSolids = 0;
        /// <summary>
        /// OnInstanceEnd reads this element's category to restore the double-sided flag; while it
        /// is null the flag becomes false.
        /// </summary>
        Element m_Element = null;
        /// <summary>
        /// Running vertex total from polymeshes and triangulated solid faces; decal meshes are not
        /// counted.
        /// </summary>
        ulong nVertices = 0;

        // Current element mesh.
        Dictionary<ulong, IList<IRevitMesh>> m_CurElementMesh = null;
        /// <summary>
        /// The list OnPolymesh appends to, chosen from m_CurElementMesh by
        /// SelectCurrentPolymeshList.
        /// </summary>
        IList<IRevitMesh> m_CurPolymeshList = null;

        Dictionary<uint, string> m_Texture = null;

        /// <summary>
        /// Native model data pointer handed to the constructor and stored as given.
        /// </summary>
        unsafe private tagMapModelData* m_pModelData = null;

        /// <summary>
        /// Chooses which level of detail OnViewBegin assigns to the view node.
        /// </summary>
        public bool IsSolidsPass = false;
        public bool HasSolids = false;

        // Tracks element properties
        public Dictionary<uint, string> m_eleProperty = null;

        public Dictionary<WorksetId, Int32> dicWorksets = null;

        unsafe public tagDaeNode* m_pNodeFamily = null;

        unsafe public tagDaeNode* m_pCurElement = null;

        unsafe public tagDaeNode* m_pCurInstance = null;


        /// <summary>
        /// Builds the document part of every key by shifting the top document's hash into the upper
        /// 32 bits; for example, hash 0x12345678 gives 0x1234567800000000. The material key is
        /// reset as well, because the same material id in another document names a different
        /// material and has to be selected again.
        /// </summary>
        void SelectCurrentDocument()
        {
            currentDocumentUID = ulong.MaxValue;
            currentMaterialUID = ulong.MaxValue;
            // With an empty stack both keys stay at ulong.MaxValue.
            if (0 < documentStack.Count)
            {
                currentDocumentUID = ((ulong)documentStack.Peek().GetHashCode() << 32) & 0xffffffff00000000;
            }
        }

        // materialUID has to include documentUID in the top 32 bits
        void SelectCurrentMaterial(ulong materialUID)
        {
            currentMaterialUID = materialUID;
        }

        /// <summary>
        /// Combines the document key with the low 32 bits of the id; for example, document key
        /// 0x1234567800000000 and id 42 give 0x123456780000002A. Id -1 keeps 0xFFFFFFFF in its low
        /// half after the mask.
        /// </summary>
        ulong GetElementUID(ElementId eId)
        {
            ulong elementId = (ulong)eId.IntegerValue & 0x00000000ffffffff;
            return (currentDocumentUID | elementId);
        }

        // Modify texture file names to remove absolute path references.
        void MakeTexturePathsRelative(List<MaterialInfo> usedMaterials)
        {
            // Only colour texture paths are rewritten, and empty paths are left alone; a path such
            // as C:\maps\brick.png becomes "textures\" followed by the file name after CleanPath.
            // CollectTextures copies from these paths, so it needs them before this rewrite.
            for (int i = 0; i < usedMaterials.Count; ++i)
            {
                MaterialInfo mi = usedMaterials[i];
                if (mi.ColorTexture.strPath != "")
                {
                    mi.ColorTexture.strPath = ("textures\\" +
                       RevitMaterialManager.CleanPath(System.IO.Path.GetFileName(mi.ColorTexture.strPath),
                       exportingOptions.UnicodeSupport));
                }
            }
        }

        /// <summary>
        /// Copies each distinct, non-empty colour texture into a textures folder beside the output
        /// file.
        /// </summary>
        void CollectTextures(List<MaterialInfo> usedMaterials)
        {
            Dictionary<String, int> myDict = new Dictionary<String, int>();
            // The folder is created on the first loop pass only, so it is made whenever the list
            // is non-empty, even if no material has a texture; a failure is shown and the loop
            // goes on.
            bool bCreateDir = true;

            for (int ii = 0; ii < usedMaterials.Count; ++ii)
            {
                String strKey = usedMaterials[ii].ColorTexture.strPath;
                String dirPath = System.IO.Path.GetDirectoryName(exportingOptions.FilePath) + "\\textures";

                if (bCreateDir)
                {
                    bCreateDir = false;
                    try
                    {
                        System.IO.Directory.CreateDirectory(dirPath);
                    }
                    catch (System.Exception e)
                    {
                        MyException.ShowException(e);
                    }
                }

                // The dictionary removes duplicate source paths; the index stored as its value is
                // not read here.
                if ((!myDict.ContainsKey(strKey)) && (strKey != ""))
                {
                    myDict.Add(usedMaterials[ii].ColorTexture.strPath, ii); // Probably has to be the index in the export list at some point.

                    if (strKey != "")
                    {
                        String dstDir = dirPath + "\\" + RevitMaterialManager.CleanPath(System.IO.Path.GetFileName(strKey), exportingOptions.UnicodeSupport);

                        // An existing destination file is never overwritten, so when two sources
                        // share a cleaned file name, the first copy stays. A failed copy is shown
                        // and the loop continues.
                        if (!System.IO.File.Exists(dstDir))
                        {
                            try
                            {
                                System.IO.File.Copy(strKey, dstDir);
                            }
                            catch (System.Exception e)
                            {
                                MyException.ShowException(e);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A zero insertionPoint picks the non-shared base point and any other value picks the
        /// shared one; each matching base point overwrites ret, so the last match wins. The result
        /// is ret's inverse composed with the active project position; for example, a base point at
        /// east-west 10 with the project position also at east-west 10 and both angles 0 gives the
        /// identity.
        /// </summary>
        private Transform GetProjectLocationTransform(int insertionPoint)
        {
            Transform ret = Transform.Identity;
            IEnumerator basePointEnumerator = (new FilteredElementCollector(mainDocument)).OfClass(typeof(BasePoint)).GetEnumerator();
            while (basePointEnumerator.MoveNext())
            {
                try
                {
                    BasePoint pb = basePointEnumerator.Current as BasePoint;

                    if (null != pb)
                    {
                        if (pb.IsShared == (insertionPoint != 0))
                        {
                            double angle = 0;
                            Parameter angleParameter = pb.get_Parameter(BuiltInParameter.BASEPOINT_ANGLETON_PARAM);
                            if (angleParameter != null)
                            {
                                angle = angleParameter.AsDouble();
                            }
                            // The base point angle is negated before it is built into the
                            // transform.
                            ret = GetTransformFromLocation(pb.get_Parameter(BuiltInParameter.BASEPOINT_EASTWEST_PARAM).AsDouble(), pb.get_Parameter(BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM).AsDouble(), pb.get_Parameter(BuiltInParameter.BASEPOINT_ELEVATION_PARAM).AsDouble(), 0 - angle);
                        }
                    }
                }

                catch (System.Exception e)
                {
                    MyException.ShowException(e);
                }
            }


            // Without an active project location, the base point transform is returned as is, not
            // inverted.
            if (null == mainDocument.ActiveProjectLocation)
            {
                return ret;
            }

            ProjectPosition projectPosition = MultiVerFunc.GetProjectPosition(mainDocument);
            double currentAngle = projectPosition.Angle;
            double currentElevation = projectPosition.Elevation;
            double currentNS = projectPosition.NorthSouth;
            double currentEW = projectPosition.EastWest;

            Transform tRotate = Transform.CreateRotation(XYZ.BasisZ, currentAngle);
            Transform tTranslate = Transform.CreateTranslation(new XYZ(currentEW, currentNS, currentElevation));

            // Translation after rotation: a point p maps to R·p + t.
            Transform tTransform = tTranslate * tRotate;

            return ret.Inverse * tTransform;
        }

        /// <summary>
        /// Rotates about the Z axis through the origin by northAngle, then translates by the three
        /// offsets; tTranslate * tRotate applies the rotation first.
        /// </summary>
        private Transform GetTransformFromLocation(
          double eastWest,
          double northSouth,
          double elevation,
          double northAngle)
        {
            Transform tRotate = Transform.CreateRotation(XYZ.BasisZ, northAngle);
            Transform tTranslate = Transform.CreateTranslation(new XYZ(eastWest, northSouth, elevation));
            Transform tTransform = tTranslate * tRotate;
            return tTransform;
        }

        /// <summary>
        /// Reads the element's geometry with geometryOptions and passes each top-level object to
        /// the recursive walk below.
        /// </summary>
        private void ExportSolids(Element element)
        {
            GeometryElement e = element.get_Geometry(geometryOptions);
            foreach (GeometryObject geometryObject in e)
            {
                ExportGeometryObject(geometryObject);
            }
        }

        /// <summary>
        /// Only visible objects are handled; objects whose graphics style name contains "Light
        /// Source" are dropped, and anything that is neither a geometry instance nor a solid is
        /// ignored.
        /// </summary>
        private void ExportGeometryObject(GeometryObject geometryObject)
        {
            if (geometryObject != null && geometryObject.Visibility == Visibility.Visible)
            {
                // The graphics style is looked up in the document on top of the stack, which is
                // the linked document while inside a link.
                GraphicsStyle gs = (GraphicsStyle)documentStack.Peek().GetElement(geometryObject.GraphicsStyleId);
                if (gs != null && gs.Name.Contains("Light Source"))
                {
                    // ignore light sources
                }
                else
                {
                    GeometryInstance geometryInstance = geometryObject as GeometryInstance;
                    if (geometryInstance != null)
                    {
                        // Pushing the product puts nested symbol geometry into world coordinates,
                        // and popping after the children gives sibling objects the parent
                        // transform back.
                        transformationStack.Push(transformationStack.Peek().Multiply(geometryInstance.Transform));
                        GeometryElement transformedGeometry = geometryInstance.GetSymbolGeometry();
                        if (transformedGeometry != null)
                        {
                            foreach (GeometryObject transformedObject in transformedGeometry)
                            {
                                ExportGeometryObject(transformedObject);
                            }
                        }
                        transformationStack.Pop();
                    }
                    else
                    {
                        Solid solid = geometryObject as Solid;
                        if (solid != null)
                        {
                            ExportSolid(solid);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each face is triangulated and stored as a separate mesh, so a solid with six faces adds
        /// six meshes.
        /// </summary>
        private void ExportSolid(Solid solid)
        {
            FaceArray fa = solid.Faces;

            for (int j = 0; j < fa.Size; ++j)
            {
                Face f = fa[j];
                if (f == null)
                    continue;

                // Face.Triangulate takes a detail value between 0 and 1; this factor scales the
                // export's LevelOfDetail by the divider.
                double factor = exportingOptions.LevelOfDetail / OptionsGlobal.ManualTessellatorDivider;
                Mesh mesh = f.Triangulate(factor);
                if (mesh == null || mesh.Visibility == Visibility.Invalid)
                    continue;

                // The face material key is combined with the current document key, and the manager
                // is asked again only when the key changes; the value SelectMaterial returns
                // becomes the current key.
                ulong materialUID = GetElementUID(f.MaterialElementId);
                if (currentMaterialUID != materialUID)
                {
                    currentMaterialUID = materialManager.SelectMaterial(materialUID, f, documentStack.Peek());
                }
                // The mesh is built with the top transform; this path does not set hasGeometry and
                // hands the mesh to AddCurrentMesh.
                IRevitMesh polyMesh = new RevitMeshSIMD(transformationStack.Peek(), mesh);


                polyMesh.SetDoubleSided(isElementDoubleSided);
                nVertices += (ulong)polyMesh.GetVerticesCount();
                AddCurrentMesh(polyMesh);
            }
        }

        // detect decals
        private bool IsElementDecal(Element element)
        {
            // Compares the type's family name with the decal name for Revit's interface language;
            // an element whose type id does not resolve to an ElementType is not a decal.
            ElementId elementTypeId = element.GetTypeId();
            ElementType elementType = documentStack.Peek().GetElement(elementTypeId) as ElementType;
            if (elementType != null && elementType.FamilyName == GetLocalizedDecalName(CsAddpanel.m_application.ControlledApplication.Language))
            {
                return true;
            }
            return false;
        }

        /// <summary>Provides a mechanism to distinguish straight decals 
        /// from curved decals</summary>
        /// <param name="element"> can be of type GenericModel</param>
        /// <returns>bool true if element is curved</returns>
        private bool IsDecalCurved(Element element)
        {
            // Counts objects whose runtime type name is Arc: exactly two means curved, while zero,
            // one or three or more mean flat. Any exception is shown and the decal is then treated
            // as flat.
            try
            {
                GeometryElement geometryElement = element.get_Geometry(geometryOptions);
                if (geometryElement == null) return false;
                int arcCount = 0;
                foreach (GeometryObject obj in geometryElement)
                {
                    if (obj.GetType().Name == "Arc")
                    {
                        arcCount++;
                    }
                }

                if (arcCount == 2) return true;
                return false;
            }
            catch (Exception e)
            {
                MyException.ShowException(e);
            }
            return false;
        }

        private void ExportDecal(Element element)
        {
            if (IsDecalCurved(element))
            {
                ExportDecalCurved(element);
            }
            else
            {
                ExportDecalFlat(element);
            }
        }

        /// <summary>
        /// Records the decal id and selects a material from the decal element itself rather than
        /// from a face.
        /// </summary>
        private void ExportDecalFlat(Element decalElement)
        {
            exportedDecals.Add(decalElement.Id.IntegerValue);
            currentMaterialUID = materialManager.SelectMaterial(decalElement);
            Transform tr = transformationStack.Peek();
            GeometryElement e = decalElement.get_Geometry(geometryOptions);
            List<XYZ> points = new List<XYZ>(4);
            // Collects the origin (start point) of each Line in geometry order; the four edges of
            // a rectangle give its four corners.
            foreach (GeometryObject obj in e)
            {
                if (obj.GetType().Name == "Line")
                {
                    Line line = obj as Line;
                    if (line != null)
                    {
                        points.Add(line.Origin);
                    }
                }
            }

            // Two triangles, (0,2,1) and (0,3,2), cover the quad; at least four points are needed.
            List<int> indices = new List<int>(6);
            indices.Add(0);
            indices.Add(2);
            indices.Add(1);
            indices.Add(0);
            indices.Add(3);
            indices.Add(2);

            // Corner UVs by point order: 0→(0,1), 1→(1,1), 2→(1,0), 3→(0,0), so the image is
            // spread over the quad in the order the lines appear.
            List<UV> uvList = new List<UV>(4);
            uvList.Add(new UV(0, 1));
            uvList.Add(new UV(1, 1));
            uvList.Add(new UV(1, 0));
            uvList.Add(new UV(0, 0));

            IRevitMesh polyMesh = new RevitMeshSIMD(tr, points, indices, null, uvList);
            // Decals are always double sided, so they show from both sides.
            polyMesh.SetDoubleSided(true);
            AddCurrentMesh(polyMesh);
        }

        private void ExportDecalCurved(Element decalElement)
        {
            exportedDecals.Add(decalElement.Id.IntegerValue);
            currentMaterialUID = materialManager.SelectMaterial(decalElement);
            Transform tr = transformationStack.Peek();
            GeometryElement geometryElement = decalElement.get_Geometry(geometryOptions);

            //get the arcs
            Arc arc1 = null, arc2 = null;
            // append_outside flips for every arc met after the first geometry object; for [Arc,
            // Arc] it ends false, and for [Line, Arc, Arc] it ends true.
            bool append_outside = true;
            bool first = true;
            foreach (GeometryObject obj in geometryElement)
            {
                if (obj.GetType().Name == "Arc")
                {
                    if (!first)
                    {
                        append_outside = !append_outside;
                    }
                    // The first arc goes to arc1 and any later arc overwrites arc2; with the two
                    // arcs IsDecalCurved requires, each gets one.
                    if (arc1 == null)
                    {
                        arc1 = obj as Arc;
                    }
                    else
                    {
                        arc2 = obj as Arc;
                    }
                }
                first = false;
            }

            IList<XYZ> vectors1 = arc1.Tessellate();
            IList<XYZ> vectors2 = arc2.Tessellate();
            int n = vectors1.Count;
            int m = vectors2.Count;
            int nvectors = m + n;
            // A strip between the arcs has n-1 quads of two triangles each, so 6·(n-1) indices.
            int nindices = 6 * (n - 1);

            List<XYZ> points = new List<XYZ>(nvectors);
            List<UV> uvList = new List<UV>(nvectors);

            // Along arc1, u runs from 1 down to 0 at v = 1, or v runs from 1 down to 0 at u = 0;
            // with n = 5 the step is 0.25, giving 1, 0.75, 0.5, 0.25, 0.
            double factor = 1.0 / (n - 1);
            for (int i = 0; i < n; i++)
            {
                points.Add(vectors1[i]);
                if (append_outside)
                {
                    uvList.Add(new UV(1 - i * factor, 1));
                }
                else
                {
                    uvList.Add(new UV(0, 1 - i * factor));
                }
            }
            // Along arc2 the coordinate runs upward from 0 to 1, the opposite direction to arc1,
            // which matches k walking backwards below.
            factor = 1.0 / (m - 1);
            for (int i = 0; i < m; i++)
            {
                points.Add(vectors2[i]);
                if (append_outside)
                {
                    uvList.Add(new UV(i * factor, 0));
                }
                else
                {
                    uvList.Add(new UV(1, i * factor));
                }
            }

            List<int> indices = new List<int>(nindices);
            // j walks arc1 forward and k walks arc2 backward from index 2n-1, which is arc2's last
            // point only when m equals n. For n = m = 3, points 0–2 lie on arc1 and 3–5 on arc2,
            // giving triangles (0,1,5), (1,4,5), (1,2,4) and (2,3,4).
            int j = 0;
            int k = 2 * n - 1;
            while (j < (n - 1))
            {
                indices.Add(j);
                indices.Add(j + 1);
                indices.Add(k);

                indices.Add(j + 1);
                indices.Add(k - 1);
                indices.Add(k);
                j++;
                k--;
            }

            IRevitMesh polyMesh = new RevitMeshSIMD(tr, points, indices, null, uvList);
            // Curved decals, like flat ones, are double sided.
            polyMesh.SetDoubleSided(true);
            AddCurrentMesh(polyMesh);
        }

        // detect special categories
        private bool IsElementStructural(Element element)
        {
            // Tests only the element's own category id, not its parents; an element without a
            // category is not structural.
            Category category = element.Category;
            if (category != null)
            {
                int id = category.Id.IntegerValue;
                if (id.Equals((int)BuiltInCategory.OST_StructuralFraming) ||
                    id.Equals(-2000175) ||
                    id.Equals(-2000017) ||
                    id.Equals(-2000018) ||
                    id.Equals(-2000019) ||
                    id.Equals(-2000020) ||
                    id.Equals((int)BuiltInCategory.OST_StairsRailing))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Both ids here are also in the structural list, so every railing element is also
        /// structural.
        /// </summary>
        private bool IsElementRailings(Element element)
        {
            Category category = element.Category;
            if (category != null)
            {
                int id = category.Id.IntegerValue;
                if (id.Equals(-2000175) ||
                    id.Equals((int)BuiltInCategory.OST_StairsRailing))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True for elements in the Revit link category; elements without a category return false.
        /// </summary>
        private bool IsElementLink(Element element)
        {
            Category category = element.Category;
            if (category != null)
            {
                int id = category.Id.IntegerValue;
                if (id.Equals((int)BuiltInCategory.OST_RvtLinks))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Compares the element's own category id with the listed interior categories; unlike the
        /// double-sided test, it does not climb to the root category.
        /// </summary>
        private bool IsElementInInteriorCategory(Element element)
        {
            Category category = element.Category;
            if (category != null)
            {
                int id = category.Id.IntegerValue;
                if (id.Equals((int)BuiltInCategory.OST_Furniture) ||
                    id.Equals((int)BuiltInCategory.OST_Casework) ||
                    id.Equals((int)BuiltInCategory.OST_ElectricalEquipment) ||
                    id.Equals((int)BuiltInCategory.OST_ElectricalFixtures) ||
                    id.Equals((int)BuiltInCategory.OST_FurnitureSystems) ||
                    id.Equals((int)BuiltInCategory.OST_MechanicalEquipment) ||
                    id.Equals((int)BuiltInCategory.OST_PlumbingFixtures) ||
                    id.Equals((int)BuiltInCategory.OST_SpecialityEquipment) ||
                    id.Equals((int)BuiltInCategory.OST_DuctTerminal) ||
                    id.Equals((int)BuiltInCategory.OST_TelephoneDevices) ||
                    id.Equals((int)BuiltInCategory.OST_NurseCallDevices) ||
                    id.Equals((int)BuiltInCategory.OST_SecurityDevices) ||
                    id.Equals((int)BuiltInCategory.OST_CommunicationDevices) ||
                    id.Equals((int)BuiltInCategory.OST_FireAlarmDevices) ||
                    id.Equals((int)BuiltInCategory.OST_DataDevices) ||
                    id.Equals((int)BuiltInCategory.OST_LightingDevices) ||
                    id.Equals((int)BuiltInCategory.OST_GenericModel) ||
                    id.Equals((int)BuiltInCategory.OST_LightingFixtures))
                {
                    return true;
                }
            }
            return false;
        }

        private bool IsElementInDoubleSidedCategory(Element element)
        {
            Category category = element.Category;

            if (category != null)
            {
                // If not top category find the top category
                // The walk climbs to the root category, so subcategories of ceilings or site
                // count as double sided too.
                while (category.Parent != null)
                {
                    category = category.Parent;
                }

                int id = category.Id.IntegerValue;

                if (id.Equals((int)BuiltInCategory.OST_Ceilings) ||
                    id.Equals((int)BuiltInCategory.OST_Site) ||
                    id.Equals(-2000182))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The material manager is initialised with the main document before the merge option is
        /// copied onto it.
        /// </summary>
        unsafe public OvmodContextExport(Document document, OptionsExporter exportingOptions, tagMapModelData* pModelData)
        {
            // Clears the shared static so IsCanceled reports false until the new dialog exists.
            dlgProgress = null;

            m_pModelData = pModelData;

            mainDocument = document;
            this.exportingOptions = exportingOptions;
            materialManager = new RevitMaterialManager();
            materialManager.Init(document);
            materialManager.MergeIfcMaterials = exportingOptions.MergeIfcMaterials;

            // init geometry options
            geometryOptions = mainDocument.Application.Create.NewGeometryOptions();
            // References are computed and Fine detail is used for every direct geometry read in
            // this class.
            geometryOptions.ComputeReferences = true;
            geometryOptions.DetailLevel = ViewDetailLevel.Fine;

            m_Texture = new Dictionary<uint, string>();

            m_eleProperty = new Dictionary<uint, string>(); 

            // Forms the basis for the embedded texture Id.
            m_TextureIndex = new Dictionary<uint, uint>();
            // The counter starts at zero, so the first texture index given out is 1.
            m_idTextureIndex = 0;
        }

        /// <summary>
        /// Gets localized decal name for family type from current language
        /// </summary>
        /// <param name="currentLanguage">LanguageType</param>
        /// <returns>Localized decal name for family type</returns>
        public string GetLocalizedDecalName(LanguageType currentLanguage)
        {
            if (currentLanguage == LanguageType.German)
            {
                return "Abziehbild";
            }
            if (currentLanguage == LanguageType.French)
            {
                return "Vignette";
            }
            if (currentLanguage == LanguageType.Italian)
            {
                return "Decalcomania";
            }
            if (currentLanguage == LanguageType.Japanese)
            {
                return "デカル転写";
            }
            if (currentLanguage == LanguageType.Korean)
            {
                return "클로드 수자";
            }
            if (currentLanguage == LanguageType.Polish)
            {
                return "Graffiti";
            }
            if (currentLanguage == LanguageType.Spanish)
            {
                return "Estampado";
            }
            if (currentLanguage == LanguageType.Chinese_Simplified)
            {
                return "贴花";
            }
            if (currentLanguage == LanguageType.Chinese_Traditional)
            {
                return "貼花";
            }
            if (currentLanguage == LanguageType.Brazilian_Portuguese)
            {
                return "Decalque";
            }
            if (currentLanguage == LanguageType.Russian)
            {
                return "Деколь";
            }
            if (currentLanguage == LanguageType.Czech)
            {
                return "Obtisk";
            }
            // Any language not listed, English included, falls back to "Decal".
            return "Decal";
        }

        /// <summary>
        /// The order matters: the document is pushed before SelectCurrentDocument so the key comes
        /// from the main document, and the base transform is pushed before any node can read the
        /// top of the stack.
        /// </summary>
        public virtual bool Start()
        {
            documentStack.Clear();
            documentStack.Push(mainDocument);
            SelectCurrentDocument();

            transformationStack.Clear();
            transformationStack.Push(GetProjectLocationTransform(exportingOptions.InsertionPoint));

            modelNodes.Clear();
            modelNodeId = 0;

            HasSolids = false;
            nSolids = 0;
            // Module1.nElementsBegun is reset here so each export starts from zero.
            Module1.nElementsBegun = 0;

            // The progress dialog runs modally on its own STA thread so the export is not blocked.
            // The elements are counted here: the Revit API may be called on Revit's thread only.
            // dlgProgress is assigned only once that thread has built the form.
            int elementCount = (new FilteredElementCollector(mainDocument)).GetElementCount();
            Thread progressThread = new Thread(() => ShowFormProgress(elementCount));
            progressThread.SetApartmentState(ApartmentState.STA);
            progressThread.Start();

            // Revit goes on with the export only when Start returns true, so the result of
            // GetWorkset decides whether the export runs.
            return GetWorkset();
        }

        /// <summary>
        /// Revit polls this during the export; until the progress thread has created the dialog it
        /// answers false, after that it returns the dialog's cancel flag.
        /// </summary>
        public virtual bool IsCanceled()
        {
            if (null == dlgProgress)

                return false;
            else
                return dlgProgress.m_bCancel;
        }

        /// <summary>
        /// Solids passes use the solids detail level, other passes the main one; the value on the
        /// view node sets how finely Revit tessellates the polymeshes it sends.
        /// </summary>
        public virtual RenderNodeAction OnViewBegin(ViewNode node)
        {

            int levelOfDetail;

            if (IsSolidsPass)
            {
                levelOfDetail = exportingOptions.GetSolidsLOD();
            }
            else
            {
                levelOfDetail = exportingOptions.LevelOfDetail;
            }

            node.LevelOfDetail = levelOfDetail;

            return RenderNodeAction.Proceed;
        }

        public virtual void OnViewEnd(ElementId elementId)
        {
        }

        #region IExportContext Members
        public virtual void OnRPC(RPCNode node)
        {
        }

        public virtual RenderNodeAction OnInstanceBegin(InstanceNode node)
        {

            try
            {

                // The symbol id of the instance geometry, used below to recognise CAD link types.
                ElementId symbolId = node.GetSymbolGeometryId().SymbolId; // save element ID

                Element ele = documentStack.Peek().GetElement(symbolId);
                // The symbol is looked up in the document currently on top of the stack. CAD link
                // instances are exported double sided until OnInstanceEnd gives the flag back to
                // the element's category.
                if ((ele != null) && (ele.GetType().Name == "CADLinkType"))
                {
                    isElementDoubleSided = true;
                }

                // Balanced by the pop in OnInstanceEnd, so geometry inside the instance uses the
                // combined transform.
                transformationStack.Push(transformationStack.Peek().Multiply(node.GetTransform()));
                hasGeometry = false;
            }
            catch (System.Exception e)
            {
              MyException.ShowException(e);
            }

            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// The popped transform is the instance's world transform; it is stored only when
        /// OnPolymesh saw geometry since the matching begin.
        /// </summary>
        public virtual void OnInstanceEnd(InstanceNode node)
        {
            Transform tr = transformationStack.Pop();
            // The flag is recomputed from m_Element's category, not restored to its value before
            // the instance, so it also ends the CAD link override.
            isElementDoubleSided = (null != m_Element) && IsElementInDoubleSidedCategory(m_Element);
            if (hasGeometry)
            {
                // The first instance with geometry gets key 1, the next 2, and so on.
                modelNodes.Add(++modelNodeId, tr);
            }
        }

        /// <summary>
        /// The document is pushed before SelectCurrentDocument so the link's material and element
        /// keys carry the link's hash and do not collide with host ids.
        /// </summary>
        public virtual RenderNodeAction OnLinkBegin(LinkNode node)
        {
            documentStack.Push(node.GetDocument());
            transformationStack.Push(transformationStack.Peek().Multiply(node.GetTransform()));
            SelectCurrentDocument();
            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// Pops in the same order as the begin pushed, then reselects the parent document, which
        /// also forces the next material to be selected again.
        /// </summary>
        public virtual void OnLinkEnd(LinkNode node)
        {
            documentStack.Pop();
            transformationStack.Pop();
            SelectCurrentDocument();
        }

        public virtual void OnMaterial(MaterialNode materialNode)
        {
            try
            {
                // An invalid material ID of -1 (no material) gets the default material.
                ulong materialUID = GetElementUID(materialNode.MaterialId);
                // The manager is asked only on a key change, but the mesh list below is chosen by
                // the raw key, so meshes are grouped by the node's own key even if the manager
                // returns a different one.
                if (currentMaterialUID != materialUID)
                {
                    currentMaterialUID = materialManager.SelectMaterial(materialUID, materialNode, documentStack.Peek());
                }
                SelectCurrentPolymeshList(materialUID);
            }

            catch (System.Exception e)
            {
                MyException.ShowException(e);
            }
        }

        // Meshes are grouped by material UID for the current element. m_CurElementMesh
        // has to be set before any material arrives, or this throws and the error is
        // shown.
        void SelectCurrentPolymeshList(ulong materialUID)
        {
            // A repeated key reuses its list, so an element's meshes with one material are
            // gathered together across several OnMaterial calls.
            if (m_CurElementMesh.ContainsKey(materialUID))
            {
                m_CurPolymeshList = m_CurElementMesh[materialUID];
            }
            else
            {
                List<IRevitMesh> currentMeshes = new List<IRevitMesh>();
                m_CurPolymeshList = currentMeshes;
                m_CurElementMesh.Add(materialUID, currentMeshes);
            }
        }

        /// <summary>
        /// The mesh takes the top transform and the current double-sided flag, and goes into the
        /// list chosen by the last OnMaterial call; any exception is shown and the mesh is dropped.
        /// </summary>
        public virtual void OnPolymesh(PolymeshTopology polyMesh)
        {
            try
            {
                IRevitMesh rMesh = new RevitMeshSIMD(transformationStack.Peek(), polyMesh);

                nVertices += (ulong)rMesh.GetVerticesCount();

                rMesh.SetDoubleSided(isElementDoubleSided);
                hasGeometry = true;
                m_CurPolymeshList.Add(rMesh);

            }
            catch (System.Exception e)
            {
                MyException.ShowException(e);
            }
        }

        /// <summary>
        /// Returning Skip tells Revit not to go into the face node.
        /// </summary>
        public virtual RenderNodeAction OnFaceBegin(FaceNode node)
        {
            return RenderNodeAction.Skip;
        }

        public virtual void OnFaceEnd(FaceNode node)
        {
        }

        public virtual void OnLight(LightNode node)
        {
        }
        #endregion

        /// <summary>
        /// Writes the element's parameters in their ordered sequence as quoted name/value pairs
        /// inside braces and stores the text under idNode; the dictionary Add throws if idNode is
        /// already present.
        /// </summary>
        public void GetElementProperty(Element element ,uint idNode)
        {
            IEnumerator parameterEnumerator = element.GetOrderedParameters().GetEnumerator();
            string strValue;
            StringBuilder strProperty = new StringBuilder(2048);
            strProperty.Append("<?welbebex_ct name=\"welbebex_shp\">{\r\n");
            bool bFirst = true;
            String strView;
            while (parameterEnumerator.MoveNext())
            {
                // When bIgnoreNullValue is set, parameters without a value are left out. Otherwise
                // every parameter is written.
                if ((!exportingOptions.bIgnoreNullValue) || (((Parameter)parameterEnumerator.Current).HasValue))
                {
                    String strName = ((Parameter)parameterEnumerator.Current).Definition.Name;
                    strValue = null;
                    // Double, integer and string storage give a raw value; other storage types
                    // leave it null.
                    if (((Parameter)parameterEnumerator.Current).StorageType == StorageType.Double)
                    {
                        strValue = ((Parameter)parameterEnumerator.Current).AsDouble().ToString();
                    }
                    else if (((Parameter)parameterEnumerator.Current).StorageType == StorageType.Integer)
                    {
                        strValue = ((Parameter)parameterEnumerator.Current).AsInteger().ToString();
                    }
                    else if (((Parameter)parameterEnumerator.Current).StorageType == StorageType.String)
                    {
                        strValue = ((Parameter)parameterEnumerator.Current).AsString();
                    }

                    // When Revit has a display string it replaces the raw value; a double whose
                    // AsValueString is null keeps its raw text.
                    strView = ((Parameter)parameterEnumerator.Current).AsValueString();
                    // With the filter on, a parameter that has neither a display string nor a raw
                    // value is left out; with it off, a null value is written as an empty string
                    // because formatting prints null as "".
                    if ((!exportingOptions.bIgnoreNullValue) || (strView != null) || (strValue != null))
                    {
                        if (strView != null)
                        {
                            strValue = strView;
                        }

                        // A comma and CRLF go between entries only, never after the last one.
                        if (!bFirst)
                        {
                            strProperty.Append(",\r\n");
                        }

                        bFirst = false;
                        // A backslash or a quote in a name or a value is escaped with a backslash.
                        strProperty.AppendFormat(" \"{0}\":\"{1}\"", EscapeProperty(strName), EscapeProperty(strValue));
                    }
                }
            }

            strProperty.Append("\r\n}");
            m_eleProperty.Add(idNode, strProperty.ToString());


        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslash added before a quote
        /// is not doubled again; for example, a"b\c becomes a\"b\\c. Null comes back as null.
        /// </summary>
        static string EscapeProperty(string text)
        {
            return text?.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// An element with no type (id -1) gives its category name, or its own name when it has no
        /// category; otherwise the type is looked up in the top document.
        /// </summary>
        public string GetElementFamilyName(Element element)
        {
            ElementId elementTypeId = element.GetTypeId();
            if (elementTypeId.IntegerValue == -1)
            {
                if (null != element.Category)
                {
                    return element.Category.Name;
                }
                return element.Name;
            }
            Element elementType = documentStack.Peek().GetElement(elementTypeId);
            if (null == elementType)
            {
                return element.Category.Name;
            }
            try
            {
                // If the element is not an ElementType, the cast throws, the error is shown and
                // the category name is used instead.
                return ((ElementType)elementType).FamilyName;
            }

            catch (System.Exception e)
            {
                MyException.ShowException(e);
            }

            return element.Category.Name;
        }

        /// <summary>
        /// Runs on the progress thread; dlgProgress is assigned before ShowDialog, which blocks
        /// until the dialog closes, so IsCanceled can read the flag while the dialog is open.
        /// </summary>
        public void ShowFormProgress(int elementCount)
        {
            dlgProgress = new MyFormProgress(elementCount);
            dlgProgress.ShowDialog();
        }

        /// <summary>
        /// Hands out dense indices starting at 1 in the order of first request; for example, ids
        /// 900, 17 and 900 get 1, 2 and 1.
        /// </summary>
        public uint GetTextureIdIndex(uint idTexture)
        {
            if (!m_TextureIndex.ContainsKey(idTexture))
            {
                m_TextureIndex.Add(idTexture, ++m_idTextureIndex);
            }

            return m_TextureIndex[idTexture];
        }

    }
}
