/*
 * Helpers around the Revit API. They build the per-version Revit folder path under the user's
 * roaming application data and copy the application's appearance assets into a list. They also
 * read asset properties by position or by name, turn a four-double colour property into a Revit
 * Color, and read the active project location's position at a fixed point.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using System.IO;
using System.Collections;

class MultiVerFunc
{
    #region 获取初始文件夹
    /// <summary>
    /// The final folder name is "Autodesk Revit " followed by the running application's version
    /// number string, under Autodesk\Revit in roaming application data.
    /// </summary>
    public static string GetRevitInitPath(UIControlledApplication revitApp)
        {
        return Path.Combine(
         Environment.GetFolderPath(
           Environment.SpecialFolder.ApplicationData),"Autodesk\\Revit\\Autodesk Revit "+ revitApp.ControlledApplication.VersionNumber); 
        }
    #endregion

    #region 获取工程文档中的属性集
    public static IList<Asset> GetDocAssets(Document document)
        {    
           


            // The assets come from the application reached through the document, not from the
            // document's own elements.
            AssetSet assets = document.Application.get_Assets(AssetType.Appearance);
            IEnumerator iter = assets.GetEnumerator();
            // Capacity is preset to the set's size so filling the list never makes it grow again.
            IList<Asset> assetList = new List<Asset>(assets.Size);
            while (iter.MoveNext())
            {
                // Every item is cast to Asset; an element of any other type would throw
                // InvalidCastException.
                assetList.Add((Asset)iter.Current);
            }
            return assetList;
        }
    #endregion

    public static AssetProperty FindAssetByIndex(Asset asset,int index)
    {
        // Asset derives from AssetProperties, so the indexer reads a property by position.
        return asset[index];
    }

    public static AssetProperty FindAssetByName(Asset asset,string strName)
    {
        // Reads a property through the name indexer, as the index version above does by position.
        return asset[strName];
    }

    public static Autodesk.Revit.DB.Color GetColorByAsset(AssetPropertyDoubleArray4d asset)
    {
        // Uses only the first three components. Each is scaled by 255, truncated by the uint cast
        // and masked to a byte: 0.5 becomes 127.5, then 127; 1.0 becomes 255; 1.2 becomes 306,
        // then 50. The fourth value is ignored.
        return new Color((byte)((uint)(asset.GetValueAsDoubles()[0] * 255) & 0xFF),
               (byte)((uint)(asset.GetValueAsDoubles()[1] * 255) & 0xFF),
               (byte)((uint)(asset.GetValueAsDoubles()[2] * 255) & 0xFF)
               );
    }

    public static AssetPropertyType GetAssetPropertyType()
    {
        return AssetPropertyType.Double4;
    }

    public static ProjectPosition GetProjectPosition(Document doc)
    {
        // Reads the position at a point on the origin's vertical axis with a fixed small Z, from
        // the document's active location.
        return doc.ActiveProjectLocation.GetProjectPosition(new XYZ(0,0,0.032808398544653276));
    }
}
