/*
 * Writes a table of string values to a temporary export file and opens it for the user. When Excel
 * can be started it fills a workbook through COM late binding; otherwise it writes a
 * semicolon-separated CSV file. Open chooses the target and sets _bExcel, which later calls check
 * to pick their path. Callers add cells with AddColValue and end rows with NewRow, which share the
 * _Row and _Col cursor, then call Close to save and Show to open the result. The Excel file exists
 * only after Close saves it.
 */
using LibFunctions;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;


namespace Vellaza
{
    public class ListExporter
    {
        /// <summary>
        /// Full output path: Open puts it in the user's temp folder, and Show changes it when the
        /// file is renamed to .TXT.
        /// </summary>
        string _FilePath;
        /// <summary>
        /// 1-based cursor of the next cell, matching Excel's Cells indexing; only the Excel path
        /// reads it.
        /// </summary>
        int _Row;
        int _Col;

        dynamic _objExcel;
        dynamic _ExcelSheet;
        dynamic _ExcelCells;
        dynamic _ExcelBook;
        /// <summary>
        /// True when Open started Excel; selects the COM path in every later method.
        /// </summary>
        bool _bExcel;

        StreamWriter _CSVFile;

        string _sLastError;

        public bool Open(string sFileName)
        {
            _sLastError = "";
            _FilePath = sFileName;
            _Row = 1;
            _Col = 1;

            _objExcel = null;

            // Excel is tried first; the CSV path is used only when it can't be created.
            _bExcel = TryOpenExcel();
            if (_bExcel)
            {
                // Only the path is set here; nothing is written to disk until Close calls SaveAs.
                _FilePath = Path.Combine(Path.GetTempPath(), sFileName + ".XLSX");
                return true;
            }


            try
            {
                _FilePath = Path.Combine(Path.GetTempPath(), sFileName + ".CSV");
                // This overwrites any existing file and writes in the Windows ANSI code page (1252), as Excel reads it.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                _CSVFile = new StreamWriter(_FilePath, false, Encoding.GetEncoding(1252));
            }
            catch (Exception ex)
            {
                _sLastError = ex.Message;
                return false;
            }

            return true;
        }

        public string LastError 
        {
            get 
            {
                return _sLastError;
            }
        }

        public bool Show()
        {
            CysaTia.ShellExecuter.enStartError eError = CysaTia.ShellExecuter.ShowFile(_FilePath);
            if (eError == CysaTia.ShellExecuter.enStartError.NoApplication)
            {
                // When no program is registered for the extension, the file is renamed to .TXT,
                // replacing any earlier one, and shown again, e.g. list.CSV becomes list.TXT.
                string sCSV = _FilePath;
                _FilePath = Path.ChangeExtension(sCSV, ".TXT");

                File.Move(sCSV, _FilePath, true);
                eError = CysaTia.ShellExecuter.ShowFile(_FilePath);
            }

            if (eError != CysaTia.ShellExecuter.enStartError.OK)
            {
                AlertHandler.ShowError(AlertHandler.enQuelle.App, string.Format("Datei {0} kann nicht geöffnet werden.", _FilePath), "", "", "");
                return false;
            }

            return true;
        }

        public void Close()
        {
            if (_bExcel)
            {
                try
                {
                    // Columns are fitted just before saving, so the widths cover every row
                    // written.
                    _ExcelSheet.Columns.AutoFit();
                    // With alerts off, SaveAs replaces an existing file of the same name without
                    // asking.
                    _objExcel.DisplayAlerts = false;
                    _ExcelSheet.SaveAs(_FilePath);
                }
                catch (Exception ex) when (ex.HResult == -2146827284) // Datei kann nicht gespeichert werden.
                {
                    // In this case Excel is left visible and is not closed, so the user can still
                    // save the workbook by hand. Excel's COMException is caught here too.
                    _objExcel.Visible = true;
                    return;
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    Tracer.LogException("ListExporter Excel Close Com1", ex);
                }
                catch (Exception ex )
                {
                    _objExcel.Visible = true;
                    Tracer.LogException("ListExporter Excel Close", ex);
                }

                // This block runs after the two logging handlers as well, so the workbook is
                // closed and Excel quit even when saving failed; only the HResult handler returns
                // early.
                try
                {
                    _ExcelBook.Close();
                    _objExcel.Quit();
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    Tracer.LogException("ListExporter Excel Close Com2", ex);
                }
            }
            else
            {
                _CSVFile.Close();
            }
        }

        public void Delete()
        {
            try
            {
                if (_bExcel)
                {
                    // Excel is quit without SaveAs, so the export is discarded.
                    _objExcel.Quit();
                }
                else
                {
                    if (_CSVFile != null)
                    {
                        _CSVFile.Close();
                    }                    
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                Tracer.LogException("ListExporter Delete", ex);
            }
        }

        protected bool TryOpenExcel()
        {
            try
            {
                Type t = Type.GetTypeFromProgID("Excel.Application");
                _objExcel = Activator.CreateInstance(t);

                // One new workbook is added and its first worksheet is used; Excel collections are
                // 1-based, hence Item[1].
                dynamic m_objExcelBooks = _objExcel.Workbooks;                
                _ExcelBook = m_objExcelBooks.Add();
                dynamic m_objExcelSheets = _ExcelBook.Worksheets;
                _ExcelSheet = m_objExcelSheets.Item[1];

                _ExcelCells = _ExcelSheet.Cells;
            }
            catch (Exception ex)
            {
                _objExcel = null;
                // On failure the result is whatever Tracer.LogException returns, and Open takes it
                // as the Excel flag.
                return Tracer.LogException("ListExporter TryOpenExcel", ex);                
            }
            return true;
        }

        public void AddColValue(string sValue)
        {
            try
            {
                if (_bExcel)
                {
                    // The post-increment writes to the current column and then moves right, so a
                    // row's first value lands in column 1.
                    _ExcelCells[_Row, _Col++].Value = sValue;
                }
                else
                {
                    if (_CSVFile != null)
                    {
                        // Each value is quoted and followed by a semicolon, so AddColValue("a"),
                        // AddColValue("b"), NewRow gives the line "a";"b"; with a trailing
                        // separator.
                        _CSVFile.Write(string.Format("\"{0}\";", sValue));
                    }

                }
            }
            catch (Exception ex)
            {
                Tracer.LogException("ListExporter AddColValue", ex);                
            }
        }
        public void NewRow()
        {
            // The row counter advances on both paths, but only the Excel path uses it.
            _Row++;
            _Col = 1;
            if (!_bExcel)
            {
                if (_CSVFile != null)
                {
                    _CSVFile.Write("\r\n");
                    // Flushing after each row puts every completed line on disk before Close.
                    _CSVFile.Flush();
                }
            }
        }
    }
}
