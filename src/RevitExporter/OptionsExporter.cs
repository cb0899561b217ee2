namespace RevitExporter
{
    // What an export writes and how.
    class OptionsExporter
    {
        // The model file to write; textures go to a textures folder beside it.
        public string FilePath = "";

        // Keep non-ASCII characters in texture file names.
        public bool UnicodeSupport = true;

        // Tessellation detail, 1 to OptionsGlobal.ManualTessellatorDivider.
        public int LevelOfDetail = 8;

        // 0: place the model by the project base point; else by the survey point.
        public int InsertionPoint = 0;

        public bool MergeIfcMaterials = false;
        public bool SkipInteriorDetails = false;

        // In the solids pass, take structural elements from their solids rather than from the view's meshes.
        public bool OptimizeSolids = false;

        // Leave parameters without a value out of the element properties.
        public bool bIgnoreNullValue = false;

        public int GetSolidsLOD()
        {
            return LevelOfDetail;
        }
    }

    static class OptionsGlobal
    {
        // The top of the level-of-detail range.
        public const double ManualTessellatorDivider = 15.0;
    }
}
