/*
 * Builds an error dialog that shows a given message in one text box and, in a second, a diagnostic
 * trace made of caller info and stack trace, any exception text, and the debug log. The four
 * constructors differ only in which exception form they accept, and the dispatcher form also adds
 * version and build text. The copy button puts the title and both text boxes on the clipboard
 * between banner lines.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using System.IO;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace SIM100_GUI
{
    /// <summary>
    /// Interaction logic for Error_Window.xaml
    /// </summary>
    public partial class Error_Window : Window
    {
        /// <summary>
        /// Builds the connection-failure message around the given port name, which appears twice:
        /// once in the failure sentence and once in the request to check the selected port.
        /// </summary>
        public static string failtoconnect_string(string ftdiname) { return "Could not connect to module on FTDI port \"" + ftdiname + "\". Verify the module is connected to the SCD (Serial Can Dongle), the SCD is connected to an FTDI interface, and the FTDI interface is connected to a PC. The LED's on both the module and SCD should be blinking.\nAlso verify the selected FTDI port \"" + ftdiname + "\" is correct. If not, FTDI selection can be done through the \"File -> Settings\" window."; }
        /// <summary>
        /// The caller attributes are filled in by the compiler, so a call from a constructor with
        /// no arguments records the constructor itself, this file's path and the calling line. The
        /// full stack trace after the separator shows how the dialog was reached.
        /// </summary>
        public static string TraceMessage([CallerMemberName] string callingMethod = "", [CallerFilePath] string callingFilePath = "",[CallerLineNumber] int callingFileLineNumber = 0)
        {
            return $"Message: {callingMethod} in {callingFilePath} at {callingFileLineNumber}.\n\n=========\n\n{System.Environment.StackTrace}";
        }
        /// <summary>
        /// Form without an exception: the trace box gets the caller info followed by the debug log.
        /// </summary>
        public Error_Window(string error_msg, string title = "Error") : base()
        {
            InitializeComponent();
            Label_Title.Content = title;

            //Main dialog
            Textbox_Main.AppendText(error_msg);
            Textbox_Main.Margin = new Thickness(0);

            //Trace Message
            Textbox_Trace.AppendText(TraceMessage());

            //Debug Logger
            Textbox_Trace.AppendText("\n--- Log ---\n");
            // Whatever Debug_Logger.to_string() returns is joined with newlines under the log
            // header.
            Textbox_Trace.AppendText(String.Join("\n",Debug_Logger.to_string()));

            //Format textbox
            Textbox_Trace.Margin = new Thickness(0);
        }
        /// <summary>
        /// When E is given, its ToString text goes after a separator between the caller info and
        /// the log; null adds nothing.
        /// </summary>
        public Error_Window(string error_msg, string title = "Error", Exception E = null) : base()
        {
            InitializeComponent();
            Label_Title.Content = title;

            //Main dialog
            Textbox_Main.AppendText(error_msg);
            Textbox_Main.Margin = new Thickness(0);

            //Trace Message
            Textbox_Trace.AppendText(TraceMessage());

            //Trace Message
            Textbox_Trace.AppendText(E == null ? String.Empty : $"\n------\n{E.ToString()}");

            //Debug Logger
            Textbox_Trace.AppendText("\n--- Log ---\n");
            Textbox_Trace.AppendText(String.Join("\n", Debug_Logger.to_string()));

            //Format textbox
            Textbox_Trace.Margin = new Thickness(0);
        }
        /// <summary>
        /// For AppDomain unhandled-exception arguments, ExceptionObject is typed as object, so its
        /// own ToString is used.
        /// </summary>
        public Error_Window(string error_msg, string title = "Error", UnhandledExceptionEventArgs E = null) : base()
        {
            InitializeComponent();
            Label_Title.Content = title;

            //Main dialog
            Textbox_Main.AppendText(error_msg);
            Textbox_Main.Margin = new Thickness(0);

            //Trace Message
            Textbox_Trace.AppendText(TraceMessage());

            //Trace Message
            Textbox_Trace.AppendText(E == null ? String.Empty : $"\n------\n{E.ExceptionObject.ToString()}");

            //Debug Logger
            Textbox_Trace.AppendText("\n--- Log ---\n");
            Textbox_Trace.AppendText(String.Join("\n", Debug_Logger.to_string()));

            //Format textbox
            Textbox_Trace.Margin = new Thickness(0);
        }
        /// <summary>
        /// Dispatcher form; the only one that appends the version and build text from About, on its
        /// own line, to the main message.
        /// </summary>
        public Error_Window(string error_msg, string title = "Error", DispatcherUnhandledExceptionEventArgs E = null) : base()
        {
            InitializeComponent();
            Label_Title.Content = title;

            //Main dialog
            Textbox_Main.AppendText(error_msg);
            Textbox_Main.AppendText("\n" + About.STR_VersionandCompiled() + "\n");
            Textbox_Main.Margin = new Thickness(0);

            //Trace Message
            Textbox_Trace.AppendText(TraceMessage());

            //Trace Message
            Textbox_Trace.AppendText(E == null ? String.Empty : $"\n------\n{E.Exception.ToString()}");

            //Debug Logger
            Textbox_Trace.AppendText("\n--- Log ---\n");
            Textbox_Trace.AppendText(String.Join("\n", Debug_Logger.to_string()));

            //Format textbox
            Textbox_Trace.Margin = new Thickness(0);
        }
        #region Events

        private void BTTN_Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Label_Title?.Content is concatenated as text, so null content adds nothing before its
        /// newline.
        /// </summary>
        private void BTTN_Copytoclipboard_Click(object sender, RoutedEventArgs e)
        {
            // TextRange over the whole document also picks up the trailing paragraph break.
            Clipboard.SetText(String.Empty +
                "============= Start =============\n" +
                Label_Title?.Content + "\n" +
                "============= Main =============\n" +
                new System.Windows.Documents.TextRange(Textbox_Main.Document.ContentStart, Textbox_Main.Document.ContentEnd).Text + "\n" +
                "============= Trace =============\n" +
                new System.Windows.Documents.TextRange(Textbox_Trace.Document.ContentStart, Textbox_Trace.Document.ContentEnd).Text + "\n" +
                "============= End =============\n"
                );
        }
        #endregion
    }
}
