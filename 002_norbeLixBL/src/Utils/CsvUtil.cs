/*
 * Reads CSV files into rows keyed by header, and from there into the annotation and pipeline row
 * models. ParseRecords does all splitting. ParseHeaders takes its first record, and
 * ParseCsvWithHeaders pairs each later record with it. The two typed parsers map named columns
 * through Value, which gives an empty string for any column that is absent. Header names are
 * matched case-sensitively, so a header "module" does not fill Module.
 */
using System.Text;
using norbeLix.BL.Models;

namespace norbeLix.BL.Utils;

public static class CsvUtil
{
    /// <summary>
    /// The file's lines, or null when it cannot be read.
    /// </summary>
    public static string[]? LoadFile(string filePath)
    {
        try
        {
            return File.ReadAllLines(filePath);
        }
        catch (Exception)
        {
            // Any read error, such as a missing file, becomes null instead of an exception.
            return null;
        }
    }

    /// <summary>
    /// Null when the lines hold no non-blank record.
    /// </summary>
    public static string[]? ParseHeaders(string[] lines) => ParseRecords(lines).FirstOrDefault();

    /// <summary>
    /// Rows keyed by header. A short row holds only the columns it has values for; values past
    /// the last header are dropped.
    /// </summary>
    public static List<OrderedDictionary<string, string>> ParseCsvWithHeaders(string[] lines)
    {
        var records = ParseRecords(lines);
        var rows = new List<OrderedDictionary<string, string>>();
        if (records.Count == 0)
            return rows;

        var headers = records[0];
        foreach (var record in records.Skip(1))
        {
            var row = new OrderedDictionary<string, string>();
            // Stopping at the shorter of header and record covers both cases: headers a,b,c with
            // record 1,2 give {a:1,b:2}, and record 1,2,3,4 gives {a:1,b:2,c:3}.
            for (var i = 0; i < headers.Length && i < record.Length; i++)
                row.TryAdd(headers[i], record[i]);
            rows.Add(row);
        }
        return rows;
    }

    public static List<RccAnnotationRow> ParseRccCsv(string[] lines) =>
        ParseCsvWithHeaders(lines).Select(row => new RccAnnotationRow
        {
            Path = Value(row, "path"),
            Filename = Value(row, "filename"),
            IdFromRcc = Value(row, "id_from_rcc"),
            Cartridge = Value(row, "cartridge"),
            Rlf = Value(row, "rlf"),
            Analyte = Value(row, "analyte"),
            UniqueSampleId = Value(row, "unique_sample_id"),
            Batch = Value(row, "batch"),
            IsReference = Value(row, "is_reference"),
            ProteinPrepBatch = Value(row, "protein_prep_batch")
        }).ToList();

    public static List<PipelineModuleRow> ParsePipelineCsv(string[] lines) =>
        ParseCsvWithHeaders(lines).Select(row => new PipelineModuleRow
        {
            Module = Value(row, "Module"),
            Name = Value(row, "Name"),
            Variables = Value(row, "Variables"),
            SampleSubset = Value(row, "Sample_Subset"),
            ModuleSpecific = Value(row, "Module_Specific"),
            PlotType = Value(row, "Plot_Type"),
            PlotWidthFactor = Value(row, "Plot_Width_Factor"),
            PlotHeightFactor = Value(row, "Plot_Height_Factor")
        }).ToList();

    /// <summary>
    /// A column missing from the header, or beyond a short row, reads as empty.
    /// </summary>
    private static string Value(OrderedDictionary<string, string> row, string column) =>
        row.TryGetValue(column, out var value) ? value : "";

    /// <summary>
    /// Splits the lines into records. A quoted field may hold commas, doubled quotes and line
    /// breaks, as the services' EscapeCsvValue writes them. Blank lines are skipped.
    /// </summary>
    private static List<string[]> ParseRecords(string[] lines)
    {
        var records = new List<string[]>();
        var fields = new List<string>();
        var field = new StringBuilder();
        var inQuotes = false;

        foreach (var line in lines)
        {
            // Blank lines are skipped only between records; inside an open quoted field they
            // become part of the value.
            if (!inQuotes && fields.Count == 0 && string.IsNullOrWhiteSpace(line))
                continue;
            for (var i = 0; i < line.Length; i++)
            {
                var c = line[i];
                if (inQuotes)
                {
                    // Inside quotes a doubled quote is one literal quote: "a""b" gives a"b.
                    if (c == '"' && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else if (c == '"')
                        inQuotes = false;
                    else
                        field.Append(c);
                }
                else if (c == '"')
                    inQuotes = true;
                else if (c == ',')
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else
                    field.Append(c);
            }
            // The line ended inside quotes, so the field continues on the next line with the break
            // kept as \n, and the record stays open.
            if (inQuotes)
            {
                field.Append('\n');
                continue;
            }
            // Fields are not trimmed, so " a" keeps its leading space.
            fields.Add(field.ToString());
            field.Clear();
            records.Add(fields.ToArray());
            fields.Clear();
        }
        // Input that ends inside an open quote still yields its last record, with the partial
        // field as read, including the \n added after its last line.
        if (inQuotes)
        {
            fields.Add(field.ToString());
            records.Add(fields.ToArray());
        }
        return records;
    }
}
