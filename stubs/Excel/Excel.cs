// Stand-in for Microsoft Excel's interop assembly, which no package registry here serves.
// It holds workbooks, sheets, cells and names in memory so that CSTableData runs unchanged:
// nothing is read from or written to a workbook file, formulas are kept as text and never
// calculated, and macros are code that whoever sets the stand-in up puts into Macros.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Microsoft.Office.Interop.Excel
{
    public class Application
    {
        public Application()
        {
            Workbooks = new Workbooks(this);
        }

        // Beyond Excel: no VBA runs here, so the macros of the open workbooks are given as code,
        // by name, taking the arguments of the call.
        public Dictionary<string, Func<object[], string>> Macros { get; } = new Dictionary<string, Func<object[], string>>();

        public Workbooks Workbooks { get; }

        public Workbook ActiveWorkbook { get; internal set; }

        public Worksheets Worksheets
        {
            get { return ActiveWorkbook.Worksheets; }
        }

        public string Run(string macro, params object[] args)
        {
            // A missing macro throws, as Excel does; Type.Missing stands for an argument not given.
            return Macros[macro](args.Where(a => !(a is Missing)).ToArray());
        }

        public void Quit()
        {
            // No process to end.
        }
    }

    public class Workbooks : IEnumerable
    {
        private readonly Application objApplication;
        internal readonly List<Workbook> lstBooks = new List<Workbook>();

        internal Workbooks(Application application)
        {
            objApplication = application;
        }

        public int Count
        {
            get { return lstBooks.Count; }
        }

        public Workbook Open(string fileName, params object[] options)
        {
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException("Excel cannot find the workbook.", fileName);
            }
            Workbook objBook = new Workbook(objApplication, Path.GetFullPath(fileName));
            lstBooks.Add(objBook);
            objBook.Activate();
            return objBook;
        }

        public IEnumerator GetEnumerator()
        {
            // Walked live by index, as in Excel.
            for (int i = 0; i < lstBooks.Count; i++)
            {
                yield return lstBooks[i];
            }
        }
    }

    public class Workbook
    {
        private readonly Application objApplication;
        internal readonly Dictionary<string, Range> dictNames = new Dictionary<string, Range>(StringComparer.OrdinalIgnoreCase);

        internal Workbook(Application application, string fullName)
        {
            objApplication = application;
            FullName = fullName;
            Worksheets = new Worksheets(this);
        }

        public string FullName { get; }

        public string Name
        {
            get { return Path.GetFileName(FullName); }
        }

        internal Worksheets Worksheets { get; }

        public void Activate()
        {
            objApplication.ActiveWorkbook = this;
        }

        public void Close(params object[] options)
        {
            List<Workbook> lstBooks = objApplication.Workbooks.lstBooks;
            lstBooks.Remove(this);
            if (objApplication.ActiveWorkbook == this)
            {
                objApplication.ActiveWorkbook = lstBooks.LastOrDefault();
            }
        }
    }

    public class Worksheets
    {
        private readonly Workbook objBook;
        private readonly List<Worksheet> lstSheets = new List<Worksheet>();

        internal Worksheets(Workbook book)
        {
            objBook = book;
        }

        // Throws when no sheet has the name, as Excel does.
        public Worksheet this[string name]
        {
            get { return lstSheets.First(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)); }
        }

        public Worksheet Add(params object[] options)
        {
            Worksheet objSheet = new Worksheet(objBook) { Name = "Sheet" + (lstSheets.Count + 1) };
            lstSheets.Add(objSheet);
            return objSheet;
        }
    }

    public class Worksheet
    {
        internal readonly Workbook objBook;
        internal readonly Dictionary<Tuple<int, int>, object> dictValues = new Dictionary<Tuple<int, int>, object>();

        internal Worksheet(Workbook book)
        {
            objBook = book;
            Cells = Range = new CellAccess(this);
        }

        public string Name { get; set; }

        public CellAccess Cells { get; }

        public CellAccess Range { get; }
    }

    // Excel's Cells and Range are properties that take arguments, which C# calls only on COM
    // types; these indexers give the stand-in the same call shape.
    public class CellAccess
    {
        private readonly Worksheet objSheet;

        internal CellAccess(Worksheet sheet)
        {
            objSheet = sheet;
        }

        public Range this[int row, int col]
        {
            get { return new Range(objSheet, row, col, row, col); }
        }

        public Range this[Range cell1, Range cell2]
        {
            get { return new Range(objSheet, cell1.Row, cell1.Column, cell2.Row, cell2.Column); }
        }

        public Range this[string name]
        {
            get { return objSheet.objBook.dictNames[name]; }
        }
    }

    public class Range : IEnumerable
    {
        private readonly Worksheet objSheet;
        private readonly int intLastRow;
        private readonly int intLastCol;

        internal Range(Worksheet sheet, int row, int col, int lastRow, int lastCol)
        {
            objSheet = sheet;
            Row = row;
            Column = col;
            intLastRow = lastRow;
            intLastCol = lastCol;
        }

        internal int Row { get; }

        internal int Column { get; }

        // The value of the range's first cell.
        public object Value
        {
            get
            {
                object objValue;
                objSheet.dictValues.TryGetValue(Tuple.Create(Row, Column), out objValue);
                return objValue;
            }
            set { objSheet.dictValues[Tuple.Create(Row, Column)] = value; }
        }

        public bool HasFormula
        {
            get { return Value is string && ((string)Value).StartsWith("="); }
        }

        // Names the range in its workbook.
        public string Name
        {
            set { objSheet.objBook.dictNames[value] = this; }
        }

        public IEnumerator GetEnumerator()
        {
            for (int iRow = Row; iRow <= intLastRow; iRow++)
            {
                for (int iCol = Column; iCol <= intLastCol; iCol++)
                {
                    yield return new Range(objSheet, iRow, iCol, iRow, iCol);
                }
            }
        }
    }
}
