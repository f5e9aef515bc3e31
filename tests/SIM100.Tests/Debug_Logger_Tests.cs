/*
 * Checks the static Debug_Logger through its shared Entries list: nul characters in messages
 * become spaces, the oldest entries are dropped once maxentries is passed, and dump adds to an
 * existing file rather than replacing it. Every test clears Entries first, because the list
 * outlives each test.
 */
using System.IO;
using System.Linq;
using SIM100_GUI;
using Xunit;

namespace SIM100.Tests
{
    public class Debug_Logger_Tests
    {
        [Fact]
        public void turns_nul_characters_into_spaces()
        {
            Debug_Logger.Entries.Clear();
            Debug_Logger.add("SIM1\0\0");
            // An Entry added directly is cleaned the same way as a string message.
            Debug_Logger.add(new Debug_Logger.Entry { Message = "00\0" });
            Assert.Equal(new[] { "SIM1  ", "00 " }, Debug_Logger.Entries.Select(e => e.Message));
        }

        [Fact]
        public void drops_the_oldest_entries_past_maxentries()
        {
            Debug_Logger.Entries.Clear();
            for (int i = 0; i < Debug_Logger.maxentries + 5; i++)
                Debug_Logger.add("entry " + i);
            // Trimming comes before each add, so one more than maxentries stays.
            Assert.Equal(Debug_Logger.maxentries + 1, Debug_Logger.Entries.Count);
            // maxentries + 5 adds leave maxentries + 1 entries, so four are dropped and "entry 4"
            // is the oldest left.
            Assert.Equal("entry 4", Debug_Logger.Entries[0].Message);
        }

        [Fact]
        public void dump_appends_to_the_file()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Debug_Logger.Entries.Clear();
            Debug_Logger.add("first", Debug_Logger.Entry.Severity.Warning);
            Debug_Logger.dump(path);
            // The second dump adds another line for the same single entry, so the file ends with
            // two lines.
            Debug_Logger.dump(path);
            var lines = File.ReadAllLines(path);
            File.Delete(path);
            Assert.Equal(2, lines.Length);
            Assert.All(lines, l => Assert.EndsWith("Severity: Warning, Message: first", l));
        }
    }
}
