// A plain stand-in of the Revit API's document and elements, not Autodesk's code: it has the members the add-in,
// its example and its tests call, plus the constructors and setters they need to build a model. A document keeps
// its elements in id order; collectors filter them by class; parameters and assets hold the values they are given.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB
{
    public class ElementId
    {
        public ElementId(int id) { IntegerValue = id; }

        public int IntegerValue { get; }

        public static ElementId InvalidElementId => new ElementId(-1);

        public override bool Equals(object obj) => (obj as ElementId)?.IntegerValue == IntegerValue;
        public override int GetHashCode() => IntegerValue;
        public override string ToString() => IntegerValue.ToString();
    }

    public class WorksetId
    {
        public WorksetId(int id) { IntegerValue = id; }

        public int IntegerValue { get; }

        public override bool Equals(object obj) => (obj as WorksetId)?.IntegerValue == IntegerValue;
        public override int GetHashCode() => IntegerValue;
    }

    public enum WorksetKind { UserWorkset }

    public class Workset
    {
        Workset(WorksetId id, string name) { Id = id; Name = name; }

        public WorksetId Id { get; }
        public string Name { get; }
        public WorksetKind Kind => WorksetKind.UserWorkset;

        public static Workset Create(Document document, string name)
        {
            Workset workset = new Workset(new WorksetId(document.worksets.Count + 1), name);
            document.worksets.Add(workset);
            return workset;
        }
    }

    public class FilteredWorksetCollector : IEnumerable<Workset>
    {
        IEnumerable<Workset> worksets;

        public FilteredWorksetCollector(Document document) { worksets = document.worksets; }

        public FilteredWorksetCollector OfKind(WorksetKind kind)
        {
            worksets = worksets.Where(w => w.Kind == kind);
            return this;
        }

        public IEnumerator<Workset> GetEnumerator() => worksets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Document
    {
        internal readonly SortedDictionary<int, Element> elements = new SortedDictionary<int, Element>();
        internal readonly List<Workset> worksets = new List<Workset>();

        /// <param name="pathName">The project file's path; "" for a document never saved.</param>
        public Document(string pathName)
        {
            PathName = pathName;
            Application = new Application(this);
        }

        public string PathName { get; }
        public Application Application { get; }
        public ProjectLocation ActiveProjectLocation { get; } = new ProjectLocation();
        public View ActiveView { get; set; }

        public Element GetElement(ElementId id)
        {
            Element element;
            return id != null && elements.TryGetValue(id.IntegerValue, out element) ? element : null;
        }
    }

    public class ElementSet { }

    public enum BuiltInCategory
    {
        OST_Ceilings = -2000038,
        OST_Furniture = -2000080,
        OST_StairsRailing = -2000126,
        OST_GenericModel = -2000151,
        OST_Casework = -2001000,
        OST_ElectricalEquipment = -2001040,
        OST_ElectricalFixtures = -2001060,
        OST_FurnitureSystems = -2001100,
        OST_LightingFixtures = -2001120,
        OST_MechanicalEquipment = -2001140,
        OST_PlumbingFixtures = -2001160,
        OST_Site = -2001260,
        OST_StructuralFraming = -2001320,
        OST_SpecialityEquipment = -2001350,
        OST_RvtLinks = -2001352,
        OST_DuctTerminal = -2008013,
        OST_TelephoneDevices = -2008075,
        OST_NurseCallDevices = -2008077,
        OST_SecurityDevices = -2008079,
        OST_CommunicationDevices = -2008081,
        OST_DataDevices = -2008083,
        OST_FireAlarmDevices = -2008085,
        OST_LightingDevices = -2008087,
    }

    public class Category
    {
        public Category(int id, string name, Category parent = null) { Id = new ElementId(id); Name = name; Parent = parent; }

        public ElementId Id { get; }
        public string Name { get; }
        public Category Parent { get; }
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        BASEPOINT_EASTWEST_PARAM,
        BASEPOINT_NORTHSOUTH_PARAM,
        BASEPOINT_ELEVATION_PARAM,
        BASEPOINT_ANGLETON_PARAM,
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public class Definition
    {
        internal Definition(string name) { Name = name; }

        public string Name { get; }
    }

    public class Parameter
    {
        readonly object value;
        readonly string valueString;

        /// <param name="value">a double, int, string or ElementId; null for a parameter without a value</param>
        /// <param name="valueString">what AsValueString shows, if anything</param>
        public Parameter(string name, object value, string valueString = null, BuiltInParameter id = BuiltInParameter.INVALID)
        {
            Definition = new Definition(name);
            this.value = value;
            this.valueString = valueString;
            Id = id;
            StorageType = value is double ? StorageType.Double : value is int ? StorageType.Integer
                : value is string ? StorageType.String : value is ElementId ? StorageType.ElementId : StorageType.None;
        }

        internal BuiltInParameter Id { get; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool HasValue => value != null;

        public double AsDouble() => value is double ? (double)value : 0;
        public int AsInteger() => value is int ? (int)value : 0;
        public string AsString() => value as string;
        public string AsValueString() => valueString;
    }

    public class Element
    {
        ElementId typeId = ElementId.InvalidElementId;

        public Element(Document document, string name)
        {
            Document = document;
            Name = name;
            Id = new ElementId(document.elements.Count + 1);
            document.elements.Add(Id.IntegerValue, this);
        }

        public ElementId Id { get; }
        public Document Document { get; }
        public string Name { get; }
        public Category Category { get; set; }
        public WorksetId WorksetId { get; set; } = new WorksetId(0);

        /// <summary>The stand-in's model: the element's geometry and its parameters in order.</summary>
        public List<GeometryObject> Geometry { get; } = new List<GeometryObject>();
        public List<Parameter> Parameters { get; } = new List<Parameter>();

        public ElementId GetTypeId() => typeId;

        public ElementId ChangeTypeId(ElementId typeId)
        {
            this.typeId = typeId;
            return typeId;
        }

        public IList<Parameter> GetOrderedParameters() => Parameters;
        public Parameter get_Parameter(BuiltInParameter id) => Parameters.FirstOrDefault(p => p.Id == id);
        public Parameter LookupParameter(string name) => Parameters.FirstOrDefault(p => p.Definition.Name == name);
        /// <summary>
        /// The options are ignored here, and an element without geometry gives an empty
        /// GeometryElement, where Revit returns null.
        /// </summary>
        public GeometryElement get_Geometry(Options options) => new GeometryElement(Geometry);
    }

    public class ElementType : Element
    {
        public ElementType(Document document, string name, string familyName) : base(document, name) { FamilyName = familyName; }

        public string FamilyName { get; }
    }

    /// <summary>An instance of a family symbol: its geometry is the symbol's, placed by the transform.</summary>
    public class FamilyInstance : Element
    {
        public FamilyInstance(Document document, ElementType symbol, Transform transform) : base(document, symbol.Name)
        {
            ChangeTypeId(symbol.Id);
            Geometry.Add(new GeometryInstance(symbol, transform));
        }
    }

    /// <summary>A linked model placed in the host document by a transform.</summary>
    public class RevitLinkInstance : Element
    {
        readonly Document linked;
        readonly Transform transform;

        public RevitLinkInstance(Document document, Document linked, Transform transform) : base(document, linked.PathName)
        {
            this.linked = linked;
            this.transform = transform;
            Category = new Category((int)BuiltInCategory.OST_RvtLinks, "RVT Links");
        }

        public Document GetLinkDocument() => linked;
        public Transform GetTransform() => transform;
    }

    public class GraphicsStyle : Element
    {
        public GraphicsStyle(Document document, string name) : base(document, name) { }
    }

    public class View : Element
    {
        public View(Document document, string name) : base(document, name) { }
    }

    public class View3D : View
    {
        public View3D(Document document, string name) : base(document, name) { }
    }

    public class BasePoint : Element
    {
        public BasePoint(Document document, bool isShared, double eastWest, double northSouth, double elevation, double angle)
            : base(document, isShared ? "Survey Point" : "Project Base Point")
        {
            IsShared = isShared;
            Parameters.Add(new Parameter("E/W", eastWest, null, BuiltInParameter.BASEPOINT_EASTWEST_PARAM));
            Parameters.Add(new Parameter("N/S", northSouth, null, BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM));
            Parameters.Add(new Parameter("Elevation", elevation, null, BuiltInParameter.BASEPOINT_ELEVATION_PARAM));
            Parameters.Add(new Parameter("Angle to True North", angle, null, BuiltInParameter.BASEPOINT_ANGLETON_PARAM));
        }

        public bool IsShared { get; }
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }

        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }

    public class Material : Element
    {
        public Material(Document document, string name, Color color) : base(document, name) { Color = color; }

        public Color Color { get; }
        /// <summary>0 (opaque) to 100.</summary>
        public int Transparency { get; set; }
        public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;
    }

    public class AppearanceAssetElement : Element
    {
        readonly Asset asset;

        public AppearanceAssetElement(Document document, Asset asset) : base(document, asset.Name) { this.asset = asset; }

        public Asset GetRenderingAsset() => asset;
    }

    public enum AssetType { Appearance }

    public class AssetSet : IEnumerable
    {
        readonly List<Asset> assets;

        internal AssetSet(List<Asset> assets) { this.assets = assets; }

        public int Size => assets.Count;
        public IEnumerator GetEnumerator() => assets.GetEnumerator();
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        IEnumerable<Element> elements;

        /// <summary>
        /// This collector can be enumerated with no filter applied, which Revit's collector refuses
        /// with an exception.
        /// </summary>
        public FilteredElementCollector(Document document) { elements = document.elements.Values; }

        public FilteredElementCollector OfClass(Type type)
        {
            elements = elements.Where(type.IsInstanceOfType);
            return this;
        }

        public int GetElementCount() => elements.Count();

        public IEnumerator<Element> GetEnumerator() => elements.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ProjectPosition
    {
        public ProjectPosition(double eastWest, double northSouth, double elevation, double angle)
        {
            EastWest = eastWest;
            NorthSouth = northSouth;
            Elevation = elevation;
            Angle = angle;
        }

        public double EastWest { get; }
        public double NorthSouth { get; }
        public double Elevation { get; }
        public double Angle { get; }
    }

    /// <summary>The stand-in keeps one position for the whole project, whatever point it is asked about.</summary>
    public class ProjectLocation
    {
        ProjectPosition position = new ProjectPosition(0, 0, 0, 0);

        public ProjectPosition GetProjectPosition(XYZ point) => position;
        public void SetProjectPosition(XYZ point, ProjectPosition position) { this.position = position; }
    }
}

namespace Autodesk.Revit.Creation
{
    public class Application
    {
        public Autodesk.Revit.DB.Options NewGeometryOptions() => new Autodesk.Revit.DB.Options();
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;

    public enum LanguageType
    {
        English_USA, German, Spanish, French, Italian, Chinese_Simplified, Chinese_Traditional, Japanese, Korean,
        Russian, Czech, Polish, Brazilian_Portuguese,
    }

    public class Application
    {
        readonly Document document;

        internal Application(Document document) { this.document = document; }

        public Autodesk.Revit.Creation.Application Create { get; } = new Autodesk.Revit.Creation.Application();

        /// <summary>The appearance assets of the document's appearance asset elements.</summary>
        public AssetSet get_Assets(AssetType type) =>
            new AssetSet(new FilteredElementCollector(document).OfClass(typeof(AppearanceAssetElement))
                .Select(e => ((AppearanceAssetElement)e).GetRenderingAsset()).ToList());
    }

    public class ControlledApplication
    {
        /// <summary>
        /// A fixed default here unless set, where Revit reports the version actually running.
        /// </summary>
        public string VersionNumber { get; set; } = "2024";
        public LanguageType Language { get; set; } = LanguageType.English_USA;
    }
}
