// Stand-in for Syncfusion.XlsIO (not served by any registry): the few spreadsheet members
// that this project calls, working on ClosedXML. While Syncfusion.Licensing reports no valid
// licence, every saved workbook gets one more, last, worksheet that says so.
using ClosedXML.Excel;
using Syncfusion.Licensing;

namespace Syncfusion.XlsIO
{
    public enum CellAlignment
    {
        Left,
        Center,
        Right
    }

    public interface IStyle
    {
        CellAlignment Alignment { get; set; }
    }

    /// <summary>
    /// Cells of a worksheet. Indexers take absolute, 1-based addresses; Rows are the used rows.
    /// </summary>
    public interface IRange
    {
        IRange this[int row, int column] { get; }
        IRange this[string name] { get; }
        string Text { get; set; }
        IStyle CellStyle { set; }
        IRange[] Rows { get; }
    }

    public interface IWorksheet
    {
        IRange Range { get; }
    }

    public sealed class XlsWorkbook : IDisposable
    {
        private const string UnlicensedSheetName = "Unlicensed copy";
        private readonly MemoryStream _source = new MemoryStream();
        private readonly XLWorkbook _workbook;

        /// <summary>
        /// Reads the whole .xlsx; ClosedXML rereads its source when it saves, so a copy is kept.
        /// </summary>
        public XlsWorkbook(Stream stream)
        {
            stream.CopyTo(_source);
            _source.Position = 0;
            _workbook = new XLWorkbook(_source);
        }

        /// <summary>
        /// The worksheet at a 0-based index.
        /// </summary>
        public IWorksheet GetWorksheet(int index)
        {
            return new Worksheet(_workbook.Worksheet(index + 1));
        }

        public IStyle CreateStyle(CellAlignment alignment)
        {
            return new Style { Alignment = alignment };
        }

        public void SaveAs(Stream stream)
        {
            if (!SyncfusionLicenseProvider.IsLicensed && !_workbook.Worksheets.Contains(UnlicensedSheetName))
            {
                _workbook.Worksheets.Add(UnlicensedSheetName).Cell(1, 1).Value =
                    "Created with an unlicensed copy of Syncfusion XlsIO.";
            }
            _workbook.SaveAs(stream);
        }

        public void Dispose()
        {
            _workbook.Dispose();
            _source.Dispose();
        }

        private class Style : IStyle
        {
            public CellAlignment Alignment { get; set; }
        }

        private class Worksheet : IWorksheet
        {
            private readonly IXLWorksheet _sheet;

            public Worksheet(IXLWorksheet sheet)
            {
                _sheet = sheet;
            }

            public IRange Range => new Cells(_sheet, _sheet.RangeUsed() ?? _sheet.Range(1, 1, 1, 1));
        }

        private class Cells : IRange
        {
            private readonly IXLWorksheet _sheet;
            private readonly IXLRange _range;

            public Cells(IXLWorksheet sheet, IXLRange range)
            {
                _sheet = sheet;
                _range = range;
            }

            public IRange this[int row, int column] => new Cells(_sheet, _sheet.Range(row, column, row, column));

            public IRange this[string name] => new Cells(_sheet, _sheet.Range(name));

            /// <summary>
            /// The text shown in the first cell; writing sets every cell of the range.
            /// </summary>
            public string Text
            {
                get => _range.FirstCell().GetFormattedString();
                set
                {
                    foreach (var cell in _range.Cells())
                    {
                        cell.Value = value ?? string.Empty;
                    }
                }
            }

            public IStyle CellStyle
            {
                set => _range.Style.Alignment.Horizontal = ToHorizontal(value.Alignment);
            }

            public IRange[] Rows => _range.Rows().Select(x => (IRange)new Cells(_sheet, x.AsRange())).ToArray();

            private static XLAlignmentHorizontalValues ToHorizontal(CellAlignment alignment)
            {
                return alignment switch
                {
                    CellAlignment.Center => XLAlignmentHorizontalValues.Center,
                    CellAlignment.Right => XLAlignmentHorizontalValues.Right,
                    _ => XLAlignmentHorizontalValues.Left
                };
            }
        }
    }
}
