// Stand-in for GALREVAN.Framework (the maker's framework, not served by any registry):
// opens an .xlsx file, or an uploaded one, through the Syncfusion.XlsIO stand-in.
using Microsoft.AspNetCore.Http;
using Syncfusion.XlsIO;

namespace GALREVAN.Framework.BackgroundProcesses.ImportExport
{
    public class ExcelFileHandler : IDisposable
    {
        private readonly XlsWorkbook _workbook;

        /// <summary>
        /// Reads the workbook at the path; the file is released before this returns.
        /// </summary>
        public ExcelFileHandler(string path, FileMode mode)
        {
            using var stream = new FileStream(path, mode, FileAccess.Read);
            _workbook = new XlsWorkbook(stream);
        }

        /// <summary>
        /// Writes the upload to the path, then reads it.
        /// </summary>
        public ExcelFileHandler(string path, IFormFile file) : this(WriteUpload(path, file), FileMode.Open)
        {
        }

        /// <summary>
        /// Nothing to set: the workbook is always read and written as .xlsx.
        /// </summary>
        public void DefaultConfigureExcel()
        {
        }

        public IWorksheet GetWorksheet(int index)
        {
            return _workbook.GetWorksheet(index);
        }

        public IStyle CreateStyleTableRowCenter()
        {
            return _workbook.CreateStyle(CellAlignment.Center);
        }

        public IStyle CreateStyleTableRowLeft()
        {
            return _workbook.CreateStyle(CellAlignment.Left);
        }

        public IStyle CreateStyleTableRowRight()
        {
            return _workbook.CreateStyle(CellAlignment.Right);
        }

        public MemoryStream SaveMemoryStream()
        {
            var stream = new MemoryStream();
            _workbook.SaveAs(stream);
            stream.Position = 0;
            return stream;
        }

        public void Dispose()
        {
            _workbook.Dispose();
        }

        private static string WriteUpload(string path, IFormFile file)
        {
            using (var stream = new FileStream(path, FileMode.Create))
            {
                file.CopyTo(stream);
            }
            return path;
        }
    }
}
