// Saves a list of two grids and a DataSet of one table as two .xlsx workbooks in the folder
// named on the command line, and prints their paths.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using LANNOLOR.Services.Provider.OpenXML;

var folder = args[0];

var grids = new List<object[,]>
{
    new object[,] { { "Item", "Price", "In stock" }, { "Pen", 1.5, true }, { "Ink", 12, false } },
    new object[,] { { "Note" }, { "Prices are in euros" } }
};
var gridsPath = Path.Combine(folder, "grids.xlsx");
grids.SaveAsXlsx(gridsPath, new List<string> { "Prices", "Notes" });
Console.WriteLine(gridsPath);

var table = new DataTable("People");
table.Columns.Add("Name", typeof(string));
table.Columns.Add("Age", typeof(int));
table.Columns.Add("Ok", typeof(bool));
table.Rows.Add("Ann", 30, true);
table.Rows.Add("Bob", DBNull.Value, false);
var dataSet = new DataSet();
dataSet.Tables.Add(table);
var dataSetPath = Path.Combine(folder, "dataset.xlsx");
dataSet.SaveAsXlsx(dataSetPath);
Console.WriteLine(dataSetPath);
