/*
 * Writes one record twice through CsvWriter into a string and reads it back with a CsvReader built
 * on the same CsvFile. It checks that a value containing the file's own separator, embedded quotes
 * or a line break comes back unchanged. It also checks that reading past the last record returns
 * 0.
 */
using System.IO;
using Quatetec.Csv;
using Xunit;

namespace Security.Tests
{
    public class CsvTests
    {
        [Fact]
        public void RoundTripKeepsSeparatorQuotesAndLineBreaksInsideValues()
        {
            var file = new CsvFile();
            // The second value embeds file.Comma, so the writer has to quote it instead of
            // splitting it into two fields.
            var values = new[] { "plain", "a" + file.Comma + "b", "say \"hi\"", "line1\nline2" };
            var record = new CsvRecord(values.Length);
            for (int i = 0; i < values.Length; i++)
                record[i] = values[i];

            var sw = new StringWriter();
            var writer = new CsvWriter(file, sw);
            writer.WriteRecord(record);
            writer.WriteRecord(record);
            writer.Flush();

            var reader = new CsvReader(file, new StringReader(sw.ToString()));
            for (int n = 0; n < 2; n++)
            {
                var back = new CsvRecord(values.Length);
                Assert.Equal(values.Length, reader.ReadRecord(back));
                for (int i = 0; i < values.Length; i++)
                    Assert.Equal(values[i], back[i]);
            }
            // A third read finds no input left and reports this by returning 0 fields instead of a
            // field count.
            Assert.Equal(0, reader.ReadRecord(new CsvRecord(values.Length)));
        }
    }
}
