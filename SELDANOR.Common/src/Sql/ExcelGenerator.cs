using System;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace SELDANOR.Excel
{
    /// <summary>
    /// Base of the report writers: the steps of building an .xlsx document with OpenXml.
    /// </summary>
    public abstract class ExcelGenerator
    {
        /// <summary>
        /// Excel's limit on the length of a sheet name.
        /// </summary>
        private const int MaxSheetNameLength = 31;

        /// <summary>
        /// Gives the new document its workbook (empty, without sheets yet).
        /// </summary>
        protected void InitializeDocument(SpreadsheetDocument document, out WorkbookPart workbookPart)
        {
            if (document == null)
                throw new ArgumentNullException("document");

            workbookPart = document.WorkbookPart ?? document.AddWorkbookPart();
            workbookPart.Workbook = new Workbook(new Sheets());
        }

        /// <summary>
        /// Adds a worksheet named sheetName to the workbook, after the ones it has.
        /// </summary>
        /// <param name="sheetData">the sheet's (empty) data, to append the rows to</param>
        protected void AddSheetToDocument(WorkbookPart workbookPart, out SheetData sheetData, string sheetName)
        {
            if (workbookPart == null)
                throw new ArgumentNullException("workbookPart");

            var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
            sheetData = new SheetData();
            worksheetPart.Worksheet = new Worksheet(sheetData);

            Workbook workbook = workbookPart.Workbook ?? (workbookPart.Workbook = new Workbook());
            Sheets sheets = workbook.GetFirstChild<Sheets>() ?? workbook.AppendChild(new Sheets());
            uint sheetId = sheets.Elements<Sheet>().Select(sheet => sheet.SheetId != null ? sheet.SheetId.Value : 0u).DefaultIfEmpty(0u).Max() + 1;

            string name = string.IsNullOrWhiteSpace(sheetName) ? "Sheet" + sheetId : sheetName;
            foreach (char invalid in new[] { '\\', '/', '?', '*', '[', ']', ':' })
                name = name.Replace(invalid, '_');
            if (name.Length > MaxSheetNameLength)
                name = name.Substring(0, MaxSheetNameLength);

            sheets.AppendChild(new Sheet
            {
                Id = workbookPart.GetIdOfPart(worksheetPart),
                SheetId = sheetId,
                Name = name
            });
        }

        /// <summary>
        /// Appends a cell of the data type with the value to the row.
        /// </summary>
        protected void AddCellToRow(Row row, CellValues dataType, CellValue value)
        {
            if (row == null)
                throw new ArgumentNullException("row");

            row.AppendChild(new Cell
            {
                DataType = new EnumValue<CellValues>(dataType),
                CellValue = value
            });
        }
    }
}
