/*
 * Keeps an in-memory log in static fields shared by the whole program; SIM.initilize writes its
 * connection steps here. Old entries are removed from the front, NUL characters in messages become
 * spaces, and dump appends the formatted lines to a file.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SIM100_GUI
{
    public class Debug_Logger
    {

        public static int maxentries = 75;

        public class Entry
        {
            public enum Severity : int { Log, Warning, Critical };
            public Severity severity;
            public string Message;
            public DateTime created;
        }
        public static List<Entry> Entries = new List<Entry>();

        public static void add(Entry entry)
        {
            // Trimming runs before the add while Count exceeds maxentries, so the list can reach
            // maxentries + 1: with 76 entries one is removed, then the add makes 76 again.
            while (Entries.Count > maxentries) { Entries.RemoveAt(0); }
            // The caller's created time and severity are kept; a null Message throws here.
            entry.Message = entry.Message.Replace('\0', ' ');
            Entries.Add(entry);
        }

        public static void add(string message, Entry.Severity severity = Entry.Severity.Log, DateTime? created = null)
        {
            while (Entries.Count > maxentries) { Entries.RemoveAt(0); }
            Entry entry = new Entry();
            entry.Message = message.Replace('\0', ' ');
            // Without a created time, the entry gets the current local time.
            entry.created = created.HasValue ? created.Value : DateTime.Now;
            entry.severity = severity;
            Entries.Add(entry);
        }

        public static List<string> to_string() { return Entries.Select(e => { return $"Created: {e.created}, Severity: {e.severity}, Message: {e.Message}"; }).ToList(); }

        public static void dump(string filepath)
        {
            // Check if file exists with its full path    
            if (!System.IO.File.Exists(filepath)) { System.IO.File.Create(filepath).Dispose(); }
            //Dont overwrite
            System.IO.File.AppendAllLines(filepath, to_string());
        }
    }
}
