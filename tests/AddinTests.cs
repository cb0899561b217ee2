/*
 * Checks the add-in's start-up and a few of its helpers against the stub Revit API. Starting must
 * register one push button per command, and each button's assembly and class name must build an
 * IExternalCommand. Asset properties must be found by name and by index, and a diffuse colour must
 * become bytes. The project position must be read from the active location, and a window object
 * with no native window must dispose without calling user32.
 */
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using DrarazoCLI;
using Xunit;

namespace RevitExporter.Tests
{
    public class AddinTests
    {
        [Fact]
        public void OnStartupRegistersAButtonForEachCommand()
        {
            UIControlledApplication revit = Models.Start();

            Assert.Same(revit, CsAddpanel.m_application);
            PushButton[] buttons = revit.GetRibbonPanels().SelectMany(panel => panel.GetItems()).OfType<PushButton>().ToArray();
            // There must be exactly two buttons across all panels, model export before debug
            // trace, so a new command needs its class added here.
            Assert.Equal(new[] { typeof(ExportModelCommand).FullName, typeof(ExportDebugTraceCommand).FullName }, buttons.Select(b => b.ClassName));
            foreach (PushButton button in buttons)
            {
                // AssemblyName must be a path that loads and ClassName a full type name that
                // reflection can build, so moving or renaming a command class breaks this test.
                Assert.IsAssignableFrom<IExternalCommand>(Assembly.LoadFrom(button.AssemblyName).CreateInstance(button.ClassName));
            }
        }

        [Fact]
        public void AssetColourIsFoundByNameAndIndexAndScaledToBytes()
        {
            AssetPropertyDoubleArray4d diffuse = new AssetPropertyDoubleArray4d("generic_diffuse", 0.5, 1.0, 0.2, 1);
            Asset asset = new Asset("Brick", new AssetPropertyString("description", "brick"), diffuse);

            Assert.Same(diffuse, MultiVerFunc.FindAssetByName(asset, "generic_diffuse"));
            // The index is zero-based: 1 is the second property, after the description.
            Assert.Same(diffuse, MultiVerFunc.FindAssetByIndex(asset, 1));
            Color color = MultiVerFunc.GetColorByAsset(diffuse);
            // Each channel is scaled by 255 with the fraction dropped: 0.5 gives 127.5 and so 127,
            // 1.0 gives 255, and 0.2 gives 51.
            Assert.Equal(new byte[] { 127, 255, 51 }, new[] { color.Red, color.Green, color.Blue });
        }

        [Fact]
        public void ProjectPositionIsTheActiveLocations()
        {
            Document document = Models.NewProject();
            document.ActiveProjectLocation.SetProjectPosition(XYZ.Zero, new ProjectPosition(10, 20, 3, 0.5));

            ProjectPosition position = MultiVerFunc.GetProjectPosition(document);

            Assert.Equal(new[] { 10, 20, 3, 0.5 }, new[] { position.EastWest, position.NorthSouth, position.Elevation, position.Angle });
        }

        [Fact]
        public void DisposeWithoutANativeWindowDoesNotCallUser32()
        {
            // user32.dll is not on this machine: a call into it would throw.
            new DrarazoWndCLI("caption").Dispose();
        }
    }
}
