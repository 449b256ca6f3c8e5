using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace APCSTableData39.Tests
{
    public class CSTableDataTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so Workbooks and Macros start empty
        /// every time.
        /// </summary>
        private readonly Excel.Application objExcel = new Excel.Application();
        private readonly CSTableData objTable = new CSTableData();
        private readonly ICSTableData objHost;
        private readonly string strFile = Path.GetTempFileName();
        private readonly string strOtherFile = Path.GetTempFileName();
        private readonly string strThirdFile = Path.GetTempFileName();
        /// <summary>
        /// Macro calls in order, each as book name, macro and comma-joined arguments, such as
        /// "x.tmp:AspenEndRun(R7)".
        /// </summary>
        private readonly List<string> lstCalls = new List<string>();

        // There is no COM here: the stand-in is handed in as the running Excel that GetExcelApp reuses.
        private static readonly FieldInfo fldExcel = typeof(CSTableData).GetField("objExcel", BindingFlags.NonPublic | BindingFlags.Instance);

        public CSTableDataTests()
        {
            fldExcel.SetValue(objTable, objExcel);
            objHost = objTable;
            foreach (string strMacro in new[] { "AspenStartIteration", "AspenCalculate", "AspenEndIteration", "AspenEndRun" })
            {
                // An empty result is the success case; tests that want a failure swap in a stub
                // returning text.
                AddMacro(strMacro, "");
            }
        }

        public void Dispose()
        {
            File.Delete(strFile);
            File.Delete(strOtherFile);
            File.Delete(strThirdFile);
        }

        private void AddMacro(string macro, string result)
        {
            // Assigning by name replaces any earlier stub, which is how a test turns one macro
            // into a failing one.
            objExcel.Macros[macro] = args =>
            {
                lstCalls.Add(objExcel.ActiveWorkbook.Name + ":" + macro + "(" + string.Join(",", args) + ")");
                return result;
            };
        }

        // Closes the message box that the call shows, and gives its title.
        private static string BoxTitle(Action call)
        {
            string strTitle = null;
            // A Windows Forms timer ticks only while a message loop runs, which the modal box
            // provides, so the tick fires during call() and closing the box lets call() return.
            using (Timer objTimer = new Timer { Interval = 100 })
            {
                objTimer.Tick += (sender, e) =>
                {
                    // ToList copies OpenForms first, because closing a form removes it from the
                    // collection being walked.
                    foreach (Form objForm in Application.OpenForms.Cast<Form>().ToList())
                    {
                        strTitle = objForm.Text;
                        objForm.Close();
                    }
                };
                objTimer.Start();
                call();
            }
            // Stays null if no form was open at any tick before call() returned.
            return strTitle;
        }

        private static string BookName(string fileName)
        {
            return Path.GetFileName(fileName);
        }

        [Fact]
        public void StartRunKeepsTheRunningExcel()
        {
            objHost.StartRun();

            Assert.Same(objExcel, fldExcel.GetValue(objTable));
        }

        [Fact]
        public void StartIterationOpensOnceAndReusesThePathInOtherCase()
        {
            objHost.StartRun();
            objHost.StartIteration(strFile, "B1");
            // The same path in upper case leaves one workbook, so the path match ignores case, and
            // both blocks still run AspenStartIteration in that book.
            objHost.StartIteration(strFile.ToUpperInvariant(), "B2");

            Assert.Equal(1, objExcel.Workbooks.Count);
            Assert.Equal(new[] { BookName(strFile) + ":AspenStartIteration(B1)", BookName(strFile) + ":AspenStartIteration(B2)" }, lstCalls);
        }

        [Fact]
        public void WriteTableLaysOutHeadersAndDataAndKeepsFormulas()
        {
            objHost.StartIteration(strFile, "B1");
            // Made before WriteTable so the sheet Aspen_Feed exists, with a formula at row 4,
            // column 2.
            Excel.Worksheet objSheet = objExcel.Worksheets.Add();
            objSheet.Name = "Aspen_Feed";
            objSheet.Cells[4, 2].Value = "=B3*2";

            objHost.WriteTable("Feed", 3, new[] { "r1", "r2", "r3" }, 2, new[] { "c1", "c2" }, new object[] { 1, 2, 3, 4, 5, 6 });

            Assert.Equal("Feed", objSheet.Cells[1, 1].Value);
            Assert.Equal(new object[] { "r1", "r2", "r3" }, new[] { objSheet.Cells[2, 1].Value, objSheet.Cells[3, 1].Value, objSheet.Cells[4, 1].Value });
            Assert.Equal(new object[] { "c1", "c2" }, new[] { objSheet.Cells[1, 2].Value, objSheet.Cells[1, 3].Value });
            // Data fills column by column: c1 gets 1, 2, 3 down rows 2 to 4 and c2 gets 4, 5, 6,
            // so row 3 (r2), column 3 (c2) holds 5.
            Assert.Equal(5, objSheet.Cells[3, 3].Value);
            // By that layout this cell would take 3, but the formula is expected to survive.
            Assert.Equal("=B3*2", objSheet.Cells[4, 2].Value);
        }

        [Fact]
        public void ReadTableGivesBackWhatWriteTableWrote()
        {
            // Mixed types and a null check that each value comes back at its own position.
            object[] data = { 1.5, "x", 3, 4, null, 6 };
            object[] dataRead = new object[6];
            objHost.StartIteration(strFile, "B1");

            objHost.WriteTable("Feed", 3, new[] { "r1", "r2", "r3" }, 2, new[] { "c1", "c2" }, data);
            objHost.ReadTable("Feed", 3, 2, ref dataRead);

            Assert.Equal(data, dataRead);
        }

        [Fact]
        public void CalculateDataAndEndIterationRunTheirMacros()
        {
            objHost.StartIteration(strFile, "B1");
            // Drops the AspenStartIteration entry so only the two calls under test are compared.
            lstCalls.Clear();

            objHost.CalculateData();
            objHost.EndIteration();

            Assert.Equal(new[] { BookName(strFile) + ":AspenCalculate()", BookName(strFile) + ":AspenEndIteration()" }, lstCalls);
        }

        [Fact]
        public void EndRunRunsInEveryBookAndClosesOnlyThoseItOpened()
        {
            // A book open from before keeps Excel running, so FinalReleaseComObject is not reached.
            objExcel.Workbooks.Open(strOtherFile);
            objHost.StartIteration(strFile, "B1");
            objHost.StartIteration(strThirdFile, "B2");
            lstCalls.Clear();

            objHost.EndRun("R7");

            // The order follows Workbooks, oldest first, and every book gets the run id as
            // argument.
            Assert.Equal(new[] { BookName(strOtherFile) + ":AspenEndRun(R7)", BookName(strFile) + ":AspenEndRun(R7)", BookName(strThirdFile) + ":AspenEndRun(R7)" }, lstCalls);
            Assert.Equal(1, objExcel.Workbooks.Count);
            // Close made the remaining book active, because it is the last one left in the list.
            Assert.Equal(Path.GetFullPath(strOtherFile), objExcel.ActiveWorkbook.FullName);
        }

        [Fact]
        public void FailedMacrosAreShownInAMessageBox()
        {
            objExcel.Workbooks.Open(strOtherFile);
            objHost.StartIteration(strFile, "B1");
            // Text returned from a macro marks it as failed.
            AddMacro("AspenCalculate", "Feed is empty");
            objExcel.Macros.Remove("AspenEndIteration");
            // This stub fails only in the earlier book, so the box title must name that book.
            objExcel.Macros["AspenEndRun"] = args => objExcel.ActiveWorkbook.Name == BookName(strOtherFile) ? "bad run" : "";

            Assert.Equal("Workbook: " + BookName(strFile) + " Method: AspenCalculate", BoxTitle(objHost.CalculateData));
            Assert.Equal("Workbook: " + BookName(strFile) + " Method: AspenEndIteration", BoxTitle(objHost.EndIteration));
            Assert.Equal("Workbook: " + BookName(strOtherFile) + " Method: AspenEndRun", BoxTitle(() => objHost.EndRun("R7")));
        }
    }
}
