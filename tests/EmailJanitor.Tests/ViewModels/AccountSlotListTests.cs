/*
 * Tests the account slot list, where the user types addresses and app passwords into slots.
 * AddMore moves valid slots into a list, and ConnectAllAsync then tries each entry through a
 * callback. The tests check per-slot validation errors, the account limit, password clearing after
 * connecting or removing, and the provider key taken from an address domain.
 */
using EmailJanitor.Desktop.ViewModels;

namespace EmailJanitor.Tests.ViewModels;

public sealed class AccountSlotListTests
{
    [Fact]
    public void AddMoreMovesFilledSlotsToTheListAndEmptiesThem()
    {
        var list = new AccountSlotList();
        Fill(list.Slots[0], "anna@gmail.com", "pw-1");
        Fill(list.Slots[1], "ben@yahoo.com", "pw-2");

        var result = list.AddMore();

        // The result pairs the count moved to the list with the count kept back as invalid: here
        // two and none.
        Assert.Equal(new AccountSlotAddResult(2, 0), result);
        Assert.Equal(["anna@gmail.com", "ben@yahoo.com"], list.Accounts.Select(entry => entry.EmailAddress));
        Assert.Equal("pw-2", list.Accounts[1].AppPassword);
        // Moved slots are emptied for new input.
        Assert.All(list.Slots, slot => Assert.True(slot.IsBlank));
    }

    [Theory]
    [InlineData("not-an-address", "pw", "valid email")]
    [InlineData("carl@outlook.com", "pw", "Only Gmail and Yahoo")]
    [InlineData("carl@gmail.com", "", "App password required")]
    public void AddMoreKeepsAnInvalidSlotWithItsError(string address, string password, string error)
    {
        var list = new AccountSlotList();
        Fill(list.Slots[0], address, password);

        var result = list.AddMore();

        // The invalid slot stays in place, keeping its error and failed status, instead of being
        // moved.
        Assert.Equal(new AccountSlotAddResult(0, 1), result);
        Assert.Empty(list.Accounts);
        Assert.Contains(error, list.Slots[0].ErrorText);
        Assert.Equal(AccountSlotStatusKind.Failed, list.Slots[0].Status);
    }

    [Fact]
    public async Task ConnectAllStopsAtTheLimitAndClearsEveryPassword()
    {
        // A limit of one lets the first entry connect and leaves the second skipped and counted as
        // not attempted, without the callback being called for it.
        var list = new AccountSlotList { MaximumAccounts = 1 };
        Fill(list.Slots[0], "anna@gmail.com", "pw-1");
        Fill(list.Slots[1], "ben@yahoo.com", "pw-2");
        var attempted = new List<string>();

        var summary = await list.ConnectAllAsync(
            (entry, _) =>
            {
                attempted.Add(entry.EmailAddress);
                return Task.FromResult(AccountSlotConnectResult.Success());
            },
            CancellationToken.None);

        Assert.Equal(["anna@gmail.com"], attempted);
        Assert.Equal((1, 1, "anna@gmail.com"), (summary.Connected, summary.NotAttempted, summary.LastConnectedEmail));
        Assert.True(list.Slots[0].IsSaved);
        Assert.Equal(AccountSlotStatusKind.Skipped, list.Slots[1].Status);
        // Passwords are cleared on every entry, the skipped one included, not only on those that
        // connected.
        Assert.All(list.AllEntries, entry => Assert.Equal(string.Empty, entry.AppPassword));
    }

    [Fact]
    public void RemoveDropsAListEntryAndClearsASlot()
    {
        var list = new AccountSlotList();
        Fill(list.Slots[0], "anna@gmail.com", "pw-1");
        list.AddMore();
        var listed = list.Accounts[0];
        Fill(list.Slots[2], "ben@yahoo.com", "pw-2");

        list.Remove(listed);
        list.Remove(list.Slots[2]);

        Assert.Empty(list.Accounts);
        // Removing a listed entry also clears the password on the removed object.
        Assert.Equal(string.Empty, listed.AppPassword);
        Assert.True(list.Slots[2].IsBlank);
        Assert.False(list.HasAnythingToConnect);
    }

    [Theory]
    [InlineData("anna@gmail.com", "gmail")]
    [InlineData(" Anna@GoogleMail.com ", "gmail")]
    [InlineData("ben@yahoo.com", "yahoo")]
    [InlineData("carl@outlook.com", null)]
    [InlineData("gmail.com", null)]
    public void ProviderKeyFollowsTheAddressDomain(string address, string? expected)
    {
        // Addresses are trimmed and compared without case, and the alternate domain in row two
        // maps to the same key. Text without an at sign gives null.
        Assert.Equal(expected, ReleaseEmailProviders.GetProviderKey(address));
    }

    private static void Fill(PendingConnectionAccount slot, string address, string password)
    {
        slot.EmailAddress = address;
        slot.AppPassword = password;
    }
}
