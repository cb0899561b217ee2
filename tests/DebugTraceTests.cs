/*
 * Runs the debug trace command and the export context on small stub projects. One test requires
 * debug.txt beside the project to list each element's begin and end in walk order. The other
 * drives the normal pass and the solids pass through CustomExporter and reads private fields by
 * reflection. It checks that faces with no material gather under one Default material in each
 * pass.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace RevitExporter.Tests
{
    public class DebugTraceTests
    {
        [Fact]
        public void TraceListsEachElementBeginThenEnd()
        {
            Document document = Models.NewProject();
            Material material = new Material(document, "Concrete", new Color(200, 200, 200));
            Element wall = Models.AddElement(document, "Wall", -2000011, Models.Square(material.Id, XYZ.Zero));
            Element floor = Models.AddElement(document, "Floor", -2000032, Models.Square(material.Id, XYZ.BasisZ));

            string message;
            Assert.Equal(Result.Succeeded, Models.Click(document, typeof(ExportDebugTraceCommand), out message));

            string trace = File.ReadAllText(Path.Combine(Path.GetDirectoryName(document.PathName), "debug.txt"));
            // The file must hold exactly these four lines, with CRLF endings and nothing else, so
            // any extra event written to the trace breaks the test.
            Assert.Equal(string.Format("ElementBegin {0}\r\nElementEnd {0}\r\nElementBegin {1}\r\nElementEnd {1}\r\n", wall.Id, floor.Id), trace);
        }

        [Fact]
        public unsafe void MeshWithoutMaterialGoesUnderTheDefaultMaterial()
        {
            Document document = Models.NewProject();
            Models.AddElement(document, "Wall", -2000011, Models.Square(ElementId.InvalidElementId, XYZ.Zero));
            // The beam is structural framing, so it is meant for the solids pass, while the wall
            // goes to the first pass.
            Models.AddElement(document, "Beam", (int)BuiltInCategory.OST_StructuralFraming, Models.Square(ElementId.InvalidElementId, XYZ.BasisZ));
            OptionsExporter options = new OptionsExporter { FilePath = Models.ModelPath(document), OptimizeSolids = true };
            Models.Start();
            ExportContextExport context = new ExportContextExport(document, options, null);

            new CustomExporter(document, context).Export((View3D)document.ActiveView);
            // The solids pass takes the beam's faces from its solid.
            ExportContextExport solids = new ExportContextExport(document, options, null) { IsSolidsPass = true };
            new CustomExporter(document, solids).Export((View3D)document.ActiveView);

            BindingFlags field = BindingFlags.NonPublic | BindingFlags.Instance;
            foreach (ExportContextExport pass in new[] { context, solids })
            {
                // The private fields materialIdToMeshes and materialManager are read by name, so
                // renaming either breaks this test.
                IDictionary meshes = (IDictionary)typeof(ExportContextExport).GetField("materialIdToMeshes", field).GetValue(pass);
                ulong materialUID = meshes.Keys.Cast<ulong>().Single();
                // The single key must have all ones in its low 32 bits, the bit pattern of -1 as a
                // 32-bit integer.
                Assert.Equal(0xffffffffUL, materialUID & 0xffffffffUL);
                // Exactly one mesh per pass shows that each pass took just one of the two
                // elements: the wall in the first pass, the beam in the solids pass.
                Assert.Single((IList)meshes[materialUID]);
                RevitMaterialManager manager = (RevitMaterialManager)typeof(ExportContextExport).GetField("materialManager", field).GetValue(pass);
                // The manager must know the key produced for the missing material and name it
                // Default.
                Assert.Equal("Default", manager.GetMaterial(materialUID).Name);
            }
        }
    }
}
