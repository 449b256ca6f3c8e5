using System;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;

namespace APCSTableData39
{
    [ProgId("APCSTableData39.CSTableData")]
    public partial class CSTableData : ICSTableData
    {
        #region - Declarations -

        //Private declarations
        private const string strAspenPrefix = "Aspen_";
        private Excel.Application objExcel = null;
        private const int WM_USER = 0X400;

        //PInvoke declarations
        [DllImport("user32.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        static extern public IntPtr FindWindowA(string lpClassName, IntPtr lpWindowName);
        [DllImport("user32.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        static extern private IntPtr SendMessageA(IntPtr hwnd,
                                     uint wMsg,
                                     IntPtr wParam,
                                     IntPtr lParam);

        //Privates to store open workbooks for backend
        private List<string> needtoclose = new List<string>();
        #endregion

        //##########################################################################
        //##Excel and other miscellaneous functions

        private void WakeExcel()
        {
            // Only a window of this class is messaged; when none is found nothing is sent.
            IntPtr hWnd = FindWindowA("XLMAIN", IntPtr.Zero);
            if (hWnd != IntPtr.Zero)
            {
                SendMessageA(hWnd, WM_USER + 18, IntPtr.Zero, IntPtr.Zero);
            }
        }

        //Do I have an instance of Excel open?
        //If so, get it, otherwise create a new one
        private void GetExcelApp()
        {
            // An existing reference is reused, so repeated calls from StartRun and StartIteration
            // keep one instance.
            if (objExcel == null)
            {
                // The window is messaged before GetActiveObject, which is tried next.
                WakeExcel();

                // GetActiveObject throws when no instance is registered; the empty catch leaves
                // objExcel null so a new one is created below.
                try
                {
                    objExcel = (Excel.Application)Marshal.GetActiveObject("Excel.Application");
                }
                catch { }

                if (objExcel == null)
                {
                    objExcel = (Excel.Application)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("00024500-0000-0000-C000-000000000046")));
                }
            }
        }

        ///<Summary>
        ////<p>
        ///This sub is called at the beginning of a script run.  It is used to create the reference to an Excel instance
        ///</p>
        ///</Summary>
        ///
        public void StartRun()
        {
            //create a reference to an instance of Excel
            GetExcelApp();
        }
        ///<Summary>
        /// <p>
        /// This sub is called at the start of an iteration and sets iteration parameters in the spreadsheet.
        /// Used for backend simulation of optimization
        /// </p>
        ///</Summary>
        ///<Parms>
        /// fileName string
        /// the name of the spreadsheet to open.  This can be a string or a variant
        /// blockName string
        /// The name of the Aspen block to use in Excel
        ///</Parms>
        ///
        public void StartIteration(string fileName, string blockName)
        {
            string strResult = null;

            GetExcelApp();
            Excel.Workbook objWorkbook = null;

            foreach (Excel.Workbook objOpenBook in objExcel.Workbooks)
            {
                // The caller's path is matched case-insensitively against each open book's full
                // path, so an already open copy is reused instead of opened twice.
                if (objOpenBook.FullName.Equals(fileName, StringComparison.CurrentCultureIgnoreCase))
                {
                    objWorkbook = objOpenBook;
                    break;
                }
            }
            if (objWorkbook == null)
            {
                objExcel.Workbooks.Open(fileName, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                // Right after Open the new workbook is the active one, so its FullName is
                // recorded; only books in this list are closed by EndRun.
                needtoclose.Add(objExcel.ActiveWorkbook.FullName);
            }
            else
            {
                // Activating the already open book makes the macro call and the workbook name in
                // the error message below refer to it.
                objWorkbook.Activate();
            }
            //run backend macro
            try
            {
                strResult = objExcel.Run("AspenStartIteration", blockName, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                                                 Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                                                 Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            }
            catch { strResult = "Error calling workbook AspenStartIteration method. "; }
            // The macro signals success by returning an empty string; any other text is shown to
            // the user as the error.
            if (!string.IsNullOrEmpty(strResult))
            {
                MessageBox.Show(strResult, "Workbook: " + objExcel.ActiveWorkbook.Name + " Method: AspenStartIteration", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        ///<Summary>
        /// <p>
        /// This routine is called after the run has completed.  It is used to cleanup workbooks from iteration
        /// and to destroy the reference to the Excel Object
        /// </p>
        /// </Summary>
        ///<Parm>
        /// runid string
        /// A unique identifier for the Aspen case that just completed (not the same as the job identifier from
        /// the job manager, but a domain unique identifier for the case run
        ///</Parm>
        ///
        public void EndRun(string runid)
        {
            string strResult;
            string strBadResult = "";
            string strWkbkName = "";

            // objExcel must already be set by StartRun or StartIteration. Every open workbook gets
            // AspenEndRun, including ones this class did not open. Close shifts Excel's collection,
            // so a copy is walked.
            foreach (Excel.Workbook objOpenWorkbook in objExcel.Workbooks.Cast<Excel.Workbook>().ToList())
            {
                objOpenWorkbook.Activate();

                //run my backend macro
                try
                {
                    strResult = objExcel.Run("AspenEndRun", runid, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                                                                Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                                                                Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                                                                Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    if (!string.IsNullOrEmpty(strResult))
                    {
                        // Only the last failing workbook is kept and reported, so earlier failures
                        // in the same loop are overwritten.
                        strBadResult = strResult;
                        strWkbkName = objOpenWorkbook.Name;
                    }
                }
                catch
                {
                    strBadResult = "Error calling workbook AspenEndRun method. ";
                    strWkbkName = objOpenWorkbook.Name;
                }
                //if I opened this book, close it
                foreach (string s in needtoclose)
                {
                    // Both strings come from Excel's FullName, so an exact case-sensitive match is
                    // enough here, unlike the case-insensitive match against the caller's path in
                    // StartIteration.
                    if (s.Equals(objOpenWorkbook.FullName))
                    {
                        objOpenWorkbook.Close(Type.Missing, Type.Missing, Type.Missing);
                        // Removing while enumerating needtoclose is allowed only because the break
                        // below leaves the loop at once; without it the next step of the foreach
                        // would throw.
                        needtoclose.Remove(s);
                        break;
                    }
                }
            }

            //any workbooks left open?
            if (objExcel.Workbooks.Count == 0)
            {
                objExcel.Quit();
                //release the com object
                Marshal.FinalReleaseComObject(objExcel);
                // Clearing the field makes the next GetExcelApp attach to or start a fresh
                // instance.
                objExcel = null;

                //workaround for most popular issue with excel quitting
                GC.Collect();
                // Waiting for finalizers lets the remaining runtime wrappers release their
                // references so the Excel process can exit.
                GC.WaitForPendingFinalizers();
            }

            if (!string.IsNullOrEmpty(strBadResult))
            {
                MessageBox.Show(strBadResult, "Workbook: " + strWkbkName + " Method: AspenEndRun", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        ///<Summary>
        /// <p>
        /// This sub is called after an iteration has completed (regardless of the reason for the iteration).
        /// Its used for manipulating the Excel Workbooks an do any cleanup needed in between runs.
        /// </p>
        ///</Summary>
        ///
        public void EndIteration()
        {
            // Errors from the macro, or failure to call it, are shown in a message box rather than
            // thrown, so the run continues.
            string strResult = null;

            //run my backend macro
            try { strResult = objExcel.Run("AspenEndIteration", Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                                           Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                                           Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing); }
            catch { strResult = "Error calling workbook AspenEndIteration method. "; }
            if (!string.IsNullOrEmpty(strResult))
            {
                MessageBox.Show(strResult, "Workbook: " + objExcel.ActiveWorkbook.Name + " Method: AspenEndIteration", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        ///<Summary>
        /// <p>
        /// This sub is called for each matrix in the CAPE-OPEN table package by Aspen Custom Modeler
        ///</p>
        ///</Summary>
        /// <Parms>
        /// tableName string
        /// The name of the matrix as the table package knows it about
        /// numRows integer
        /// The number of rows
        /// rowHeaders array of string
        /// array of row header names, one per row (or 0 if none)
        /// numCols integer
        /// number of columns
        /// colHeaders array of string
        /// array of column names, one per column (or 0 if none
        /// data array of string
        /// A 2 dimensional array of strings, one dimension for the rows the other for the columns.
        /// Note that VBN will contain the transpose of the data so when reading, use data(col,row) not data(row,col)
        ///</Parms>
        ///
        public void WriteTable(string tableName, int numRows, string[] rowHeaders, int numCols, string[] colHeaders, object[] data)
        {
            // Sheets are named with the prefix so table sheets are told apart from the workbook's
            // own sheets.
            string sheetName = strAspenPrefix + tableName;
            Excel.Worksheet objSheet = GetSheet(sheetName);

            CreateTableRange(objSheet, numRows, numCols);
            // A1 holds the table name as the package knows it, without the prefix.
            objSheet.Cells[1, 1].Value = tableName;
            ClearRangeNotFormulas(objSheet, sheetName);
            WriteRowHeaders(objSheet, numRows, rowHeaders);
            WriteColHeaders(objSheet, numCols, colHeaders);
            WriteData(objSheet, numRows, numCols, data);
        }
        ///<Summary>
        /// <p>
        /// This sub is called by Custom Modeler when it tries to read in a table from the Excel file
        ///</p>
        ///</Summary>
        /// <Parms>
        /// tableName string
        /// The name of the matrix as the table package knows it about
        /// numRows integer
        /// number of rows in the table.  0 if the table is a list.
        /// numCols integer
        /// number of columns in the table
        /// data array of VARIANT
        /// a 2 dimensional array of integer values
        ///</Parms>
        /// <Remarks>
        /// <p>
        /// VBN - Assign members of the data array to the table
        /// </p>
        /// </Remarks>
        public void ReadTable(string tableName, int numRows, int numCols, ref object[] data)
        {
            string sheetName = strAspenPrefix + tableName;
            Excel.Worksheet objSheet = GetSheet(sheetName);

            ReadData(objSheet, numRows, numCols, ref data);
        }
        ///<Summary>
        /// <p>
        /// This sub is called by Aspen Custom Modeler to cause a recalculation of the excel spreadsheet
        ///</p>
        ///</Summary>
        ///
        public void CalculateData()
        {
            string strResult = null;

            //run my backend macro
            try { strResult = objExcel.Run("AspenCalculate", Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                                                                                                     Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                                                                                                     Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                                                                                                     Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                                                                                                     Type.Missing, Type.Missing, Type.Missing, Type.Missing); }
            catch { strResult = "Error calling workbook AspenCalculate method. "; }
            // Same rule as the other macros: any non-empty return is reported as an error.
            if (!string.IsNullOrEmpty(strResult))
            {
                MessageBox.Show(strResult, "Workbook: " + objExcel.ActiveWorkbook.Name + " Method: AspenCalculate", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private Excel.Worksheet GetSheet(string sheetName)
        {
            Excel.Worksheet rWk = null;
            // The indexer throws when no sheet has this name; the empty catch turns that into null
            // so a new sheet is added below.
            try { rWk = objExcel.Worksheets[sheetName]; }
            catch { }
            if (rWk == null)
            {
                // The new sheet is added to the active workbook, so the workbook activated by
                // StartIteration or EndRun decides where tables land.
                rWk = objExcel.Worksheets.Add(Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                rWk.Name = sheetName;
            }
            return rWk;
        }

        private void CreateTableRange(Excel.Worksheet sheet, int numRows, int numCols)
        {
            // The table body starts at B2, leaving row 1 and column A for headers. With numRows =
            // 3 and numCols = 2 the named range is B2:C4. The range is named after the sheet, for
            // example "Aspen_Feed".
            sheet.Range[sheet.Cells[2, 2], sheet.Cells[numRows + 1, numCols + 1]].Name = sheet.Name;
        }

        private void ClearRangeNotFormulas(Excel.Worksheet sheet, string rangeName)
        {
            foreach (Excel.Range oCell in sheet.Range[rangeName])
            {
                // Formula cells are kept, as in WriteData; only values left from an earlier
                // write are emptied.
                if (!oCell.HasFormula)
                {
                    oCell.Value = null;
                }
            }
        }

        private void WriteRowHeaders(Excel.Worksheet sheet, int numRows, string[] rowHeaders)
        {
            for (int i = 1; i <= numRows; i++)
            {
                // rowHeaders must hold at least numRows entries; row i goes to column A, one row
                // below the header row.
                sheet.Cells[i + 1, 1].Value = rowHeaders[i - 1];
            }
        }

        private void WriteColHeaders(Excel.Worksheet sheet, int numCols, string[] colHeaders)
        {
            for (int i = 1; i <= numCols; i++)
            {
                // colHeaders must hold at least numCols entries; column i goes to row 1, one
                // column right of column A.
                sheet.Cells[1, i + 1].Value = colHeaders[i - 1];
            }
        }

        private void WriteData(Excel.Worksheet sheet, int numRows, int numCols, object[] data)
        {
            int iSource = 0;
            Excel.Range oCell;
            for (int iCol = 1; iCol <= numCols; iCol++)
            {
                for (int iRow = 1; iRow <= numRows; iRow++)
                {
                    oCell = sheet.Cells[iRow + 1, iCol + 1];
                    // Cells holding formulas are never overwritten, so workbook calculations
                    // placed inside the table survive every write.
                    if (!oCell.HasFormula)
                    {
                        // iSource advances even when a cell is skipped, so data stays aligned with
                        // the grid. The array is read column by column: index = (iCol - 1) *
                        // numRows + (iRow - 1). With numRows = 3, the cell at sheet row 3, column
                        // C (iRow 2, iCol 2) takes data[4].
                        oCell.Value = data[iSource];
                    }
                    iSource++;
                }
            }
        }

        private void ReadData(Excel.Worksheet sheet, int numRow, int numCols, ref object[] data)
        {
            int iSource = 0;
            for (int iCol = 1; iCol <= numCols; iCol++)
            {
                for (int iRow = 1; iRow <= numRow; iRow++)
                {
                    // Same column-major order as WriteData, so data must hold at least numRows *
                    // numCols items or the write past its end throws.
                    data[iSource++] = sheet.Cells[iRow + 1, iCol + 1].Value;
                }
            }
        }

        private void CreateColRanges(Excel.Worksheet sheet, int numRows, int numCols, string[] colHeaders)
        {
            for (int i = 1; i <= numCols; i++)
            {
                // colHeaders must hold at least numCols entries; each name is the sheet name, an
                // underscore and the header.
                sheet.Range[sheet.Cells[2, i + 1], sheet.Cells[numRows + 1, i + 1]].Name = sheet.Name + "_" + colHeaders[i - 1];
            }
        }

        private void CreateRowRanges(Excel.Worksheet sheet, int numCols, int numRows, string[] rowHeaders)
        {
            for (int i = 1; i <= numRows; i++)
            {
                // Each row range spans B to the last table column; rowHeaders must hold at least
                // numRows entries.
                sheet.Range[sheet.Cells[i + 1, 2], sheet.Cells[i + 1, numCols + 1]].Name = sheet.Name + "_" + rowHeaders[i - 1];
            }
        }

        //this function was Class_Initalize
        private void Class_Initialize()
        {
            GetExcelApp();

            // Replaces the list from the field initializer, dropping any names already recorded.
            needtoclose = new List<string>();
        }

        //This function was Class_Terminate
        private void Class_Terminate()
        {
            objExcel = null;
            needtoclose = null;
        }
    }
}
