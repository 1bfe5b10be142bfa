/*
 * Writes the outcome of a multi-database script run to a one-sheet Excel workbook, using the
 * document, sheet and cell helpers of the SELDANOR.Excel base class. The constructor stores the
 * result set, and Generate reads it to write a header row and then one row per database result.
 */
using SELDANOR.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System.Linq;
using SELDANOR.Platform.Entities.Deployment;
using SELDANOR.Common.Extensions;

namespace SELDANOR.Deploy.Calralia.SqlScriptsDeployer
{
    public class ExcelGenerator : SELDANOR.Excel.ExcelGenerator
    {
        private ScriptDeployResultSet result;

        public ExcelGenerator(ScriptDeployResultSet set)
        {
            result = set;
        }

        public void Generate(string filePath)
        {
            // No file is created when there is nothing to report, so a run without results leaves
            // no workbook behind.
            if (result == null || result.Results == null || !result.Results.Any())
            {
                return;
            }

            using (SpreadsheetDocument mySpreadsheet = SpreadsheetDocument.Create(filePath, SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart workbookPart = null;
                SheetData sheetData = null;

                this.InitializeDocument(mySpreadsheet, out workbookPart);
                this.AddSheetToDocument(workbookPart, out sheetData, "Deploy script results");

                // The header order must match the cell order of the data rows below: Instance,
                // Database, Result, Error.
                Row row = new Row();
                this.AddCellToRow(row, CellValues.String, new CellValue("Instance"));
                this.AddCellToRow(row, CellValues.String, new CellValue("Database"));
                this.AddCellToRow(row, CellValues.String, new CellValue("Result"));
                this.AddCellToRow(row, CellValues.String, new CellValue("Error"));
                sheetData.AppendChild(row);

                foreach (var el in result.Results)
                {
                    Row rowObj = new Row();
                    this.AddCellToRow(rowObj, CellValues.String, new CellValue(el.Instance.Name));
                    this.AddCellToRow(rowObj, CellValues.String, new CellValue(el.Database.Name));
                    // Only the exception decides the status: null gives Success with an empty
                    // Error cell, otherwise the row shows Failed with the text from
                    // GetAllMessages.
                    this.AddCellToRow(rowObj, CellValues.String, new CellValue(el.Exception == null ? "Success" : "Failed"));
                    this.AddCellToRow(rowObj, CellValues.String, new CellValue(el.Exception == null ? string.Empty : el.Exception.GetAllMessages()));
                    sheetData.AppendChild(rowObj);
                }

                workbookPart.Workbook.Save();

                // Close the document.
                mySpreadsheet.Close();
            }
        }
    }
}
