using EmailJanitor.Abstractions;
using EmailJanitor.Imap;

namespace EmailJanitor.Tests.ViewModels;

public sealed class ClassifierHelperTests
{
    [Theory]
    [InlineData("auto-confirm@amazon.com", "Amazon")]
    [InlineData("Orders <ship@email.Amazon.co.uk>", "Amazon")]
    [InlineData("friend@gmail.com", "")]
    [InlineData("someone@amazon.com.example", "")]
    [InlineData("not an address", "")]
    public void CompanyNameComesFromTheAddressDomainOrItsParents(string address, string expected)
    {
        Assert.Equal(expected, KnownCompanySenderLookup.TryGetCompanyName(address));
    }

    [Fact]
    public void ExplanationNamesTheContentRuleAndIsEmptyForAPlainSuggestion()
    {
        var plain = new OrganizationCandidate { ProposedFolder = ProFolder.Updates, ClassificationStep = 3 };
        var ruled = plain with
        {
            WasContentRuleApplied = true,
            ContentRuleMatch = "invoice",
            ContentRuleDestinationName = "Accounts"
        };

        Assert.Equal(string.Empty, OrganizationCounterfactualExplainer.Explain(plain, false, true));
        Assert.Contains("\"invoice\" chose Accounts", OrganizationCounterfactualExplainer.Explain(ruled, false, false));
    }
}
