// A plain stand-in of the Revit API's appearance assets, not Autodesk's code: named properties that hold the
// values they are given, and the assets connected to them (a colour's bitmap).
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Visual
{
    public enum AssetPropertyType { Double4, String, Asset }

    public class AssetProperty
    {
        readonly List<AssetProperty> connected = new List<AssetProperty>();

        internal AssetProperty(string name, AssetPropertyType type) { Name = name; Type = type; }

        public string Name { get; }
        public AssetPropertyType Type { get; }
        public int NumberOfConnectedProperties => connected.Count;

        public AssetProperty GetConnectedProperty(int index) => connected[index];

        /// <summary>Stand-in: connects an asset, such as a bitmap, to this property.</summary>
        public void AddConnectedAsset(Asset asset) { connected.Add(asset); }
    }

    public class AssetPropertyDoubleArray4d : AssetProperty
    {
        readonly double[] values;

        public AssetPropertyDoubleArray4d(string name, double red, double green, double blue, double alpha)
            : base(name, AssetPropertyType.Double4) { values = new[] { red, green, blue, alpha }; }

        public IList<double> GetValueAsDoubles() => values;
    }

    public class AssetPropertyString : AssetProperty
    {
        public AssetPropertyString(string name, string value) : base(name, AssetPropertyType.String) { Value = value; }

        public string Value { get; }
    }

    public class AssetProperties : AssetProperty
    {
        readonly List<AssetProperty> properties;

        internal AssetProperties(string name, AssetProperty[] properties) : base(name, AssetPropertyType.Asset)
        {
            this.properties = properties.ToList();
        }

        public int Size => properties.Count;
        public AssetProperty this[int index] => properties[index];
        public AssetProperty this[string name] => properties.FirstOrDefault(p => p.Name == name);
    }

    public class Asset : AssetProperties
    {
        public Asset(string name, params AssetProperty[] properties) : base(name, properties) { }
    }
}
