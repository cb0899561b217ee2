using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitExporter;
using Xunit;

// The add-in keeps static state (the ribbon's application, the progress dialog, the element count).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RevitExporter.Tests
{
    // Small models, and the add-in started and clicked on them as Revit does.
    static class Models
    {
        public static readonly XNamespace Collada = "http://www.collada.org/2005/11/COLLADASchema";

        // A project saved in a folder of its own, its 3D view active.
        public static Document NewProject()
        {
            string folder = Path.Combine(Path.GetTempPath(), "RevitExporterTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Document document = new Document(Path.Combine(folder, "project.rvt"));
            document.ActiveView = new View3D(document, "{3D}");
            return document;
        }

        public static Element AddElement(Document document, string name, int category, params GeometryObject[] geometry)
        {
            Element element = new Element(document, name) { Category = new Category(category, name) };
            element.Geometry.AddRange(geometry);
            return element;
        }

        // A unit square in the XY plane at origin, two triangles.
        public static Solid Square(ElementId material, XYZ origin)
        {
            XYZ[] corners = { origin, origin + XYZ.BasisX, origin + XYZ.BasisX + XYZ.BasisY, origin + XYZ.BasisY };
            UV[] uvs = { new UV(0, 0), new UV(1, 0), new UV(1, 1), new UV(0, 1) };
            return new Solid(new Face(material, corners, new[] { 0, 1, 2, 0, 2, 3 }, uvs));
        }

        // Starts the add-in, then clicks the button whose command is of the given class.
        public static Result Click(Document document, Type command, out string message)
        {
            UIControlledApplication revit = Start();
            PushButton button = revit.GetRibbonPanels().SelectMany(panel => panel.GetItems()).OfType<PushButton>().Single(b => b.ClassName == command.FullName);
            IExternalCommand instance = (IExternalCommand)Assembly.LoadFrom(button.AssemblyName).CreateInstance(button.ClassName);
            message = "";
            return instance.Execute(new ExternalCommandData(new UIApplication(new UIDocument(document))), ref message, new ElementSet());
        }

        public static UIControlledApplication Start()
        {
            UIControlledApplication revit = new UIControlledApplication();
            new CsAddpanel().OnStartup(revit);
            return revit;
        }

        // The model export with the given options, as its command runs it.
        public static XDocument Export(Document document, OptionsExporter options)
        {
            Start();
            options.FilePath = ModelPath(document);
            Assert.Equal(Result.Succeeded, new ExportModelCommand().Export(document, (View3D)document.ActiveView, options));
            return XDocument.Load(options.FilePath);
        }

        public static string ModelPath(Document document) => Path.ChangeExtension(document.PathName, ".dae");

        // The element nodes of the model file, by name.
        public static Dictionary<string, XElement> ElementNodes(XDocument model) =>
            model.Descendants(Collada + "node").Where(node => node.Element(Collada + "extra") != null).ToDictionary(node => (string)node.Attribute("name"));

        // The element's geometry: the first instance's, read from the library.
        public static XElement GeometryOf(XDocument model, XElement node)
        {
            string url = (string)node.Element(Collada + "instance_geometry").Attribute("url");
            return model.Descendants(Collada + "geometry").Single(g => "#" + (string)g.Attribute("id") == url);
        }

        public static double[] Floats(XElement geometry, string source) =>
            geometry.Descendants(Collada + "source").Single(s => ((string)s.Attribute("id")).EndsWith(source))
                .Element(Collada + "float_array").Value.Split(' ').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
    }
}
