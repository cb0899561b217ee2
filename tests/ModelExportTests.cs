/*
 * Exercises the model export end to end on stub projects and reads the written COLLADA file back
 * with LINQ to XML. Most tests build a project from materials, types, instances and links, export
 * it, then check node names, vertex positions, materials, textures and UVs. Others drive the
 * export context through CustomExporter directly: the two-pass solids handling, where one context
 * is switched with IsSolidsPass between two Export calls, texture index reuse, and Cancel pressed
 * in the progress dialog. Contexts are always built after Models.Start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using Xunit;

namespace RevitExporter.Tests
{
    public class ModelExportTests
    {
        static readonly XNamespace Collada = Models.Collada;

        [Fact]
        public void ExportWritesElementsWithNamesPropertiesPlacementAndTextures()
        {
            Document document = Models.NewProject();
            new BasePoint(document, false, 0, 0, 0, 0);
            document.ActiveProjectLocation.SetProjectPosition(XYZ.Zero, new ProjectPosition(100, 50, 0, Math.PI / 2));
            string texture = Path.Combine(Path.GetDirectoryName(document.PathName), "wood grain.png");
            // The space in the file name must become an underscore when the texture is copied into
            // the textures folder, as the checks further down expect.
            File.WriteAllBytes(texture, new byte[] { 1, 2, 3 });
            Material concrete = new Material(document, "Concrete", new Color(200, 200, 200));
            Material wood = new Material(document, "Wood", new Color(150, 100, 50));
            AssetPropertyDoubleArray4d diffuse = new AssetPropertyDoubleArray4d("generic_diffuse", 0.6, 0.4, 0.2, 1);
            // The bitmap is reached through an asset connected to the diffuse property, under the
            // unifiedbitmap_Bitmap name.
            diffuse.AddConnectedAsset(new Asset("bitmap", new AssetPropertyString("unifiedbitmap_Bitmap", texture)));
            wood.AppearanceAssetId = new AppearanceAssetElement(document, new Asset("Wood", diffuse)).Id;
            ElementType wallType = new ElementType(document, "Generic - 200mm", "Basic Wall");
            Element wall = Models.AddElement(document, "Wall", -2000011, Models.Square(concrete.Id, XYZ.Zero));
            wall.ChangeTypeId(wallType.Id);
            ElementType desk = new ElementType(document, "1525 x 762mm", "Desk");
            desk.Geometry.Add(Models.Square(wood.Id, XYZ.Zero));
            Element instance = new FamilyInstance(document, desk, Transform.CreateTranslation(new XYZ(10, 0, 0)));
            instance.Parameters.Add(new Parameter("Width", 5.0, "5' 0\""));
            instance.Parameters.Add(new Parameter("Comments", "by the window"));

            string message;
            Assert.Equal(Result.Succeeded, Models.Click(document, typeof(ExportModelCommand), out message));

            XDocument model = XDocument.Load(Models.ModelPath(document));
            Dictionary<string, XElement> nodes = Models.ElementNodes(model);
            // The keys are the types' second names, "Basic Wall" and "Desk", not the element name
            // "Wall", in creation order.
            Assert.Equal(new[] { "Basic Wall", "Desk" }, nodes.Keys);
            // Parameters are written into the node's extra as quoted name and value pairs
            // separated by a comma, newline and space. Width appears as its display text 5' 0"
            // with the quote escaped.
            Assert.Contains("\"Width\":\"5' 0\\\"\",\n \"Comments\":\"by the window\"", nodes["Desk"].Element(Collada + "extra").Value);
            // (0,0,0) in the desk is (10,0,0) in the project, turned a quarter about Z and moved by (100,50,0).
            double[] positions = Models.Floats(Models.GeometryOf(model, nodes["Desk"]), "-positions");
            // Rounding to nine places is needed because cos(π/2) is not exactly zero, which leaves
            // tiny residues in the turned coordinates.
            Assert.Equal(new[] { 100.0, 60, 0 }, positions.Take(3).Select(v => Math.Round(v, 9)));
            // The wall's corner at the origin is left in place by the quarter turn and only moved
            // by (100,50,0).
            Assert.Equal(new[] { 100.0, 50, 0 }, Models.Floats(Models.GeometryOf(model, nodes["Basic Wall"]), "-positions").Take(3).Select(v => Math.Round(v, 9)));
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(document.PathName), "textures", "wood_grain.png")));
            Assert.Equal("textures/wood_grain.png", model.Descendants(Collada + "image").Single().Value);
            // Materials are listed once each, in the order their elements were written.
            Assert.Equal(new[] { "Concrete", "Wood" }, model.Descendants(Collada + "material").Select(m => (string)m.Attribute("name")));
        }

        [Fact]
        public void LinkedElementIsWrittenOnceAndMovedByTheLink()
        {
            Document document = Models.NewProject();
            Models.AddElement(document, "Wall", -2000011, Models.Square(new Material(document, "Concrete", new Color(200, 200, 200)).Id, XYZ.Zero));
            Document annex = new Document(Path.Combine(Path.GetDirectoryName(document.PathName), "annex.rvt"));
            Models.AddElement(annex, "Annex wall", -2000011, Models.Square(new Material(annex, "Concrete", new Color(200, 200, 200)).Id, XYZ.Zero));
            // The link places the annex 100 units along Y, so the annex wall's corner at the
            // origin should land at (0,100,0).
            new RevitLinkInstance(document, annex, Transform.CreateTranslation(new XYZ(0, 100, 0)));

            string message;
            Assert.Equal(Result.Succeeded, Models.Click(document, typeof(ExportModelCommand), out message));

            XDocument model = XDocument.Load(Models.ModelPath(document));
            // Element nodes are told apart from other nodes by having an extra child.
            List<XElement> nodes = model.Descendants(Collada + "node").Where(node => node.Element(Collada + "extra") != null).ToList();
            Assert.Equal(new[] { "Wall", "Annex wall" }, nodes.Select(node => (string)node.Attribute("name")));
            // No rounding is needed here because the link only translates.
            Assert.Equal(new[] { 0.0, 100, 0 }, Models.Floats(Models.GeometryOf(model, nodes[1]), "-positions").Take(3));
        }

        [Fact]
        public void MeshWithoutMaterialStaysWithItsElementUnderTheDefaultMaterial()
        {
            Document document = Models.NewProject();
            Models.AddElement(document, "Wall", -2000011, Models.Square(new Material(document, "Concrete", new Color(200, 200, 200)).Id, XYZ.Zero));
            Models.AddElement(document, "Floor", -2000032, Models.Square(ElementId.InvalidElementId, XYZ.BasisZ));

            XDocument model = Models.Export(document, new OptionsExporter());

            // The floor without a material still gets its own node after the wall rather than
            // being merged elsewhere.
            Assert.Equal(new[] { "Wall", "Floor" }, Models.ElementNodes(model).Keys);
            // The missing material is written as a material named Default, after the real one.
            Assert.Equal(new[] { "Concrete", "Default" }, model.Descendants(Collada + "material").Select(m => (string)m.Attribute("name")));
        }

        [Fact]
        public void SkipInteriorDetailsLeavesInteriorElementsOut()
        {
            Document document = Models.NewProject();
            ElementId concrete = new Material(document, "Concrete", new Color(200, 200, 200)).Id;
            Models.AddElement(document, "Wall", -2000011, Models.Square(concrete, XYZ.Zero));
            Models.AddElement(document, "Chair", (int)BuiltInCategory.OST_Furniture, Models.Square(concrete, XYZ.Zero));

            Assert.Equal(new[] { "Wall", "Chair" }, Models.ElementNodes(Models.Export(document, new OptionsExporter())).Keys);
            // The chair, in the furniture category, is dropped only when SkipInteriorDetails is
            // set, while the wall stays.
            Assert.Equal(new[] { "Wall" }, Models.ElementNodes(Models.Export(document, new OptionsExporter { SkipInteriorDetails = true })).Keys);
        }

        [Fact]
        public unsafe void StructuralElementsComeFromTheSolidsPass()
        {
            Document document = Models.NewProject();
            ElementId concrete = new Material(document, "Concrete", new Color(200, 200, 200)).Id;
            Models.AddElement(document, "Wall", -2000011, Models.Square(concrete, XYZ.Zero));
            Models.AddElement(document, "Beam", (int)BuiltInCategory.OST_StructuralFraming, Models.Square(concrete, XYZ.BasisZ));
            OptionsExporter options = new OptionsExporter { FilePath = Models.ModelPath(document), OptimizeSolids = true };
            Models.Start();
            OvmodContextExport context = new OvmodContextExport(document, options, null);

            new CustomExporter(document, context).Export((View3D)document.ActiveView);
            // After the first pass the context reports that solids remain and has written no file
            // yet.
            Assert.True(context.HasSolids);
            Assert.False(File.Exists(options.FilePath));

            context.IsSolidsPass = true;
            // The same context object is reused for the solids pass, which then writes the file
            // holding both elements.
            new CustomExporter(document, context).Export((View3D)document.ActiveView);
            XDocument model = XDocument.Load(options.FilePath);
            Assert.Equal(new[] { "Wall", "Beam" }, Models.ElementNodes(model).Keys);
            // The beam's first vertex is the corner of its square lifted by BasisZ, so it must be
            // (0,0,1).
            Assert.Equal(new[] { 0.0, 0, 1 }, Models.Floats(Models.GeometryOf(model, Models.ElementNodes(model)["Beam"]), "-positions").Take(3));
        }

        [Fact]
        public void FlatDecalIsADoubleSidedQuadWithUVs()
        {
            Document document = Models.NewProject();
            ElementType decalType = new ElementType(document, "Logo", "Decal");
            XYZ[] corners = { XYZ.Zero, XYZ.BasisX, XYZ.BasisX + XYZ.BasisZ, XYZ.BasisZ };
            Element decal = Models.AddElement(document, "Logo", (int)BuiltInCategory.OST_GenericModel,
                corners.Select((corner, i) => (GeometryObject)Line.CreateBound(corner, corners[(i + 1) % 4])).ToArray());
            decal.ChangeTypeId(decalType.Id);

            XDocument model = Models.Export(document, new OptionsExporter());

            XElement geometry = Models.GeometryOf(model, Models.ElementNodes(model)["Decal"]);
            Assert.Equal(new[] { 0.0, 0, 0, 1, 0, 0, 1, 0, 1, 0, 0, 1 }, Models.Floats(geometry, "-positions"));
            // With u = x and v = 1 − z, the corners (0,0,0), (1,0,0), (1,0,1) and (0,0,1) give the
            // UVs (0,1), (1,1), (1,0) and (0,0).
            Assert.Equal(new[] { 0.0, 1, 1, 1, 1, 0, 0, 0 }, Models.Floats(geometry, "-uvs"));
            // Both triangles are written twice with opposite winding, (0,2,1) then (0,1,2) and
            // (0,3,2) then (0,2,3), so the quad shows from either side.
            Assert.Equal("0 2 1 0 1 2 0 3 2 0 2 3", geometry.Descendants(Collada + "p").Single().Value);
        }

        [Fact]
        public void MaterialsOfOneNameMergeWithMergeIfcMaterials()
        {
            Document document = Models.NewProject();
            Material first = new Material(document, "Brick", new Color(200, 0, 0));
            Material second = new Material(document, "Brick", new Color(0, 200, 0));
            Models.AddElement(document, "Wall", -2000011, Models.Square(first.Id, XYZ.Zero));
            Models.AddElement(document, "Column", -2000100, Models.Square(second.Id, XYZ.BasisZ));

            XDocument model = Models.Export(document, new OptionsExporter { MergeIfcMaterials = true });

            // Two materials both named Brick must collapse into one.
            Assert.Single(model.Descendants(Collada + "material"));
            Assert.All(model.Descendants(Collada + "instance_material"), bound => Assert.Equal("material0", (string)bound.Attribute("symbol")));
            // The kept colour is the first material's: 200/255 is 0.784313725490196 for red, with
            // green, blue and alpha 0 0 1.
            Assert.Equal("0.784313725490196 0 0 1", model.Descendants(Collada + "color").Single().Value);
        }

        [Fact]
        public unsafe void TextureSeenAgainKeepsItsFirstIndex()
        {
            OvmodContextExport context = new OvmodContextExport(Models.NewProject(), new OptionsExporter(), null);

            // Indices start at 1 and each new id takes the next one, so 7 gets 1, 9 gets 2, and 7
            // seen again gets 1 back.
            Assert.Equal(new uint[] { 1, 2, 1 }, new[] { context.GetTextureIdIndex(7), context.GetTextureIdIndex(9), context.GetTextureIdIndex(7) });
        }

        // Presses Cancel in the progress dialog as the first element begins.
        class CancelledExport : OvmodContextExport
        {
            public ApartmentState DialogApartment;

            public unsafe CancelledExport(Document document, OptionsExporter options) : base(document, options, null) { }

            public override RenderNodeAction OnElementBegin(ElementId elementId)
            {
                FieldInfo dialog = typeof(OvmodContextExport).GetField("dlgProgress", BindingFlags.NonPublic | BindingFlags.Static);
                MyFormProgress progress;
                // Polls every 10 ms, with no time limit, until the private static dlgProgress
                // holds a dialog whose window handle exists.
                while (null == (progress = (MyFormProgress)dialog.GetValue(null)) || !progress.IsHandleCreated)
                {
                    Thread.Sleep(10);
                }
                // The apartment is read on the dialog's own thread through Invoke so the test can
                // require STA.
                DialogApartment = (ApartmentState)progress.Invoke(new Func<ApartmentState>(() => Thread.CurrentThread.GetApartmentState()));
                // Cancel is clicked through Invoke so the button runs on the thread that owns the
                // dialog.
                progress.Invoke(new Action(progress.buttonCancel.PerformClick));
                return base.OnElementBegin(elementId);
            }
        }

        [Fact]
        public void CancelWritesNoFile()
        {
            Document document = Models.NewProject();
            ElementId concrete = new Material(document, "Concrete", new Color(200, 200, 200)).Id;
            Models.AddElement(document, "Wall", -2000011, Models.Square(concrete, XYZ.Zero));
            Models.AddElement(document, "Floor", -2000032, Models.Square(concrete, XYZ.Zero));
            Models.Start();
            CancelledExport context = new CancelledExport(document, new OptionsExporter { FilePath = Models.ModelPath(document) });

            new CustomExporter(document, context).Export((View3D)document.ActiveView);

            Assert.True(context.m_bCanceled);
            Assert.Equal(ApartmentState.STA, context.DialogApartment);
            // Only the first element may be begun, since the walk checks IsCanceled before the
            // next element.
            Assert.Equal(1, Module1.nElementsBegun);
            // A cancelled export must leave no model file behind.
            Assert.False(File.Exists(Models.ModelPath(document)));
        }

        [Fact]
        public void ExportFailsWithoutA3DViewOrASavedProject()
        {
            string message;
            Document plan = Models.NewProject();
            plan.ActiveView = new View(plan, "Level 1");
            // A plain view is not a View3D, so the command must fail with the exact message
            // checked below.
            Assert.Equal(Result.Failed, Models.Click(plan, typeof(ExportModelCommand), out message));
            Assert.Equal("请在三维视图中导出。", message);

            Document unsaved = new Document("");
            unsaved.ActiveView = new View3D(unsaved, "{3D}");
            // With a 3D view active, this second case can only fail on the saved-project check,
            // whose exact message is checked below.
            Assert.Equal(Result.Failed, Models.Click(unsaved, typeof(ExportModelCommand), out message));
            Assert.Equal("请先保存项目文件。", message);
        }
    }
}
