/*
 * Holds one annotation row as string values and lets callers read any value by its zero-based
 * column position.
 */
namespace norbeLix.BL.Models
{
    public class RccAnnotationRow
    {
        public string Path { get; set; }
        public string Filename { get; set; }
        public string IdFromRcc { get; set; }
        public string Cartridge { get; set; }
        public string Rlf { get; set; }
        public string Analyte { get; set; }
        public string UniqueSampleId { get; set; }
        public string Batch { get; set; }
        public string IsReference { get; set; }
        public string ProteinPrepBatch { get; set; }

        /// <summary>
        /// Maps indexes 0 to 9 to the properties in declaration order, so index 5 returns Analyte;
        /// any other index, negatives included, returns an empty string instead of throwing.
        /// </summary>
        public string GetValueByIndex(int index)
        {
            return index switch
            {
                0 => Path,
                1 => Filename,
                2 => IdFromRcc,
                3 => Cartridge,
                4 => Rlf,
                5 => Analyte,
                6 => UniqueSampleId,
                7 => Batch,
                8 => IsReference,
                9 => ProteinPrepBatch,
                _ => ""
            };
        }
    }
}
