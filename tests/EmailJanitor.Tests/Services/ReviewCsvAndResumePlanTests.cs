/*
 * Checks the exact text of the CSV export, and the rules for which accounts, in what order, go
 * into resuming an interrupted scan queue.
 */
using EmailJanitor.Desktop.Services;

namespace EmailJanitor.Tests.Services;

public sealed class ReviewCsvAndResumePlanTests
{
    [Fact]
    public async Task ExportWritesHeaderAndQuotesCommasQuotesAndLineBreaks()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("ej-csv-").FullName, "review.csv");
        try
        {
            await ReviewCsvExporter.ExportAsync(
                path,
                new[]
                {
                    new ReviewCsvRow("Shop <deals@shop.example>", "Sale, today only", "", "Trash", "a@example.com", "INBOX"),
                    new ReviewCsvRow("Club", "The \"big\" match\nreport", ReviewCsvExporter.FormatDate(null), "Club", "a@example.com", "INBOX"),
                },
                CancellationToken.None);

            // Rows end with CRLF. A field holding a comma, quote or line break is quoted and its
            // inner quotes are doubled, while the bare \n inside the quotes is kept as it is. A
            // null date formats as an empty field.
            Assert.Equal(
                "Sender,Subject,Received,Destination or category,Account,Source folder\r\n" +
                "Shop <deals@shop.example>,\"Sale, today only\",,Trash,a@example.com,INBOX\r\n" +
                "Club,\"The \"\"big\"\" match\nreport\",,Club,a@example.com,INBOX\r\n",
                await File.ReadAllTextAsync(path));
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
        }
    }

    [Fact]
    public void ResumePlanKeepsQueueOrderAndDropsCompletedBlankAndRepeatedAccounts()
    {
        var plan = OrganizationScanResumePlan.Build(
            new[] { "a@example.com", " ", "B@example.com", "c@example.com", "b@example.com", "d@example.com" },
            new[] { " C@EXAMPLE.com" });

        // Matching trims and ignores case. The blank entry goes, c is dropped as completed, and
        // the later b is dropped as a repeat while the first spelling, B, is kept.
        Assert.Equal(new[] { "a@example.com", "B@example.com", "d@example.com" }, plan);
    }
}
