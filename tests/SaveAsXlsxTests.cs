/*
 * Tests the SaveAsXlsx extension methods end to end. Each test builds grids or DataTables and
 * saves them into a temporary folder that belongs to that test instance; Dispose deletes the
 * folder recursively. Read then opens the file, asserts that it validates against the Open XML
 * schema, and maps each sheet to its name, dimension reference and cells keyed by address.
 * Assertions on cell order rely on the dictionary enumerating in insertion order, which is the
 * order of the cells in the worksheet.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Validation;
using LANNOLOR.Services.Provider.OpenXML;
using Xunit;

public class SaveAsXlsxTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("xlsx-tests").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Cells maps a reference such as "B3" to the cell's data type, which is null when the
    /// attribute is absent, and its value text, which is null when there is no CellValue.
    /// </summary>
    private record SheetRead(string Name, string Dimension, Dictionary<string, (CellValues? Type, string Value)> Cells);

    /// <summary>Checks the workbook against the Open XML schema and reads every sheet back, in workbook order.</summary>
    private static List<SheetRead> Read(string path)
    {
        using var document = SpreadsheetDocument.Open(path, false);
        // Errors are projected to their descriptions so that a failing assertion lists the broken
        // schema rules.
        Assert.Empty(new OpenXmlValidator().Validate(document).Select(e => e.Description));
        var workbookPart = document.WorkbookPart;
        return workbookPart.Workbook.Sheets.Elements<Sheet>().Select(sheet =>
        {
            // A Sheet element holds only a relationship id; the worksheet content lives in the
            // part that the id resolves to.
            var worksheet = ((WorksheetPart)workbookPart.GetPartById(sheet.Id)).Worksheet;
            var cells = worksheet.Descendants<Cell>().ToDictionary(
                c => c.CellReference.Value, c => (c.DataType?.Value, c.CellValue?.Text));
            // SheetDimension must exist or this throws; only its Reference may be missing, which
            // yields null.
            return new SheetRead(sheet.Name, worksheet.SheetDimension.Reference?.Value, cells);
        }).ToList();
    }

    /// <summary>
    /// Each test saves at most one grids workbook and one dataset workbook, so the fixed file names
    /// never collide.
    /// </summary>
    private string SaveGrids(List<object[,]> grids, List<string> sheetNames = null)
    {
        var path = Path.Combine(_folder, "grids.xlsx");
        grids.SaveAsXlsx(path, sheetNames);
        return path;
    }

    private string SaveDataSet(bool includeFieldNames, params DataTable[] tables)
    {
        var dataSet = new DataSet();
        dataSet.Tables.AddRange(tables);
        var path = Path.Combine(_folder, "dataset.xlsx");
        dataSet.SaveAsXlsx(path, includeFieldNames);
        return path;
    }

    /// <summary>
    /// Bob's Age is DBNull, which later tests expect back as an empty cell.
    /// </summary>
    private static DataTable People()
    {
        var table = new DataTable("People");
        table.Columns.Add("Name", typeof(string));
        table.Columns.Add("Age", typeof(int));
        table.Columns.Add("Ok", typeof(bool));
        table.Rows.Add("Ann", 30, true);
        table.Rows.Add("Bob", DBNull.Value, false);
        return table;
    }

    [Fact]
    public void Grids_are_saved_one_sheet_each_under_the_given_names()
    {
        var sheets = Read(SaveGrids(
            new List<object[,]> { new object[,] { { "a", "b" }, { "c", "d" }, { "e", "f" } }, new object[,] { { "x" } } },
            new List<string> { "First", "Second" }));

        Assert.Equal(new[] { "First", "Second" }, sheets.Select(s => s.Name));
        Assert.Equal("A1:B3", sheets[0].Dimension);
        Assert.Equal(new[] { "a", "b", "c", "d", "e", "f" }, sheets[0].Cells.Values.Select(c => c.Value));
        // Keys come out row by row, so the sheet is written in row-major order.
        Assert.Equal(new[] { "A1", "B1", "A2", "B2", "A3", "B3" }, sheets[0].Cells.Keys);
        Assert.Equal("x", sheets[1].Cells["A1"].Value);
    }

    [Fact]
    public void DataSet_is_saved_one_sheet_per_table_named_after_it()
    {
        var orders = new DataTable("Orders");
        orders.Columns.Add("Item", typeof(string));
        orders.Rows.Add("Pen");

        var sheets = Read(SaveDataSet(true, People(), orders));

        Assert.Equal(new[] { "People", "Orders" }, sheets.Select(s => s.Name));
        // Row 1 holds the column names; booleans read back as "1" and "0", and the DBNull age as
        // "".
        Assert.Equal(new[] { "Name", "Age", "Ok", "Ann", "30", "1", "Bob", "", "0" },
            sheets[0].Cells.Values.Select(c => c.Value));
        Assert.Equal("Pen", sheets[1].Cells["A2"].Value);
    }

    [Fact]
    public void Grid_cells_are_typed_and_numbers_use_a_dot_in_any_culture()
    {
        var culture = CultureInfo.CurrentCulture;
        // German formatting uses a decimal comma, so reading back "1.5" shows that numbers are
        // written culture-invariantly.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var cells = Read(SaveGrids(new List<object[,]> { new object[,] { { 1.5, 3, true, false, null } } }))[0].Cells;

            Assert.Equal((CellValues.Number, "1.5"), cells["A1"]);
            Assert.Equal((CellValues.Number, "3"), cells["B1"]);
            Assert.Equal((CellValues.Boolean, "1"), cells["C1"]);
            Assert.Equal((CellValues.Boolean, "0"), cells["D1"]);
            // A null grid entry is expected as an empty string-typed cell.
            Assert.Equal((CellValues.String, ""), cells["E1"]);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void DataSet_cells_are_typed_and_DBNull_is_empty()
    {
        var table = People();
        table.Columns.Add("Score", typeof(double));
        table.Rows[0]["Score"] = 2.25;
        table.Rows.Add("Cy", 1, DBNull.Value);

        var cells = Read(SaveDataSet(true, table))[0].Cells;

        Assert.Equal((CellValues.String, "Ann"), cells["A2"]);
        Assert.Equal((CellValues.Number, "30"), cells["B2"]);
        Assert.Equal((CellValues.Boolean, "1"), cells["C2"]);
        Assert.Equal((CellValues.Number, "2.25"), cells["D2"]);
        Assert.Equal(((CellValues?)null, ""), cells["B3"]);
        Assert.Equal((CellValues.Boolean, "0"), cells["C3"]);
        // DBNull in the bool column is expected as an empty string cell, while DBNull in the int
        // column at B3 is expected untyped.
        Assert.Equal((CellValues.String, ""), cells["C4"]);
    }

    [Theory]
    [InlineData(true, "Name", "Bob", "A1:C3")]
    [InlineData(false, "Ann", null, "A1:C2")]
    public void DataSet_header_row_is_written_only_when_asked_and_the_dimension_covers_every_row(
        bool includeFieldNames, string a1, string a3, string dimension)
    {
        var sheet = Read(SaveDataSet(includeFieldNames, People()))[0];

        Assert.Equal(dimension, sheet.Dimension);
        Assert.Equal(a1, sheet.Cells["A1"].Value);
        // Without the header row, People's two rows fill rows 1–2, so A3 is absent and the lookup
        // yields null.
        Assert.Equal(a3, sheet.Cells.TryGetValue("A3", out var cell) ? cell.Value : null);
    }

    [Fact]
    public void Sheet_names_are_cleaned_kept_unique_or_default_to_SheetN()
    {
        var grid = new object[,] { { 1 } };
        var sheets = Read(SaveGrids(
            new List<object[,]> { grid, grid, grid, grid, grid },
            new List<string> { "'Sales: Q1/Q2 [draft] * for \\the year?'", null, "", "sheet5" }));

        // The first name has its forbidden characters replaced and its apostrophes trimmed, then
        // it is cut to 31 characters, ending at "_the". The null and empty names default to Sheet2
        // and Sheet3 by position. The fifth sheet defaults to "Sheet5", which matches "sheet5"
        // when case is ignored, so it gets " (2)".
        Assert.Equal(new[] { "Sales_ Q1_Q2 _draft_ _ for _the", "Sheet2", "Sheet3", "sheet5", "Sheet5 (2)" }, sheets.Select(s => s.Name));

        var tables = new[] { new DataTable("Sales: North/South [2026] region totals"), new DataTable("Sales"), new DataTable("sales") };
        // "sales" clashes with "Sales" when case is ignored, so it becomes "sales (2)".
        Assert.Equal(new[] { "Sales_ North_South _2026_ regio", "Sales", "sales (2)" },
            Read(SaveDataSet(true, tables)).Select(s => s.Name));
    }

    [Fact]
    public void Grid_columns_past_Z_get_two_letter_addresses()
    {
        // With 28 columns, index 27 is AB; unset entries stay null and read back as empty cells,
        // such as Z1.
        var grid = new object[1, 28];
        grid[0, 27] = "last";

        var sheet = Read(SaveGrids(new List<object[,]> { grid }))[0];

        Assert.Equal("A1:AB1", sheet.Dimension);
        Assert.Equal("last", sheet.Cells["AB1"].Value);
        Assert.Equal("", sheet.Cells["Z1"].Value);
    }
}
