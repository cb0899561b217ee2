/*
 * Gathers Revit render geometry into meshes grouped by material key, as an IExportContext that
 * Revit's exporter drives through Start, the node callbacks and Finish. Start puts the main
 * document on a document stack and the project-location transform on a transform stack. Link and
 * instance callbacks push onto and pop from these stacks, and every mesh is built with the
 * transform on top of the stack at that moment. A material key holds a document hash in its high
 * 32 bits and a material element id in its low 32 bits, so equal ids from different linked
 * documents get separate mesh lists. IsSolidsPass picks one of two passes: the normal pass skips
 * structural elements and sets HasSolids, while the solids pass exports only structural elements
 * and links.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using System.Text;
using System.IO;

namespace RevitExporter
{
	internal class ExportContextExport: IExportContext
	{
		private OptionsExporter exportingOptions = null;
		private Options geometryOptions = null;
		private Document mainDocument = null;
		/// <summary>
		/// Its top is the world transform for the geometry now arriving, and its bottom entry, set
		/// by Start, is the project-location transform. Each push in the instance, link and
		/// geometry-instance handlers is paired with a pop.
		/// </summary>
		private Stack<Transform> transformationStack = new Stack<Transform>();

		/// <summary>
		/// Its top is the document whose elements are being visited, and it changes with each link;
		/// element lookups and material selection read it.
		/// </summary>
		private Stack<Document> documentStack = new Stack<Document>();

		/// <summary>
		/// Ids of decals already built, so a decal met again in the same context is not built
		/// twice; the ids are bare element ids, without the document part.
		/// </summary>
		private HashSet<int> exportedDecals = new HashSet<int>();

		/// <summary>
		/// Reset at each instance begin and set when a polymesh arrives or a structural element is
		/// tessellated; at instance end it decides whether the instance transform is recorded.
		/// </summary>
		private bool hasGeometry = false;

		private int modelNodeId = 0;

		/// <summary>
		/// Instance transforms keyed by the counter modelNodeId, starting at 1 after Start resets
		/// the counter to 0.
		/// </summary>
		private Dictionary<int, Transform> modelNodes = new Dictionary<int, Transform>();

		private RevitMaterialManager materialManager = null;

		/// <summary>
		/// ulong.MaxValue means nothing is selected, so any real key compares as different and
		/// forces a selection.
		/// </summary>
		private ulong currentDocumentUID = ulong.MaxValue;
		private ulong currentMaterialUID = ulong.MaxValue;
		
		/// <summary>
		/// Copied onto every mesh built; set from the category at element begin and forced true
		/// inside CAD link instances.
		/// </summary>
		private bool isElementDoubleSided = false;
		// The current element's own flag, from its category; an instance's end returns to it.
		private bool isCategoryDoubleSided = false;

		/// <summary>
		/// Keys are the values returned by materialManager.SelectMaterial, and each list gathers
		/// meshes of one material across all elements.
		/// </summary>
		private Dictionary<ulong, IList<IRevitMesh>> materialIdToMeshes = new Dictionary<ulong, IList<IRevitMesh>>();		
		/// <summary>
		/// Null until the first material is selected.
		/// </summary>
		private IList<IRevitMesh> currentMeshes = null;
		
		/// <summary>
		/// Set by the caller before an export; HasSolids reports that the normal pass skipped at
		/// least one structural element.
		/// </summary>
		public bool IsSolidsPass = false;
		public bool HasSolids = false;
		private int nSolids = 0;
		private readonly Stopwatch clock = new Stopwatch();
		private ulong nVertices = 0uL;
		private unsafe tagMapModelData* m_pModelData;

		public StreamWriter streamWriter = null;
		public int numEle = 0;

		/// <summary>
		/// Rebuilds the document part of material keys from the top document and clears the
		/// material key, so the next material callback selects again even when its id equals the
		/// last one.
		/// </summary>
		private void SelectCurrentDocument()
		{
			currentDocumentUID = ulong.MaxValue;
			currentMaterialUID = ulong.MaxValue;

			if (this.documentStack.Count > 0)
			{
				// The hash goes into the high 32 bits, e.g. a hash of 0x1234 gives
				// 0x0000123400000000; with an empty stack both keys stay ulong.MaxValue.
				ulong documentUID = (ulong)documentStack.Peek().GetHashCode() << 32;
				currentDocumentUID = documentUID & 0xFFFFFFFF00000000uL;
			}
		}

		/// <summary>
		/// Reuses the list for this key when one exists, otherwise registers a new one with
		/// capacity 100, so meshes of a material met again keep accumulating in the same list.
		/// </summary>
		private void SelectCurrentMaterial(ulong materialUID)
		{
			this.currentMaterialUID = materialUID;
			if (!materialIdToMeshes.TryGetValue(materialUID, out currentMeshes))
			{
				currentMeshes = new List<IRevitMesh>(100);
				materialIdToMeshes.Add(currentMaterialUID, currentMeshes);
			}
		}

		private ulong GetElementUID(ElementId eId)
		{
			// Masked to the low 32 bits, so a negative id (-1, no material) keeps the document part of
			// the key.
			ulong elementId = (ulong)eId.IntegerValue & 0x00000000ffffffff;
			// E.g. document part 0x0000123400000000 with id 5 gives 0x0000123400000005, and with
			// id -1 gives 0x00001234FFFFFFFF.
			return currentDocumentUID | elementId;
		}

		/// <summary>
		/// Rewrites each non-empty color texture path to textures\ plus the cleaned file name, the
		/// same name CollectTextures gives its copy. CollectTextures copies from the absolute
		/// paths, so it needs them before this rewrite.
		/// </summary>
		private void MakeTexturePathsRelative(List<MaterialInfo> usedMaterials)
		{
			for (int i = 0; i < usedMaterials.Count; i++)
			{
				MaterialInfo materialInfo = usedMaterials[i];
				if (materialInfo.ColorTexture.strPath != "")
				{
					materialInfo.ColorTexture.strPath = "textures\\" + RevitMaterialManager.CleanPath(Path.GetFileName(materialInfo.ColorTexture.strPath), exportingOptions.UnicodeSupport);
				}
			}
		}

		/// <summary>
		/// Copies each distinct non-empty color texture once into a textures folder beside the
		/// output file; the folder is created on the first iteration even if every path is empty.
		/// </summary>
		private void CollectTextures(List<MaterialInfo> usedMaterials)
		{
			Dictionary<string, int> copiedPaths = new Dictionary<string, int>();
			bool createDirectory = true;
			for (int i = 0; i < usedMaterials.Count; i++)
			{
				string strPath = usedMaterials[i].ColorTexture.strPath;
				string directory = Path.GetDirectoryName(exportingOptions.FilePath) + Path.DirectorySeparatorChar + "textures";
				if (createDirectory)
				{
					createDirectory = false;
					try
					{
						Directory.CreateDirectory(directory);
					}
					catch (Exception ex)
					{
						MyException.ShowException(ex);
					}
				}
				// Duplicate source paths are copied once; two different sources with the same
				// cleaned file name yield one copy, because the second finds the target already
				// there.
				if (!copiedPaths.ContainsKey(strPath) && strPath != "")
				{
					copiedPaths.Add(usedMaterials[i].ColorTexture.strPath, i);
					if (strPath != "")
					{
						string fileName = directory + Path.DirectorySeparatorChar + RevitMaterialManager.CleanPath(Path.GetFileName(strPath), exportingOptions.UnicodeSupport);
						if (!File.Exists(fileName))
						{
							try
							{
								// A failed copy is reported and the loop goes on with the next
								// material.
								File.Copy(strPath, fileName);
							}
							catch (Exception ex)
							{
								MyException.ShowException(ex);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Builds the root world transform: it takes the base point whose IsShared flag matches
		/// insertionPoint (0 picks the non-shared one), composes its inverse with the project
		/// position, and returns that.
		/// </summary>
		private Transform GetProjectLocationTransform(int insertionPoint)
		{
			Transform transform = Transform.Identity;
			IEnumerator<Element> enumerator = new FilteredElementCollector(mainDocument).OfClass(typeof(BasePoint)).GetEnumerator();
			while (enumerator.MoveNext())
			{
				try
				{
					if (enumerator.Current is BasePoint basePoint)
					{
						// When several base points match, the last one wins; an exception on one
						// base point is reported and the others are still read.
						if (basePoint.IsShared == (insertionPoint != 0))
						{
							double northAngle = 0.0;
							Parameter parameter = basePoint.get_Parameter(BuiltInParameter.BASEPOINT_ANGLETON_PARAM);
							if (parameter != null)
							{
								northAngle = parameter.AsDouble();
							}
							// The north angle is negated before building the rotation.
							transform = GetTransformFromLocation(basePoint.get_Parameter(BuiltInParameter.BASEPOINT_EASTWEST_PARAM).AsDouble(), basePoint.get_Parameter(BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM).AsDouble(), basePoint.get_Parameter(BuiltInParameter.BASEPOINT_ELEVATION_PARAM).AsDouble(), 0.0 - northAngle);
						}
					}
				}
				catch (Exception ex)
				{
					MyException.ShowException(ex);
				}
			}
			ProjectPosition projectPosition = MultiVerFunc.GetProjectPosition(mainDocument);
			double angle = projectPosition.Angle;
			double elevation = projectPosition.Elevation;
			double northSouth = projectPosition.NorthSouth;
			double eastWest = projectPosition.EastWest;
			Transform rotation = Transform.CreateRotation(XYZ.BasisZ, angle);
			Transform position = Transform.CreateTranslation(new XYZ(eastWest, northSouth, elevation)) * rotation;
			// With no matching base point, transform stays Identity and the result is the project
			// position alone.
			return transform.Inverse * position;
		}

		/// <summary>
		/// Multiplication order means a point is rotated about Z first and then translated.
		/// </summary>
		private Transform GetTransformFromLocation(double eastWest, double northSouth, double elevation, double northAngle)
		{
			Transform rotation = Transform.CreateRotation(XYZ.BasisZ, northAngle);
			return Transform.CreateTranslation(new XYZ(eastWest, northSouth, elevation)) * rotation;
		}

		/// <summary>
		/// Reads the element's geometry with the Fine, reference-computing options and tessellates
		/// its solids, instead of waiting for polymeshes from the exporter.
		/// </summary>
		private void ExportSolids(Element element)
		{
			foreach (GeometryObject geometryObject in element.get_Geometry(geometryOptions))
			{
				ExportGeometryObject(geometryObject);
			}
		}

		/// <summary>
		/// Skips null, invisible and "Light Source" styled objects; recurses into geometry
		/// instances with their transform pushed for the symbol geometry and popped afterwards.
		/// Only solids produce meshes, so curves and other objects are ignored.
		/// </summary>
		private void ExportGeometryObject(GeometryObject geometryObject)
		{
			if (geometryObject != null && geometryObject.Visibility == Visibility.Visible && !(documentStack.Peek().GetElement(geometryObject.GraphicsStyleId) is GraphicsStyle graphicsStyle && graphicsStyle.Name.Contains("Light Source")))
			{
				GeometryInstance geometryInstance = geometryObject as GeometryInstance;
				if (geometryInstance != null)
				{
					transformationStack.Push(transformationStack.Peek().Multiply(geometryInstance.Transform));
					GeometryElement symbolGeometry = geometryInstance.GetSymbolGeometry();
					if (symbolGeometry != null)
					{
						foreach (GeometryObject symbolObject in symbolGeometry)
						{
							ExportGeometryObject(symbolObject);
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

		private void ExportSolid(Solid solid)
		{
			for (int i = 0; i < solid.Faces.Size; i++)
			{
				Face face = solid.Faces[i];
				if (face != null)
				{
					// The tessellation factor scales with the export's level of detail over a
					// fixed divider.
					double factor = exportingOptions.LevelOfDetail / OptionsGlobal.ManualTessellatorDivider;
					Mesh mesh = face.Triangulate(factor);
					// Invalid meshes are excluded; meshes with any other visibility are kept.
					if (mesh != null && mesh.Visibility != Visibility.Invalid)
					{
						ulong materialUID = GetElementUID(face.MaterialElementId);
						// The material manager is asked only when the face's key differs from the
						// current one, so runs of faces with the same material reuse the selected
						// list.
						if (currentMaterialUID != materialUID)
						{
							SelectCurrentMaterial(materialManager.SelectMaterial(materialUID, face, documentStack.Peek()));
						}
						IRevitMesh revitMesh = new RevitMeshSIMD(transformationStack.Peek(), mesh);
						revitMesh.SetDoubleSided(isElementDoubleSided);
						nVertices += (ulong)revitMesh.GetVerticesCount();
						currentMeshes.Add(revitMesh);
					}
				}
			}
		}

		/// <summary>
		/// An element is a decal when its type's family name equals the decal family name for the
		/// running application's language.
		/// </summary>
		private bool IsElementDecal(Element element)
		{
			ElementId typeId = element.GetTypeId();
			ElementType elementType = documentStack.Peek().GetElement(typeId) as ElementType;
			if (elementType != null && elementType.FamilyName == GetLocalizedDecalName(CsAddpanel.m_application.ControlledApplication.Language))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Counts geometry objects whose runtime type name is Arc; exactly two arcs mean curved.
		/// Any other count, or an exception while reading, gives flat.
		/// </summary>
		private bool IsDecalCurved(Element element)
		{
			GeometryElement geometryElement = element.get_Geometry(geometryOptions);
			try
			{
				int arcCount = 0;
				foreach (GeometryObject current in geometryElement)
				{
					if (current.GetType().Name == "Arc")
					{
						arcCount++;
					}
				}
				return arcCount == 2;
			}
			catch (Exception ex)
			{
				MyException.ShowException(ex);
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
		/// Builds a double-sided quad from the origins of the decal's Line objects, so it expects
		/// four lines giving corners 0 to 3. It selects the decal's own material, replacing the
		/// current one.
		/// </summary>
		private void ExportDecalFlat(Element decalElement)
		{
			exportedDecals.Add(decalElement.Id.IntegerValue);
			currentMaterialUID = materialManager.SelectMaterial(decalElement);
			SelectCurrentMaterial(currentMaterialUID);
			Transform transform = transformationStack.Peek();
			GeometryElement geometryElement = decalElement.get_Geometry(geometryOptions);
			List<XYZ> points = new List<XYZ>(4);
			foreach (GeometryObject current in geometryElement)
			{
				if (current.GetType().Name == "Line" && current is Line line)
				{
					points.Add(line.Origin);
				}
			}
			// Two triangles, (0,2,1) and (0,3,2), sharing the diagonal from corner 0 to corner 2.
			List<int> facetIndices = new List<int>(6)
			{
				0,
				2,
				1,
				0,
				3,
				2
			};
			// Corner 0 maps to the texture's (0,1), corner 1 to (1,1), corner 2 to (1,0) and
			// corner 3 to (0,0).
			List<UV> textureUVs = new List<UV>(4)
			{
				new UV(0.0, 1.0),
				new UV(1.0, 1.0),
				new UV(1.0, 0.0),
				new UV(0.0, 0.0)
			};
			IRevitMesh revitMesh = new RevitMeshSIMD(transform, points, facetIndices, null, textureUVs);
			revitMesh.SetDoubleSided(isDoubleSided: true);
			currentMeshes.Add(revitMesh);
		}

		/// <summary>
		/// Builds a double-sided strip between the two boundary arcs of a curved decal, with UVs
		/// spread evenly along each arc, and selects the decal's own material.
		/// </summary>
		private void ExportDecalCurved(Element decalElement)
		{
			exportedDecals.Add(decalElement.Id.IntegerValue);
			currentMaterialUID = materialManager.SelectMaterial(decalElement);
			SelectCurrentMaterial(currentMaterialUID);
			Transform transform = transformationStack.Peek();
			GeometryElement geometryElement = decalElement.get_Geometry(geometryOptions);
			Arc arc1 = null;
			Arc arc2 = null;
			bool isVertical = true;
			bool first = true;
			foreach (GeometryObject current in geometryElement)
			{
				if (current.GetType().Name == "Arc")
				{
					// isVertical ends true only if no arc is the first geometry object; when the
					// first object is an arc it becomes false and stays false.
					isVertical = isVertical && !first;
					if (arc1 == null)
					{
						arc1 = (Arc)current;
					}
					else
					{
						arc2 = (Arc)current;
					}
				}
				first = false;
			}
			IList<XYZ> points1 = arc1.Tessellate();
			IList<XYZ> points2 = arc2.Tessellate();
			int count1 = points1.Count;
			int count2 = points2.Count;
			int pointCount = count2 + count1;
			// Each of the count1-1 segments between the arcs becomes two triangles, six indices, so
			// 4 points per arc give 18 indices.
			int indexCount = count1 * 6 - 6;
			List<XYZ> points = new List<XYZ>(pointCount);
			List<UV> uvs = new List<UV>(pointCount);
			// E.g. count1 = 4 gives step 1/3, so vertical u values along the first arc are 1,
			// 0.667, 0.333 and 0.
			double step = 1.0 / (count1 - 1);
			for (int i = 0; i < count1; i++)
			{
				points.Add(points1[i]);
				// Vertical: the first arc lies along v = 1 with u falling, the second along v = 0
				// with u rising. Otherwise the first lies along u = 0 with v falling, the second
				// along u = 1 with v rising.
				if (isVertical)
				{
					uvs.Add(new UV(1.0 - i * step, 1.0));
				}
				else
				{
					uvs.Add(new UV(0.0, 1.0 - i * step));
				}
			}
			step = 1.0 / (count2 - 1);
			for (int i = 0; i < count2; i++)
			{
				points.Add(points2[i]);
				if (isVertical)
				{
					uvs.Add(new UV(i * step, 0.0));
				}
				else
				{
					uvs.Add(new UV(1.0, i * step));
				}
			}
			List<int> indices = new List<int>(indexCount);
			// The second arc is walked backwards from its last index (count1*2-1), which
			// assumes both arcs tessellate to the same point count and run in opposite
			// directions.
			for (int j = 0, k = count1 * 2 - 1; j < count1 - 1; j++, k--)
			{
				// With count1 = 4 the first pass adds triangles (0,1,7) and (1,6,7), pairing point
				// j of arc one with point k of arc two.
				indices.Add(j);
				indices.Add(j + 1);
				indices.Add(k);
				indices.Add(j + 1);
				indices.Add(k - 1);
				indices.Add(k);
			}
			IRevitMesh revitMesh = new RevitMeshSIMD(transform, points, indices, null, uvs);
			revitMesh.SetDoubleSided(isDoubleSided: true);
			currentMeshes.Add(revitMesh);
		}

		/// <summary>
		/// True for seven category ids: structural framing, stairs railing and five given as raw
		/// numbers. This decides which elements belong to the solids pass.
		/// </summary>
		private bool IsElementStructural(Element element)
		{
			Category category = element.Category;
			if (category != null)
			{
				int integerValue = category.Id.IntegerValue;
				if (integerValue == (int)BuiltInCategory.OST_StructuralFraming
					|| integerValue == -2000175
					|| integerValue == -2000017
					|| integerValue == -2000018
					|| integerValue == -2000019
					|| integerValue == -2000020
					|| integerValue == (int)BuiltInCategory.OST_StairsRailing)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// True for a subset of the ids that IsElementStructural accepts.
		/// </summary>
		private bool IsElementRailings(Element element)
		{
			Category category = element.Category;
			if (category != null)
			{
				int integerValue = category.Id.IntegerValue;
				if (integerValue == -2000175 || integerValue == (int)BuiltInCategory.OST_StairsRailing)
				{
					return true;
				}
			}
			return false;
		}

		private bool IsElementLink(Element element)
		{
			Category category = element.Category;
			if (category != null)
			{
				int integerValue = category.Id.IntegerValue;
				if (integerValue == (int)BuiltInCategory.OST_RvtLinks)
				{
					return true;
				}
			}
			return false;
		}

		private bool IsElementInInteriorCategory(Element element)
		{
			Category category = element.Category;
			if (category != null)
			{
				int integerValue = category.Id.IntegerValue;
				if (integerValue == (int)BuiltInCategory.OST_Furniture
					|| integerValue == (int)BuiltInCategory.OST_Casework
					|| integerValue == (int)BuiltInCategory.OST_ElectricalEquipment
					|| integerValue == (int)BuiltInCategory.OST_ElectricalFixtures
					|| integerValue == (int)BuiltInCategory.OST_FurnitureSystems
					|| integerValue == (int)BuiltInCategory.OST_MechanicalEquipment
					|| integerValue == (int)BuiltInCategory.OST_PlumbingFixtures
					|| integerValue == (int)BuiltInCategory.OST_SpecialityEquipment
					|| integerValue == (int)BuiltInCategory.OST_DuctTerminal
					|| integerValue == (int)BuiltInCategory.OST_TelephoneDevices
					|| integerValue == (int)BuiltInCategory.OST_NurseCallDevices
					|| integerValue == (int)BuiltInCategory.OST_SecurityDevices
					|| integerValue == (int)BuiltInCategory.OST_CommunicationDevices
					|| integerValue == (int)BuiltInCategory.OST_FireAlarmDevices
					|| integerValue == (int)BuiltInCategory.OST_DataDevices
					|| integerValue == (int)BuiltInCategory.OST_LightingDevices
					|| integerValue == (int)BuiltInCategory.OST_GenericModel
					|| integerValue == (int)BuiltInCategory.OST_LightingFixtures)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Walks up to the top-level category so subcategories share their parent's setting, then
		/// checks ceilings, site and one raw id.
		/// </summary>
		private bool IsElementInDoubleSidedCategory(Element element)
		{
			Category category = element.Category;
			if (category != null)
			{
				Category parent = category;
				while (parent.Parent != null)
				{
					parent = parent.Parent;
				}
				int integerValue = parent.Id.IntegerValue;
				if (integerValue == (int)BuiltInCategory.OST_Ceilings || integerValue == (int)BuiltInCategory.OST_Site || integerValue == -2000182)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The geometry options use Fine detail with references and serve the solids and decal
		/// geometry reads. debug.txt in the output folder is opened for overwrite in UTF-8 and
		/// closed in Finish.
		/// </summary>
		public unsafe ExportContextExport(Document document, OptionsExporter exportingOptions, tagMapModelData* pModelData)
		{
			IsSolidsPass = false;
			HasSolids = false;
			streamWriter = null;
			numEle = 0;
			this.m_pModelData = pModelData;
			mainDocument = document;
			this.exportingOptions = exportingOptions;
			materialManager = new RevitMaterialManager();
			materialManager.Init(document);
			materialManager.MergeIfcMaterials = exportingOptions.MergeIfcMaterials;
			geometryOptions = mainDocument.Application.Create.NewGeometryOptions();
			geometryOptions.ComputeReferences = true;
			geometryOptions.DetailLevel = ViewDetailLevel.Fine;
			streamWriter = new StreamWriter(Path.Combine(Path.GetDirectoryName(exportingOptions.FilePath), "debug.txt"), false, Encoding.UTF8, 11048576);
		}

		/// <summary>
		/// Returns the decal family name for the given language, falling back to the English name
		/// for languages not listed.
		/// </summary>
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
				return "??";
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
			return "Decal";
		}

		/// <summary>
		/// Resets the stacks, node counter, clock and solids counters. The decal ids and mesh lists
		/// are not cleared, so a second run on the same instance adds to them. IsSolidsPass keeps
		/// whatever the caller set.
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
			clock.Reset();
			clock.Start();
			HasSolids = false;
			nSolids = 0;
			return true;
		}

		public virtual void Finish()
		{
			streamWriter.Close();
			this.clock.Stop();
		}

		/// <summary>
		/// The export is never cancelled from here.
		/// </summary>
		public virtual bool IsCanceled()
		{
			return false;
		}

		public virtual RenderNodeAction OnViewBegin(ViewNode node)
		{
			// The solids pass can tessellate at a different level of detail than the normal pass.
			node.LevelOfDetail = IsSolidsPass ? exportingOptions.GetSolidsLOD() : exportingOptions.LevelOfDetail;
			return RenderNodeAction.Proceed;
		}

		public virtual void OnViewEnd(ElementId elementId)
		{
		}

		public virtual void OnRPC(RPCNode node)
		{
		}

		/// <summary>
		/// A symbol whose runtime type name is CADLinkType makes its geometry double-sided until
		/// the instance ends.
		/// </summary>
		public virtual RenderNodeAction OnInstanceBegin(InstanceNode node)
		{
			ElementId symbolId = node.GetSymbolGeometryId().SymbolId;
			Element element = documentStack.Peek().GetElement(symbolId);
			if (element != null && element.GetType().Name == "CADLinkType")
			{
				isElementDoubleSided = true;
			}
			transformationStack.Push(transformationStack.Peek().Multiply(node.GetTransform()));
			hasGeometry = false;
			return RenderNodeAction.Proceed;
		}

		public virtual void OnInstanceEnd(InstanceNode node)
		{
			// The popped transform is the instance's world transform. The double-sided flag goes
			// back to the element's category value, which undoes the CAD override.
			Transform transform = transformationStack.Pop();
			isElementDoubleSided = isCategoryDoubleSided;
			if (hasGeometry)
			{
				modelNodes.Add(++modelNodeId, transform);
			}
		}

		/// <summary>
		/// Pushes the linked document and its transform, then re-keys materials so the link's
		/// material ids do not merge with the host's.
		/// </summary>
		public virtual RenderNodeAction OnLinkBegin(LinkNode node)
		{
			documentStack.Push(node.GetDocument());
			transformationStack.Push(transformationStack.Peek().Multiply(node.GetTransform()));
			SelectCurrentDocument();
			return RenderNodeAction.Proceed;
		}

		public virtual void OnLinkEnd(LinkNode node)
		{
			documentStack.Pop();
			transformationStack.Pop();
			// Runs after the pop so the key again reflects the parent document.
			SelectCurrentDocument();
		}

		/// <summary>
		/// Normal pass: interior elements are skipped when the option is set, structural elements
		/// are skipped and mark HasSolids, decals are built once and skipped, and the rest proceed.
		/// Solids pass: structural elements are tessellated here and skipped with OptimizeSolids,
		/// otherwise they proceed so their polymeshes arrive. Links proceed so their elements get
		/// visited, and all else is skipped.
		/// </summary>
		public virtual RenderNodeAction OnElementBegin(ElementId elementId)
		{
			streamWriter.Write("ElementBegin " + elementId.IntegerValue + "\r\n");
			Element element = documentStack.Peek().GetElement(elementId);
			if (element != null)
			{
				if (exportingOptions.SkipInteriorDetails && IsElementInInteriorCategory(element))
				{
					return RenderNodeAction.Skip;
				}
				// Set before the pass checks, so it holds for every element that proceeds, and
				// isCategoryDoubleSided keeps it for restoring after instances.
				isElementDoubleSided = IsElementInDoubleSidedCategory(element);
				isCategoryDoubleSided = isElementDoubleSided;
				bool isStructural = IsElementStructural(element);
				if (IsSolidsPass)
				{
					if (isStructural)
					{
						nSolids++;
						if (exportingOptions.OptimizeSolids)
						{
							hasGeometry = true;
							ExportSolids(element);
							return RenderNodeAction.Skip;
						}
						return RenderNodeAction.Proceed;
					}
					return IsElementLink(element) ? RenderNodeAction.Proceed : RenderNodeAction.Skip;
				}
				if (isStructural)
				{
					nSolids++;
					HasSolids = true;
					return RenderNodeAction.Skip;
				}
				if (IsElementDecal(element))
				{
					if (!exportedDecals.Contains(elementId.IntegerValue))
					{
						ExportDecal(element);
					}
					return RenderNodeAction.Skip;
				}
			}
			// Reached for unresolved elements and for non-structural, non-decal elements in the
			// normal pass: the normal pass proceeds and the solids pass skips.
			return IsSolidsPass ? RenderNodeAction.Skip : RenderNodeAction.Proceed;
		}

		public virtual void OnElementEnd(ElementId elementId)
		{
			streamWriter.Write("ElementEnd " + elementId.IntegerValue + "\r\n");
		}

		/// <summary>
		/// Selects a material only when its key changes. An exception is reported and leaves the
		/// previous material selected, so the following polymeshes go to that material's list.
		/// </summary>
		public virtual void OnMaterial(MaterialNode materialNode)
		{
			try
			{
				ulong elementUID = GetElementUID(materialNode.MaterialId);
				if (currentMaterialUID != elementUID)
				{
					SelectCurrentMaterial(materialManager.SelectMaterial(elementUID, materialNode, documentStack.Peek()));
				}
			}
			catch (Exception ex)
			{
				MyException.ShowException(ex);
			}
		}

		/// <summary>
		/// Adds the polymesh, placed by the top transform, to the current material's list and marks
		/// the instance as having geometry.
		/// </summary>
		public virtual void OnPolymesh(PolymeshTopology polyMesh)
		{
			IRevitMesh revitMesh = new RevitMeshSIMD(transformationStack.Peek(), polyMesh);
			nVertices += (ulong)revitMesh.GetVerticesCount();
			revitMesh.SetDoubleSided(isElementDoubleSided);
			hasGeometry = true;
			currentMeshes.Add(revitMesh);
		}

		/// <summary>
		/// Skipping faces leaves polymeshes as the only geometry received from the exporter.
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
	}
}
