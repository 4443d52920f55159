using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using LANNOLOR.Services.Spreadsheets;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using StringValue = DocumentFormat.OpenXml.StringValue;
using Cell = LANNOLOR.Services.Spreadsheets.Cell;

namespace LANNOLOR.Services.Provider.OpenXML
{
    /// <summary>
    /// Xlsx spreadsheet extension methods. Provides extension methods for converting microsoft 2D array and/or dataset
    /// to xlsx spreadsheet.
    /// </summary>
    public static partial class ExtensionMethods
    {
        /// <summary>
        ///  Save microsoft 2D array to XLSX spreadsheet.
        /// </summary>
        /// <remarks>The first object cell i.e. [0,0] of the array is the upper-left corner of the spreadsheet.
        /// For each item of the array, only the Row/Column number of the cell is considered. As such, an array
        /// containing a single object will result in a spreadsheet with a single cell: Cell A1.</remarks>
        /// <param name="data">The Microsoft 2D array to save.</param>
        /// <param name="filePath">The full xlsx file name to create. The folder must exist.</param>
        /// <param name="sheetNames">Sheet names to be appended to work-book. Default value is null.</param>
        public static void SaveAsXlsx(this List<object[,]> data, string filePath, List<string> sheetNames = null)
        {
            // SpreadsheetDocument.Create overwrites any existing file at filePath, so nothing
            // already in the workbook is kept.
            using (SpreadsheetDocument spreadsheetDocument = SpreadsheetDocument.Create(filePath, SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart workbookPart = spreadsheetDocument.AddWorkbookPart();
                uint indexDateTimeCellFormat;

                // Styles and the shared string table have to exist before any sheet is added. The
                // returned date format index is never used here, because the grids write no date
                // cells.
                workbookPart._CreateXlsxDefaults(out indexDateTimeCellFormat);

                spreadsheetDocument.WorkbookPart.Workbook = new Workbook();
                spreadsheetDocument.WorkbookPart.Workbook.Sheets = new Sheets();
                int sheetIndex = 0;

                // The name list is padded with nulls up to one entry per grid, so
                // sheetNames[sheetIndex] never goes out of range. A shorter list passed in by the
                // caller is extended in place.
                if (sheetNames == null) sheetNames = new List<string>(new string[data.Count]);
                else if (sheetNames.Count < data.Count)
                    sheetNames.AddRange(new List<string>(new string[data.Count - sheetNames.Count]));

                foreach (var arrayToSave in data)
                {
                    var sheetPart = spreadsheetDocument.WorkbookPart.AddNewPart<WorksheetPart>();
                    var sheetData = new SheetData();

                    sheetPart.Worksheet = new Worksheet(sheetData);
                    sheetPart.Worksheet.SheetDimension = new SheetDimension();
                    // The dimension covers the whole grid whatever it holds. A 3-row by 2-column
                    // grid gives "A1:B3", and a grid without rows or columns gives "A1".
                    var namedRange = arrayToSave.Length == 0 ? "A1" : new Range(new Cell(0, 0), new Cell(arrayToSave.GetLength(0) - 1, arrayToSave.GetLength(1) - 1)).ToExcelNamedRange();
                    sheetPart.Worksheet.SheetDimension.Reference = new StringValue(namedRange);

                    Sheets sheets = spreadsheetDocument.WorkbookPart.Workbook.GetFirstChild<Sheets>();
                    string relationshipId = spreadsheetDocument.WorkbookPart.GetIdOfPart(sheetPart);

                    // Get a unique ID for the new sheet.
                    uint sheetIDNumber = 1;
                    // Sheet ids must be unique within the workbook, so each new one is the highest
                    // existing id plus one. The first sheet gets 1.
                    if (sheets.Elements<Sheet>().Any())
                    {
                        sheetIDNumber = sheets.Elements<Sheet>().Select(s => s.SheetId.Value).Max() + 1;
                    }

                    // Append a new worksheet and associate it with the workbook.
                    Sheet sheet = new Sheet() { Id = relationshipId, SheetId = sheetIDNumber, Name = $"Sheet{sheetIDNumber}".AsValidSheetName(sheets) };
                    // A null or empty name keeps the default "Sheet{n}". Both it and any other name
                    // are passed through AsValidSheetName, which also keeps them unique.
                    if (!string.IsNullOrEmpty(sheetNames[sheetIndex]))
                        sheet.Name = sheetNames[sheetIndex].AsValidSheetName(sheets);
                    sheetIndex++;

                    sheets.Append(sheet);

                    for (int rowIndex = 0; rowIndex < arrayToSave.GetLength(0); rowIndex++)
                    {
                        var row = new Row();
                        // Open XML row indexes are 1-based, so grid row 0 is written as row 1.
                        row.RowIndex = new UInt32Value() { Value = (uint)(rowIndex + 1) };

                        for (var colIndex = 0; colIndex < arrayToSave.GetLength(1); colIndex++)
                        {
                            var excelCell = new DocumentFormat.OpenXml.Spreadsheet.Cell();
                            excelCell.CellReference = new StringValue();
                            excelCell.CellReference.InnerText = new Cell(rowIndex, colIndex).ToExcelAddress();

                            var value = arrayToSave[rowIndex, colIndex];

                            // Only double and int are written as numbers. Other numeric types such
                            // as decimal or long fall through to the text branch.
                            if (value is double || value is int)
                            {
                                excelCell.DataType = CellValues.Number;
                                // Numbers are written with the invariant culture so the stored
                                // value always uses '.' as the decimal separator. For example, 1.5
                                // is stored as "1.5".
                                excelCell.CellValue = new CellValue(double.Parse(value.ToString()).ToString(CultureInfo.InvariantCulture.NumberFormat));
                            }
                            else if (value is bool)
                            {
                                excelCell.DataType = CellValues.Boolean;
                                // Boolean cells store the literal "1" or "0", never "True" or
                                // "False".
                                excelCell.CellValue = new CellValue((bool)value ? "1" : "0");
                            }
                            else
                            {
                                excelCell.DataType = CellValues.String;
                                // A null grid entry is written as an empty text cell, so every
                                // position in the grid still gets a cell.
                                excelCell.CellValue = new CellValue(value == null ? string.Empty : value.ToString());
                            }

                            row.AppendChild(excelCell);
                        }

                        sheetData.AppendChild(row);
                    }
                }
            }
        }

        /// <summary>
        ///  Save dataset to XLSX spreadsheet.
        /// </summary>
        /// <param name="dataSet">The dataSet to save.</param>
        /// <param name="filePath">The full xlsx file name to create. The folder must exist.</param>
        /// <param name="includeFieldNames">Append column names as first row. Default value is true.</param>
        /// <remarks>Each dataTable in DataSet will create a new worksheet where the worksheet name equals to the
        /// dataTable name. Extending the specified file will not preserve old items.</remarks>
        public static void SaveAsXlsx(this DataSet dataSet, string filePath, bool includeFieldNames = true)
        {
            // As with the grid overload, Create replaces an existing file.
            using (SpreadsheetDocument spreadsheetDocument = SpreadsheetDocument.Create(filePath, SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart workbookPart = spreadsheetDocument.AddWorkbookPart();
                uint indexDateTimeCellFormat;

                workbookPart._CreateXlsxDefaults(out indexDateTimeCellFormat);

                spreadsheetDocument.WorkbookPart.Workbook = new Workbook();
                spreadsheetDocument.WorkbookPart.Workbook.Sheets = new Sheets();

                foreach (DataTable dataTable in dataSet.Tables)
                {
                    var sheetPart = spreadsheetDocument.WorkbookPart.AddNewPart<WorksheetPart>();
                    var sheetData = new SheetData();

                    sheetPart.Worksheet = new Worksheet(sheetData);
                    sheetPart.Worksheet.SheetDimension = new SheetDimension();
                    // A table with rows and columns gets a dimension of exactly the rows written,
                    // the header row included. A 4-row by 3-column table gives "A1:C5" with the
                    // header row and "A1:C4" without it.
                    if (dataTable.Rows.Count > 0 && dataTable.Columns.Count > 0)
                    {
                        var namedRange = new Range(new Cell(0, 0), new Cell(includeFieldNames ? dataTable.Rows.Count : dataTable.Rows.Count - 1, dataTable.Columns.Count - 1)).ToExcelNamedRange();
                        sheetPart.Worksheet.SheetDimension.Reference = new StringValue(namedRange);
                    }
                    else if (dataTable.Rows.Count == 0 && dataTable.Columns.Count > 0)
                    {
                        // A table with columns but no rows still gets a two-row dimension, for
                        // example "A1:C2" for three columns. A table without columns gets "A1".
                        var namedRange = new Range(new Cell(0, 0), new Cell(1, dataTable.Columns.Count - 1)).ToExcelNamedRange();
                        sheetPart.Worksheet.SheetDimension.Reference = new StringValue(namedRange);
                    }
                    else
                        sheetPart.Worksheet.SheetDimension.Reference = new StringValue("A1");


                    Sheets sheets = spreadsheetDocument.WorkbookPart.Workbook.GetFirstChild<Sheets>();
                    string relationshipId = spreadsheetDocument.WorkbookPart.GetIdOfPart(sheetPart);

                    // Get a unique ID for the new sheet.
                    uint sheetIDNumber = 1;
                    if (sheets.Elements<Sheet>().Count() > 0)
                    {
                        sheetIDNumber = sheets.Elements<Sheet>().Select(s => s.SheetId.Value).Max() + 1;
                    }

                    // Append a new worksheet and associate it with the workbook.
                    Sheet sheet = new Sheet() { Id = relationshipId, SheetId = sheetIDNumber, Name = dataTable.TableName.AsValidSheetName(sheets) };
                    sheets.Append(sheet);

                    // Add data

                    var headerRow = new Row();
                    // Column names are the keys, so Add throws if two columns share a name. Data
                    // cells follow the enumeration order of these keys.
                    var columns = new Dictionary<string, Type>();

                    foreach (DataColumn dataColumn in dataTable.Columns)
                    {
                        columns.Add(dataColumn.ColumnName, dataColumn.DataType);

                        if (includeFieldNames)
                        {
                            var excelCell = new DocumentFormat.OpenXml.Spreadsheet.Cell
                            {
                                CellReference = new StringValue() { InnerText = new Cell(0, dataColumn.Ordinal).ToExcelAddress() },
                                DataType = CellValues.String,
                                CellValue = new CellValue(dataColumn.ColumnName)
                            };

                            headerRow.AppendChild(excelCell);
                        }
                    }

                    if (includeFieldNames)
                        sheetData.AppendChild(headerRow);

                    // When a header row is written, data starts at row index 1, which Excel shows
                    // as row 2.
                    var rowIndex = includeFieldNames ? 1 : 0;
                    foreach (DataRow dataRow in dataTable.Rows)
                    {
                        var row = new Row();
                        row.RowIndex = new UInt32Value() { Value = (uint)(rowIndex + 1) };

                        int colIndex = 0;
                        foreach (string column in columns.Keys)
                        {
                            // colIndex counts keys in order, so a data cell's column matches the
                            // header only while the key order matches the column ordinals.
                            var excelCell = new DocumentFormat.OpenXml.Spreadsheet.Cell { CellReference = new StringValue() { InnerText = new Cell(rowIndex, colIndex).ToExcelAddress() } };

                            if (columns[column] == typeof(double) || columns[column] == typeof(int))
                            {
                                double num;
                                // The value is parsed from its text form. A DBNull gives an empty
                                // string, which fails to parse.
                                if (double.TryParse(dataRow[column].ToString(), out num))
                                {
                                    excelCell.DataType = CellValues.Number;
                                    excelCell.CellValue = new CellValue(num.ToString(CultureInfo.InvariantCulture.NumberFormat));
                                }
                                else
                                {
                                    // An unparsable value becomes an empty cell with no data type.
                                    excelCell.CellValue = new CellValue();
                                }
                            }
                            else if (columns[column] == typeof(bool) && !dataRow.IsNull(column))
                            {
                                excelCell.DataType = CellValues.Boolean;
                                // Only a case-insensitive "False" becomes 0. Any other text becomes
                                // 1. A DBNull is left to the text branch below.
                                excelCell.CellValue = string.Compare(dataRow[column].ToString(), bool.FalseString,
                                    StringComparison.InvariantCultureIgnoreCase) == 0
                                    ? new CellValue("0")
                                    : new CellValue("1");
                            }
                            else
                            {
                                excelCell.DataType = CellValues.String;
                                // Every other column type, dates included, is written as the
                                // ToString text of the value. A DBNull gives an empty text.
                                excelCell.CellValue = new CellValue(dataRow[column].ToString());
                            }

                            row.AppendChild(excelCell);
                            colIndex++;
                        }

                        sheetData.AppendChild(row);
                        rowIndex++;
                    }
                }
            }
        }


        /// <summary>
        /// Convert multi-dimension array into list of single dimension array.
        /// </summary>
        /// <param name="source">The source multi-dimension array to convert.</param>
        /// <param name="secondDimensionFirst">Whether each array holds one column (second dimension) rather than one row (first dimension).</param>
        /// <returns>List of single-dimension array.</returns>
        internal static IEnumerable<T[]> ConvertToSingleDimension<T>(this T[,] source, bool secondDimensionFirst = true)
        {
            if (secondDimensionFirst)
            {
                for (int dim2 = 0; dim2 < source.GetLength(1); dim2++)
                {
                    // Each array built here holds one column, with one entry per row.
                    var curColumn = new T[source.GetLength(0)];
                    for (int dim1 = 0; dim1 < source.GetLength(0); dim1++)
                        curColumn[dim1] = source[dim1, dim2];

                    yield return curColumn;
                }

                yield break;
            }

            for (int dim1 = 0; dim1 < source.GetLength(0); dim1++)
            {
                // Each array built here holds one row, with one entry per column.
                var curRow = new T[source.GetLength(1)];
                for (int dim2 = 0; dim2 < source.GetLength(1); dim2++)
                    curRow[dim2] = source[dim1, dim2];

                yield return curRow;
            }
        }

        /// <summary>
        /// Removes the empty columns right to the last non-empty column of a two-dimensions array.
        /// </summary>
        /// <param name="array">The array to remove empty columns from.</param>
        internal static object[,] RemoveEmptyColumns(this object[,] array)
        {
            var emptyColumns = new List<int>();
            for (int col = 0; col < array.GetLength(1); col++)
            {
                for (int row = 0; row < array.GetLength(0); row++)
                {
                    // A cell counts as empty when it is null or its text is empty. The first
                    // non-empty cell ends the scan of that column.
                    if (array[row, col] != null && array[row, col].ToString() != string.Empty) break;

                    // The last row is reached only when every cell in the column was empty.
                    if (row == array.GetLength(0) - 1)
                        emptyColumns.Add(col);
                }
            }

            // lastCol ends up as the first column of the trailing run of empty columns. It stays
            // -1 when the last column has data.
            int lastCol = -1;
            for (int i = array.GetLength(1) - 1; i >= 0; i--)
            {
                if (!emptyColumns.Contains(i)) break;
                lastCol = i;
            }

            // When every column is empty, the result is a 0-by-0 array, so the rows are dropped as
            // well.
            if (lastCol == 0) return new object[0, 0];

            if (lastCol > 0)
            {
                // Columns 0 to lastCol-1 are kept. For five columns where the last two are empty,
                // lastCol is 3 and the result is three columns wide.
                var retVal = new object[array.GetLength(0), lastCol];

                for (int row = 0; row < array.GetLength(0); row++)
                for (int i = 0; i < lastCol; i++)
                    retVal[row, i] = array[row, i];

                return retVal;
            }

            // When nothing trails, the same array instance is returned, not a copy.
            return array;
        }

        /// <summary>
        /// Removes the empty rows beneath the last non-empty row of a two-dimensions array.
        /// </summary>
        /// <param name="array">The array to remove empty rows from.</param>
        internal static object[,] RemoveEmptyRows(this object[,] array)
        {
            var emptyRows = new List<int>();
            for (int row = 0; row < array.GetLength(0); row++)
            {
                for (int col = 0; col < array.GetLength(1); col++)
                {
                    // A cell counts as empty when it is null or its text is empty. The first
                    // non-empty cell ends the scan of that row.
                    if (array[row, col] != null && array[row, col].ToString() != string.Empty) break;

                    if (col == array.GetLength(1) - 1)
                        emptyRows.Add(row);
                }
            }

            // lastRow ends up as the first row of the trailing run of empty rows. It stays -1 when
            // the last row has data.
            int lastRow = -1;
            for (int i = array.GetLength(0) - 1; i >= 0; i--)
            {
                if (!emptyRows.Contains(i)) break;
                lastRow = i;
            }

            // When every row is empty, the result is a 0-by-0 array.
            if (lastRow == 0) return new object[0, 0];
            // The copy is flat, in row-major order, with the column count unchanged, so it keeps
            // exactly the first lastRow rows. A 4-by-3 array with an empty last row becomes
            // 3-by-3, with 9 elements copied.
            if (lastRow > 0) array = (object[,])_ResizeArray(array, new[] { lastRow, array.GetLength(1) });

            return array;
        }

        /// <summary>
        ///   Convert cell i.e. [0, 0] to excel equivalent (e.g. 'A1'). When col is 27, the Cell.Address will be AA2.
        /// </summary>
        /// <param name="cell">Cell to convert.</param>
        /// <returns>Converted string.</returns>
        internal static string ToExcelAddress(this Cell cell)
        {
            // Column letters count in base 26 with no zero digit. Col 0 gives A, 25 gives Z, and
            // 26 gives AA.
            int dividend = cell.Col + 1;
            string columnName = string.Empty;

            while (dividend > 0)
            {
                // The "- 1" shifts the digits to run 0 to 25. For Col 27, the dividend is 28, so
                // modulo is 1, giving 'B'. The dividend then becomes 1, so modulo is 0, giving
                // 'A'. The result is "AB".
                int modulo = (dividend - 1) % 26;
                columnName = Convert.ToChar('A' + modulo) + columnName;
                dividend = (dividend - modulo) / 26;
            }

            // Rows are 0-based in Cell and 1-based in Excel addresses, so Row 0 is written as 1.
            return columnName + (cell.Row + 1);
        }

        /// <summary>
        /// Convert range to excel equivalent form.
        /// </summary>
        /// <param name="range">The range to convert.</param>
        /// <returns>Excel equivalent of range.</returns>
        internal static string ToExcelNamedRange(this Range range)
        {
            // The range is written as "UpperLeft:LowerRight", for example "A1:C4".
            return $"{range.UpperLeft.ToExcelAddress()}:{range.LowerRight.ToExcelAddress()}";
        }


        #region Utils

        /// <summary>
        /// Creates and initializes a workbook with default styles.
        /// </summary>
        /// <param name="workbookPart">Workbook parts.</param>
        /// <param name="indexDateTimeCellFormat">Output datetime cell formatter index.</param>
        private static void _CreateXlsxDefaults(this WorkbookPart workbookPart, out uint indexDateTimeCellFormat)
        {
            var stylesPart = workbookPart.AddNewPart<WorkbookStylesPart>();
            // required styles for proper viewing when opening the File on latest Excel 2010 (v14)
            stylesPart.Stylesheet = new Stylesheet();
            stylesPart.Stylesheet.Fonts = new Fonts();
            stylesPart.Stylesheet.Fonts.Count = 1;
            stylesPart.Stylesheet.Fonts.AppendChild(new Font());
            stylesPart.Stylesheet.Fills = new Fills();

            const string argb = "FFFF0000"; // Highlight color 
            var patternFill = new PatternFill()
            {
                PatternType = PatternValues.Solid,
                ForegroundColor = new ForegroundColor()
                {
                    Rgb = HexBinaryValue.FromString(argb)
                },
                BackgroundColor = new BackgroundColor()
                {
                    Indexed = 64
                }
            };

            // Fills 0 and 1 are the none and gray125 patterns the spreadsheet format reserves.
            // That makes the solid highlight fill index 2.
            stylesPart.Stylesheet.Fills.AppendChild(new Fill() { PatternFill = new PatternFill() { PatternType = PatternValues.None } });
            stylesPart.Stylesheet.Fills.AppendChild(new Fill() { PatternFill = new PatternFill() { PatternType = PatternValues.Gray125 } });
            stylesPart.Stylesheet.Fills.AppendChild(new Fill() { PatternFill = patternFill });
            stylesPart.Stylesheet.Fills.Count = 3;
            stylesPart.Stylesheet.Borders = new Borders();
            stylesPart.Stylesheet.Borders.Count = 1;
            stylesPart.Stylesheet.Borders.AppendChild(new Border());
            stylesPart.Stylesheet.CellStyleFormats = new CellStyleFormats();
            stylesPart.Stylesheet.CellStyleFormats.Count = 1;
            stylesPart.Stylesheet.CellStyleFormats.AppendChild(new CellFormat());
            // date format
            stylesPart.Stylesheet.CellFormats = new CellFormats();
            // Cell format 0 is the default, format 1 applies the highlight fill, and format 2 adds
            // built-in number format 14 on top of it.
            stylesPart.Stylesheet.CellFormats.AppendChild(new CellFormat());
            stylesPart.Stylesheet.CellFormats.AppendChild(new CellFormat() { FormatId = 0, FontId = 0, BorderId = 0, FillId = 2, ApplyFill = true });
            stylesPart.Stylesheet.CellFormats.AppendChild(new CellFormat() { FormatId = 0, NumberFormatId = 14, FontId = 0, BorderId = 0, FillId = 2, ApplyFill = true });
            indexDateTimeCellFormat = 2u;
            // The counts written here must match the number of children appended above.
            stylesPart.Stylesheet.CellFormats.Count = 3;

            stylesPart.Stylesheet.Save();

            // required for sharing strings within the same workbook
            var sharedStringTablePart = workbookPart.AddNewPart<SharedStringTablePart>();
            // The shared string table is created empty. Text cells in this file are written with
            // the String data type and do not reference it.
            sharedStringTablePart.SharedStringTable = new SharedStringTable();
            sharedStringTablePart.SharedStringTable.Save();
        }

        /// <summary>
        /// Resize an <paramref name="array"/> without modifying it's content.
        /// </summary>
        /// <param name="array">Array to resize.</param>
        /// <param name="newSizes">Values to set as size.</param>
        /// <returns>Resized array.</returns>
        private static Array _ResizeArray(Array array, int[] newSizes)
        {
            // Only the length of each dimension may change. The number of dimensions must stay the
            // same.
            if (newSizes.Length != array.Rank)
                throw new ArgumentException("array must have the same number of dimensions " +
                                            "as there are elements in newSizes", "newSizes");

            var temp = Array.CreateInstance(array.GetType().GetElementType(), newSizes);
            // The copy is flat over the elements in memory order and stops at the smaller of the
            // two arrays. Elements not copied keep their default value.
            int length = array.Length <= temp.Length ? array.Length : temp.Length;
            Array.ConstrainedCopy(array, 0, temp, 0, length);

            return temp;
        }
        #endregion
    }
}
