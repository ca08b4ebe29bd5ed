namespace norbeLix.BL.Models
{
    public class PipelineModuleRow
    {
        public string Module { get; set; }
        public string Name { get; set; }
        public string Variables { get; set; }
        public string SampleSubset { get; set; }
        public string ModuleSpecific { get; set; }
        public string PlotType { get; set; }
        public string PlotWidthFactor { get; set; }
        public string PlotHeightFactor { get; set; }

        public string GetValueByIndex(int index)
        {
            // Positions 0–7 follow the column order of pipeline.csv, Module first.
            return index switch
            {
                0 => Module,
                1 => Name,
                2 => Variables,
                3 => SampleSubset,
                4 => ModuleSpecific,
                5 => PlotType,
                6 => PlotWidthFactor,
                7 => PlotHeightFactor,
                _ => ""
            };
        }

        /// <summary>
        /// Modules the R pipeline knows. The first three are set by the pipeline itself and are not
        /// offered for selection.
        /// </summary>
        public static List<string> KnownModules() =>
            ["Updater", "load_rccs", "QC", "Normalization", "PCA", "Heatmap", "Boxplot"];
    }
}
