using System.Collections.Generic;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;

namespace RevitExporter
{
    class TextureInfo
    {
        // The image file: its source path, made relative to the model file when the export finishes.
        public string strPath = "";

        // One id for every material that uses the same source file.
        public uint idTexture = 0;
    }

    class MaterialInfo
    {
        public ulong UID;
        public string Name;
        public Color Color;

        // 0 (opaque) to 1.
        public double Transparency;

        public TextureInfo ColorTexture = new TextureInfo();
    }

    // The materials met in an export, each under the UIDs it was selected by.
    class RevitMaterialManager
    {
        // Materials of one name are written as one: the first one met.
        public bool MergeIfcMaterials = false;

        // The materials in the order they were first met.
        public List<MaterialInfo> UsedMaterials = null;

        private Dictionary<ulong, MaterialInfo> materials = null;
        private Dictionary<string, MaterialInfo> materialsByName = null;
        private Dictionary<string, uint> textureIds = null;

        public void Init(Document document)
        {
            UsedMaterials = new List<MaterialInfo>();
            materials = new Dictionary<ulong, MaterialInfo>();
            materialsByName = new Dictionary<string, MaterialInfo>();
            textureIds = new Dictionary<string, uint>();
        }

        public MaterialInfo GetMaterial(ulong materialUID)
        {
            return materials[materialUID];
        }

        // Each form registers the material on first sight and returns the UID that becomes current.
        public ulong SelectMaterial(ulong materialUID, MaterialNode node, Document document)
        {
            if (!materials.ContainsKey(materialUID))
            {
                Material material = document.GetElement(node.MaterialId) as Material;
                Register(materialUID, null == material ? "Default" : material.Name, node.GetAppearance(), node.Color, node.Transparency);
            }
            return materials[materialUID].UID;
        }

        public ulong SelectMaterial(ulong materialUID, Face face, Document document)
        {
            if (!materials.ContainsKey(materialUID))
            {
                Material material = document.GetElement(face.MaterialElementId) as Material;
                if (null == material)
                {
                    Register(materialUID, "Default", null, new Color(128, 128, 128), 0);
                }
                else
                {
                    AppearanceAssetElement appearance = document.GetElement(material.AppearanceAssetId) as AppearanceAssetElement;
                    Register(materialUID, material.Name, appearance?.GetRenderingAsset(), material.Color, material.Transparency / 100.0);
                }
            }
            return materials[materialUID].UID;
        }

        // A decal's material is its type: named after it, its image file the texture.
        public ulong SelectMaterial(Element decalElement)
        {
            ElementId typeId = decalElement.GetTypeId();
            ulong materialUID = ((ulong)decalElement.Document.GetHashCode() << 32) | ((ulong)typeId.IntegerValue & 0x00000000ffffffff);
            if (!materials.ContainsKey(materialUID))
            {
                Element decalType = decalElement.Document.GetElement(typeId);
                Register(materialUID, decalType.Name, null, new Color(255, 255, 255), 0);
                SetTexture(materials[materialUID], decalType.LookupParameter("Source")?.AsString());
            }
            return materials[materialUID].UID;
        }

        // Replaces the characters that a file name or a URI can't hold, and, without unicode support, non-ASCII ones.
        public static string CleanPath(string fileName, bool unicodeSupport)
        {
            StringBuilder clean = new StringBuilder(fileName.Length);
            foreach (char c in fileName)
            {
                clean.Append(("\\/:*?\"<>|# ".IndexOf(c) >= 0 || (!unicodeSupport && c > 127)) ? '_' : c);
            }
            return clean.ToString();
        }

        private void Register(ulong materialUID, string name, Asset appearance, Color color, double transparency)
        {
            MaterialInfo info;
            if (!MergeIfcMaterials || !materialsByName.TryGetValue(name, out info))
            {
                info = new MaterialInfo { UID = materialUID, Name = name, Color = color, Transparency = transparency };
                ReadAppearance(info, appearance);
                if (!materialsByName.ContainsKey(name))
                {
                    materialsByName.Add(name, info);
                }
                UsedMaterials.Add(info);
            }
            materials.Add(materialUID, info);
        }

        // The colour and the image of the appearance's generic diffuse, where it has them.
        private void ReadAppearance(MaterialInfo info, Asset appearance)
        {
            AssetProperty diffuse = null == appearance ? null : MultiVerFunc.FindAssetByName(appearance, "generic_diffuse");
            if (null == diffuse)
            {
                return;
            }
            if (diffuse.Type == MultiVerFunc.GetAssetPropertyType())
            {
                info.Color = MultiVerFunc.GetColorByAsset((AssetPropertyDoubleArray4d)diffuse);
            }
            if (diffuse.NumberOfConnectedProperties > 0)
            {
                AssetPropertyString bitmap = MultiVerFunc.FindAssetByName((Asset)diffuse.GetConnectedProperty(0), "unifiedbitmap_Bitmap") as AssetPropertyString;
                SetTexture(info, bitmap?.Value);
            }
        }

        private void SetTexture(MaterialInfo info, string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            uint id;
            if (!textureIds.TryGetValue(path, out id))
            {
                id = (uint)textureIds.Count + 1;
                textureIds.Add(path, id);
            }
            info.ColorTexture.strPath = path;
            info.ColorTexture.idTexture = id;
        }
    }
}
