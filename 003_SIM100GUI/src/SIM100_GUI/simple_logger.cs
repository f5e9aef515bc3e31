/*
 * Writes a comma-separated log file in which lines starting with ';' are comments: a "; Logger"
 * line, a header block with a start time, one line of column names, then one line per row. One
 * constructor asks the user for a path through a save dialog and reports a cancel through its out
 * parameter. The other constructor writes straight to the given file name. set_column_names must
 * be called before write_header or the numeric write_row overloads, since those read
 * logging_column_names. close ends the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SIM100_GUI
{
    class simple_logger
    {
        string logging_filename { get; set; }
        string[] logging_column_names { get; set; }
        StreamWriter f;

        public simple_logger(out bool pressed_cancel, string fileheader = "")
        {
            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
            saveFileDialog.Filter = "csv files (*.csv)|*.csv|All files (*.*)|*.*";
            saveFileDialog.RestoreDirectory = true;
            saveFileDialog.DefaultExt = "csv";
            // The default name is the current time in the current culture's format, with '/', ':'
            // and ' ' replaced so it is valid as a file name, followed by "_", fileheader and
            // "_log.csv".
            saveFileDialog.FileName = DateTime.Now.ToString().Replace('/', '-').Replace(':', '-').Replace(' ', '_')
                 + "_" + fileheader + "_log.csv";

            // ShowDialog returns bool?, so both false and null count as a cancel. In that case f
            // stays null, which close allows for.
            if (saveFileDialog.ShowDialog() != true)
            {
                pressed_cancel = true;
                return;
            }
            pressed_cancel = false;
            logging_filename = saveFileDialog.FileName;

            f = new StreamWriter(logging_filename, false);
            f.WriteLine("; Logger");
            // This sets AutoFlush only after the first line is written, and only for the dialog
            // path. The file-name constructor leaves rows buffered until close.
            f.AutoFlush = true;
        }

        public simple_logger(string filename)
        {
            logging_filename = filename;
            f = new StreamWriter(logging_filename, false);
            f.WriteLine("; Logger");
        }

        /// <summary>
        /// Sets the column names based on the args
        /// </summary>
        /// <param name="names">A params list of strings, the logging column names</param>
        public void set_column_names(params string[] names)
        {
            // The names are copied, so later changes to the caller's array do not change the
            // header or the row-count checks.
            logging_column_names = new string[names.Length];
            Array.Copy(names, logging_column_names, names.Length);
        }

        public void write_header(params string[] strings)
        {
            f.WriteLine(";" + new string('=', 50));
            strings.ToList().ForEach(s => f.WriteLine("; " + s));
            f.WriteLine("; Started time: " + DateTime.Now.ToString());
            f.WriteLine(";" + new string('=', 50));
            string str = string.Empty;
            foreach (var i in logging_column_names)
            {
                str += i + ", ";
            }
            // This drops the trailing ", ". With zero column names str is empty and Remove throws.
            // If set_column_names was never called, the foreach throws first.
            str = str.Remove(str.Length - 2);
            f.WriteLine(str);
        }

        public void write_row(params string[] str)
        {
            // No count check is made here, so a row of any width can be written.
            f.WriteLine(string.Join(", ", str));
        }

        public void write_row(params double[] data)
        {
            // Each value must match one column. For example, three columns and two values throws.
            if (data.Length != logging_column_names.Length)
            {
                throw new Exception("Incorrect number of data points given, expected " + logging_column_names.Length +
                    " but got " + data.Length);
            }

            // Written with a decimal point in every culture, so no decimal comma adds a column.
            f.WriteLine(string.Join(", ", data.Select(d => d.ToString(CultureInfo.InvariantCulture))));
        }

        public void write_row(params int[] data)
        {
            if (data.Length != logging_column_names.Length)
            {
                throw new Exception("Incorrect number of data points given, expected " + logging_column_names.Length +
                    " but got " + data.Length);
            }
            f.WriteLine(string.Join(", ", data));
        }

        public void close()
        {
            // A logger whose dialog was cancelled has no file to close.
            f?.Close();
        }
    }


}
