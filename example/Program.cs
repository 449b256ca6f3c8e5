// Does the simulation host's part, which is not on this machine: it sets up the Excel stand-in of
// stubs/Excel as a running Excel with the workbook open, then makes the host's calls for one run.
using System;
using System.IO;
using System.Reflection;
using Excel = Microsoft.Office.Interop.Excel;

namespace APCSTableData39.Example
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1 || !File.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: example <workbook file>");
                return 1;
            }
            string strFile = Path.GetFullPath(args[0]);

            Excel.Application objExcel = new Excel.Application();
            objExcel.Workbooks.Open(strFile);
            foreach (string strMacro in new[] { "AspenStartIteration", "AspenCalculate", "AspenEndIteration", "AspenEndRun" })
            {
                objExcel.Macros[strMacro] = macroArgs =>
                {
                    Console.WriteLine(strMacro + "(" + string.Join(", ", macroArgs) + ")");
                    // The workbook's calculation: double every value of the table written below.
                    if (strMacro == "AspenCalculate")
                    {
                        foreach (Excel.Range oCell in objExcel.Worksheets["Aspen_Feed"].Range["Aspen_Feed"])
                        {
                            oCell.Value = Convert.ToDouble(oCell.Value) * 2;
                        }
                    }
                    return "";
                };
            }

            // There is no COM here: the stand-in is handed in as the running Excel that StartRun reuses.
            CSTableData objTable = new CSTableData();
            typeof(CSTableData).GetField("objExcel", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(objTable, objExcel);

            ICSTableData objHost = objTable;
            object[] data = new object[6];
            objHost.StartRun();
            objHost.StartIteration(strFile, "Mixer");
            objHost.WriteTable("Feed", 3, new[] { "Water", "Ethanol", "Methanol" }, 2, new[] { "Flow", "Temp" }, new object[] { 1.0, 2.0, 3.0, 300.0, 310.0, 320.0 });
            objHost.CalculateData();
            objHost.ReadTable("Feed", 3, 2, ref data);
            objHost.EndIteration();
            objHost.EndRun("Run1");

            Console.WriteLine("ReadTable: " + string.Join(", ", data));
            return 0;
        }
    }
}
