// Plays Revit's part for the add-in: loads it through its manifest, builds a small model standing for the
// project file given as the argument, and clicks each of the add-in's buttons on it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;

static class Program
{
    static int Main(string[] args)
    {
        // Exit codes: 2 for a wrong argument count, 1 if any button's command did not return
        // Succeeded, 0 otherwise.
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: mono Example.exe PROJECT.rvt");
            return 2;
        }
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        // The manifest is read from the executable's folder; its AddIn element names the assembly,
        // resolved relative to that folder, and the class to create, which must implement
        // IExternalApplication or the cast throws.
        XElement addIn = XDocument.Load(Path.Combine(folder, "RevitExporter.addin")).Root.Element("AddIn");
        Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, (string)addIn.Element("Assembly")));
        IExternalApplication application = (IExternalApplication)assembly.CreateInstance((string)addIn.Element("FullClassName"));
        UIControlledApplication revit = new UIControlledApplication();
        // OnStartup has to run before the loop below, because the panels and buttons the loop
        // clicks are the ones the add-in creates here.
        Console.WriteLine("OnStartup: " + application.OnStartup(revit));

        string projectPath = Path.GetFullPath(args[0]);
        // The project file itself need not exist; only its folder is created, the folder
        // WrittenFiles scans for each command's output.
        Directory.CreateDirectory(Path.GetDirectoryName(projectPath));
        Document document = BuildModel(projectPath, Path.Combine(folder, "wood.png"));
        ExternalCommandData commandData = new ExternalCommandData(new UIApplication(new UIDocument(document)));

        bool allSucceeded = true;
        // Buttons are taken from every panel in creation order; ribbon items that are not push
        // buttons are ignored.
        foreach (PushButton button in revit.GetRibbonPanels().SelectMany(panel => panel.GetItems()).OfType<PushButton>())
        {
            // Snapshot of the folder before the command runs, compared with a second one
            // afterwards.
            Dictionary<string, DateTime> before = WrittenFiles(projectPath);
            // Each click makes a fresh command instance from the button's assembly path and class
            // name, and all commands share the one commandData and document.
            IExternalCommand command = (IExternalCommand)Assembly.LoadFrom(button.AssemblyName).CreateInstance(button.ClassName);
            string message = "";
            // The message is passed by reference and printed after the result only when the
            // command set it.
            Result result = command.Execute(commandData, ref message, new ElementSet());
            Console.WriteLine(button.ItemText + " (" + button.ClassName + "): " + result + (message == "" ? "" : " " + message));
            // Except compares path and write-time pairs, so a file is listed if it is new or its
            // last-write time changed; a file rewritten by a later command appears again under
            // that command.
            foreach (KeyValuePair<string, DateTime> file in WrittenFiles(projectPath).Except(before))
            {
                Console.WriteLine("  wrote " + file.Key);
            }
            // Once any command fails, allSucceeded stays false for the remaining buttons.
            allSucceeded &= result == Result.Succeeded;
        }
        application.OnShutdown(revit);
        return allSucceeded ? 0 : 1;
    }

    static Dictionary<string, DateTime> WrittenFiles(string projectPath)
    {
        // Maps every file under the project's folder, recursively, to its UTC last-write time.
        return Directory.GetFiles(Path.GetDirectoryName(projectPath), "*", SearchOption.AllDirectories)
            .ToDictionary(file => file, File.GetLastWriteTimeUtc);
    }

    // Two walls on one workset and a desk, a family instance, on another; the desk's wood has a texture.
    static Document BuildModel(string projectPath, string texturePath)
    {
        Document document = new Document(projectPath);
        document.ActiveView = new View3D(document, "{3D}");
        new BasePoint(document, false, 0, 0, 0, 0);
        // The project location then reports 100 east-west and 200 north-south, with no elevation
        // or angle.
        document.ActiveProjectLocation.SetProjectPosition(XYZ.Zero, new ProjectPosition(100, 200, 0, 0));
        // Two user worksets: the walls go on Shell and the desk on Interior, so a workset grouping
        // sees both.
        Workset shell = Workset.Create(document, "Shell");
        Workset interior = Workset.Create(document, "Interior");

        Material concrete = new Material(document, "Concrete", new Color(180, 180, 180));
        Material wood = new Material(document, "Wood", new Color(150, 100, 50));
        // Wood's diffuse is the colour (0.6, 0.4, 0.2) with alpha 1 and a bitmap asset connected
        // to it holding the texture path; the material reaches it through its appearance asset
        // element's id.
        AssetPropertyDoubleArray4d diffuse = new AssetPropertyDoubleArray4d("generic_diffuse", 0.6, 0.4, 0.2, 1);
        diffuse.AddConnectedAsset(new Asset("bitmap", new AssetPropertyString("unifiedbitmap_Bitmap", texturePath)));
        wood.AppearanceAssetId = new AppearanceAssetElement(document, new Asset("Wood", diffuse)).Id;

        ElementType wallType = new ElementType(document, "Generic - 200mm", "Basic Wall");
        Category walls = new Category(-2000011, "Walls");
        for (int i = 0; i < 2; ++i)
        {
            // Each wall is 20 long, 0.66 thick and 10 high, the second offset 10 along Y: Wall 2
            // spans (0, 10, 0) to (20, 10.66, 10).
            Element wall = new Element(document, "Wall " + (i + 1)) { Category = walls, WorksetId = shell.Id };
            wall.ChangeTypeId(wallType.Id);
            wall.Geometry.Add(Box(concrete.Id, new XYZ(0, 10 * i, 0), new XYZ(20, 10 * i + 0.66, 10)));
            wall.Parameters.Add(new Parameter("Length", 20.0, "20' 0\""));
            wall.Parameters.Add(new Parameter("Mark", "W" + (i + 1)));
        }

        ElementType desk = new ElementType(document, "1525 x 762mm", "Desk");
        // The box belongs to the type; the instance places it by a translation of (5, 3, 0), so
        // the desk spans (5, 3, 0) to (10, 5.5, 2.5).
        desk.Geometry.Add(Box(wood.Id, XYZ.Zero, new XYZ(5, 2.5, 2.5)));
        Element deskInstance = new FamilyInstance(document, desk, Transform.CreateTranslation(new XYZ(5, 3, 0)))
        {
            Category = new Category((int)BuiltInCategory.OST_Furniture, "Furniture"),
            WorksetId = interior.Id,
        };
        deskInstance.Parameters.Add(new Parameter("Comments", "by the window"));
        return document;
    }

    // A box's six faces, each two triangles with the image spread over it.
    static Solid Box(ElementId material, XYZ min, XYZ max)
    {
        // Corner numbers 0 to 7 pick each coordinate by one bit: 1 for X, 2 for Y, 4 for Z; corner
        // 5 (binary 101) is (max.X, min.Y, max.Z).
        Func<int, double> x = bit => (bit & 1) == 0 ? min.X : max.X;
        Func<int, double> y = bit => (bit & 2) == 0 ? min.Y : max.Y;
        Func<int, double> z = bit => (bit & 4) == 0 ? min.Z : max.Z;
        // Each face lists its corners counterclockwise seen from outside, so the right-hand normal
        // points out; the bottom face 0, 2, 3, 1 gives minus Z.
        int[][] faces = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
        // The four uvs go with a face's four corners in order, so each face shows the whole image
        // once.
        UV[] uvs = { new UV(0, 0), new UV(1, 0), new UV(1, 1), new UV(0, 1) };
        // Triangles 0, 1, 2 and 0, 2, 3 split each quad along its corner 0 to corner 2 diagonal
        // and keep the face's winding.
        return new Solid(faces.Select(corners => new Face(material, corners.Select(c => new XYZ(x(c), y(c), z(c))).ToList(), new[] { 0, 1, 2, 0, 2, 3 }, uvs)).ToArray());
    }
}
