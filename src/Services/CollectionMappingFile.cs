/*
 * Converts collection membership tables to and from file bytes, using ClosedXML for xlsx and plain
 * string handling for csv. IsXls and IsXlsx let a caller tell the format from the leading bytes.
 * ReadXlsx and ReadCsv both return one string array per row. The writers treat the first row as
 * the header: WriteXlsx bolds it and sets column widths, and WriteCsv joins the values with
 * commas.
 */
using System.Globalization;
using System.Text;
using ClosedXML.Excel;

namespace MelveVo.Plugin.Misc.SimpleCollection.Services;

/// <summary>
/// Reads and writes the xlsx and csv files of the collection membership
/// </summary>
internal static class CollectionMappingFile
{
    #region Constants

    private static readonly byte[] XlsSignature = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
    private static readonly byte[] XlsxSignature = { 0x50, 0x4B, 0x03, 0x04 };

    #endregion

    #region Utilities

    /// <summary>
    /// Returns false for null data or data shorter than the signature, so short or empty uploads
    /// never throw here.
    /// </summary>
    private static bool StartsWith(byte[] bytes, byte[] signature)
    {
        return bytes != null && bytes.Length >= signature.Length && bytes.AsSpan(0, signature.Length).SequenceEqual(signature);
    }

    /// <summary>
    /// Guesses the separator from the first line only. It counts commas and semicolons outside
    /// double quotes and stops at the first line break that is not inside quotes. For example,
    /// a;b;"c,d" gives 2 semicolons and 0 commas, so ';' is chosen.
    /// </summary>
    private static char DetectSeparator(string text)
    {
        int commas = 0, semicolons = 0;
        var quoted = false;
        foreach (var c in text)
        {
            if (c == '"')
                quoted = !quoted;
            else if (!quoted && (c == '\r' || c == '\n'))
                break;
            else if (!quoted && c == ',')
                commas++;
            else if (!quoted && c == ';')
                semicolons++;
        }

        // A tie, including a line with neither character, falls back to a comma.
        return semicolons > commas ? ';' : ',';
    }

    private static string FormatCsvValue(object value)
    {
        // Invariant culture writes 1.5 as 1.5 whatever the server culture is, and a null value
        // becomes an empty string.
        var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;

        // A value containing a separator, quote or line break is wrapped in quotes with inner
        // quotes doubled, so a"b becomes "a""b".
        return text.IndexOfAny(new[] { ',', ';', '"', '\r', '\n' }) >= 0
            ? "\"" + text.Replace("\"", "\"\"") + "\""
            : text;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Whether the contents are an old binary Excel (xls) file
    /// </summary>
    public static bool IsXls(byte[] bytes)
    {
        return StartsWith(bytes, XlsSignature);
    }

    /// <summary>
    /// Whether the contents are an xlsx (zip) file
    /// </summary>
    public static bool IsXlsx(byte[] bytes)
    {
        return StartsWith(bytes, XlsxSignature);
    }

    /// <summary>
    /// Reads the cells of the first worksheet; row N of the result is row N of the sheet
    /// </summary>
    public static IList<string[]> ReadXlsx(Stream stream)
    {
        // Only the first worksheet is read.
        using var workbook = new XLWorkbook(stream);
        var worksheet = workbook.Worksheets.First();
        var rows = new List<string[]>();

        // RangeUsed returns null for an empty sheet, which yields an empty list.
        var range = worksheet.RangeUsed();
        if (range == null)
            return rows;

        var lastRow = range.LastRow().RowNumber();
        var lastColumn = range.LastColumn().ColumnNumber();
        // The loops start at row and column 1, not at the start of the used range. Leading blank
        // rows and columns therefore come back as empty strings, and list index N-1 holds sheet
        // row N.
        for (var row = 1; row <= lastRow; row++)
        {
            // Every row array has the same width, lastColumn.
            var cells = new string[lastColumn];
            for (var column = 1; column <= lastColumn; column++)
                cells[column - 1] = worksheet.Cell(row, column).Value.ToString(CultureInfo.InvariantCulture);

            rows.Add(cells);
        }

        return rows;
    }

    /// <summary>
    /// Reads a UTF-8 csv file separated by commas or semicolons
    /// </summary>
    public static IList<string[]> ReadCsv(byte[] bytes)
    {
        // GetString keeps a byte order mark as U+FEFF, so it is trimmed here to keep it out of the
        // first header cell.
        var text = new UTF8Encoding(false).GetString(bytes).TrimStart('\uFEFF');
        var separator = DetectSeparator(text);

        var rows = new List<string[]>();
        var cells = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            // Inside quotes, a doubled quote adds one quote and a single quote ends the quoted
            // part. Separators and line breaks inside quotes are kept as text.
            if (quoted)
            {
                if (c != '"')
                    cell.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"')
                    cell.Append(text[++i]);
                else
                    quoted = false;
            }
            else if (c == '"')
                quoted = true;
            else if (c == separator)
            {
                cells.Add(cell.ToString());
                cell.Clear();
            }
            else if (c == '\r' || c == '\n')
            {
                // A CRLF pair counts as one line end, so Windows files do not produce extra empty
                // rows.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                    i++;

                cells.Add(cell.ToString());
                cell.Clear();
                rows.Add(cells.ToArray());
                cells.Clear();
            }
            else
                cell.Append(c);
        }

        // Flushes a last row that has no trailing line break. Text ending in a line break adds no
        // empty row, and empty input gives an empty list.
        if (cell.Length > 0 || cells.Count > 0)
        {
            cells.Add(cell.ToString());
            rows.Add(cells.ToArray());
        }

        return rows;
    }

    /// <summary>
    /// Writes the rows to a worksheet; the first row is the bold header
    /// </summary>
    public static byte[] WriteXlsx(string sheetName, IList<object[]> rows, double[] columnWidths)
    {
        using var workbook = new XLWorkbook();
        var worksheet = workbook.Worksheets.Add(sheetName);

        // Each object is mapped to a cell value using invariant culture, with row and column
        // shifted to the sheet's 1-based numbering.
        for (var row = 0; row < rows.Count; row++)
            for (var column = 0; column < rows[row].Length; column++)
                worksheet.Cell(row + 1, column + 1).Value = XLCellValue.FromObject(rows[row][column], CultureInfo.InvariantCulture);

        // Row 1 is bolded as the header even when rows is empty.
        worksheet.Row(1).Style.Font.Bold = true;

        // Widths are applied only to the first columnWidths.Length columns; any further columns
        // keep the default width.
        for (var column = 0; column < columnWidths.Length; column++)
            worksheet.Column(column + 1).Width = columnWidths[column];

        using var stream = new MemoryStream();
        workbook.SaveAs(stream);

        return stream.ToArray();
    }

    /// <summary>
    /// Writes the rows as a UTF-8 csv file (with BOM) separated by commas
    /// </summary>
    public static byte[] WriteCsv(IList<object[]> rows)
    {
        var builder = new StringBuilder();
        // Every row, including the last, ends with CRLF.
        foreach (var row in rows)
            builder.Append(string.Join(",", row.Select(FormatCsvValue))).Append("\r\n");

        // GetBytes does not emit the preamble, so the BOM is prepended by hand.
        var encoding = new UTF8Encoding(true);

        return encoding.GetPreamble().Concat(encoding.GetBytes(builder.ToString())).ToArray();
    }

    #endregion
}
