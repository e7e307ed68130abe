/*
 * Drives the learning engine through its file: one engine learns a user's correction, and a new
 * engine on the same path is asked for suggestions, so what was learned must have been written to
 * disk. A second test learns from three senders that share no company label. It then checks that a
 * fourth sender with a blank label gets no suggestion.
 */
using EmailJanitor.Abstractions;
using EmailJanitor.Desktop.Services;

namespace EmailJanitor.Tests.Services;

public sealed class OrganizationLearningEngineTests
{
    [Fact]
    public async Task LearnedCorrectionIsSuggestedForALikeMessageOfTheSameSender()
    {
        const string account = "alice@example.com";
        var folder = Directory.CreateTempSubdirectory("ej-learning-").FullName;
        try
        {
            var path = Path.Combine(folder, "learning.dat");
            // This message and the later like message differ only in the number in the subject and
            // in the date.
            var corrected = Message("Your invoice 1041 is ready", new DateTimeOffset(2025, 2, 1, 8, 0, 0, TimeSpan.Zero));
            var destination = OrganizationSenderMemory.CreateSystemFolder(account, corrected.SenderAddress, corrected.Subject, ProFolder.Bills);
            await new OrganizationLearningEngine(path).LearnCorrectionAsync(account, corrected, destination, CancellationToken.None);

            var like = Message("Your invoice 1187 is ready", new DateTimeOffset(2025, 3, 1, 8, 0, 0, TimeSpan.Zero));
            // This message has the same subject and date as the like message but another sender.
            // The single suggestion expected therefore shows that the sender is part of the match.
            var other = like with { CandidateId = Guid.NewGuid(), SenderAddress = "someone@elsewhere.example" };
            var suggestions = await new OrganizationLearningEngine(path).SuggestAsync(account, new[] { like, other }, CancellationToken.None);

            var suggestion = Assert.Single(suggestions);
            Assert.Equal(like.CandidateId, suggestion.Key);
            Assert.Equal("system:Bills", suggestion.Value.Destination?.DestinationIdentity);
            // Only a lower bound is fixed, so the exact confidence may change without breaking
            // this test.
            Assert.True(suggestion.Value.Confidence >= 0.85);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public async Task BlankCompanyLabelsDoNotPoolUnrelatedCompanies()
    {
        const string account = "alice@example.com";
        var folder = Directory.CreateTempSubdirectory("ej-learning-").FullName;
        try
        {
            var engine = new OrganizationLearningEngine(Path.Combine(folder, "learning.dat"));
            foreach (var company in new[] { "one", "two", "three" })
            {
                // All three senders get an empty label. If blank labels grouped messages, these
                // three corrections would pool into one company.
                var corrected = Message("Your invoice 1041 is ready", new DateTimeOffset(2025, 2, 1, 8, 0, 0, TimeSpan.Zero)) with { SenderAddress = $"billing@{company}.example", CompanyLabel = "" };
                await engine.LearnCorrectionAsync(account, corrected, OrganizationSenderMemory.CreateSystemFolder(account, corrected.SenderAddress, corrected.Subject, ProFolder.Bills), CancellationToken.None);
            }

            // A whitespace label must count as blank too, so this fourth sender, with the same
            // subject, gets no suggestion.
            var unrelated = Message("Your invoice 1041 is ready", new DateTimeOffset(2025, 3, 1, 8, 0, 0, TimeSpan.Zero)) with { SenderAddress = "billing@four.example", CompanyLabel = " " };
            Assert.Empty(await engine.SuggestAsync(account, new[] { unrelated }, CancellationToken.None));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>
    /// Proposes Updates, so the learned Bills destination differs from the message's own proposal.
    /// </summary>
    private static OrganizationCandidate Message(string subject, DateTimeOffset receivedAt) => new()
    {
        CandidateId = Guid.NewGuid(),
        AccountId = "alice@example.com",
        FolderFullName = "INBOX",
        SenderAddress = "billing@power.example",
        Subject = subject,
        ReceivedAt = receivedAt,
        ProposedFolder = ProFolder.Updates,
    };
}
