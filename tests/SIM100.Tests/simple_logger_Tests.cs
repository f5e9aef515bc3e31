/*
 * Checks that simple_logger writes its columns with a decimal point even when the current culture
 * uses a comma. The logger is built from a file path, so the SaveFileDialog declared here is
 * needed only for its dialog constructor to compile and is never shown.
 */
using System.Globalization;
using System.IO;
using SIM100_GUI;
using Xunit;

namespace Microsoft.Win32
{
    /// <summary>
    /// What simple_logger's dialog constructor compiles against; the tests give the file name
    /// instead, so the dialog is never shown.
    /// </summary>
    class SaveFileDialog
    {
        public string Filter, DefaultExt, FileName;
        public bool RestoreDirectory;
        /// <summary>
        /// false is what a cancelled dialog returns.
        /// </summary>
        public bool? ShowDialog() { return false; }
    }
}

namespace SIM100.Tests
{
    public class simple_logger_Tests
    {
        [Fact]
        public void writes_fractions_with_a_point_whatever_the_culture()
        {
            var path = Path.GetTempFileName();
            var culture = CultureInfo.CurrentCulture;
            // German formatting uses a comma for fractions, so a culture-bound write would give
            // "12,5".
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var logger = new simple_logger(path);
                logger.set_column_names("Voltage (V)", "Temperature (C)");
                logger.write_header("Sample rate: 394 milliseconds");
                logger.write_row(12.5, 25.25);
                logger.close();
            }
            finally
            {
                // The culture is restored in finally, so a failing write cannot leave later code
                // running under de-DE.
                CultureInfo.CurrentCulture = culture;
            }
            var lines = File.ReadAllLines(path);
            File.Delete(path);
            // The header text comes before the column names, so only the last two lines are
            // checked; names and values are joined with ", ".
            Assert.Equal("Voltage (V), Temperature (C)", lines[lines.Length - 2]);
            Assert.Equal("12.5, 25.25", lines[lines.Length - 1]);
        }
    }
}
