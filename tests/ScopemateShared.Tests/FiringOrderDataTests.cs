/*
 * Checks three kinds of firing-order data: the history of applied and sent orders, word search
 * over the embedded vehicle catalogue, and custom entries that one BannerController saves and
 * another reads back. Each test instance points FiringOrderService at its own temporary folder and
 * deletes that folder afterwards.
 */
using ScopemateShared.Models;
using Xunit;

namespace ScopemateShared.Tests;

public sealed class FiringOrderDataTests : IDisposable
{
    /// <summary>
    /// A new GUID for each instance keeps each test's files apart from those of other runs.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "firing-" + Guid.NewGuid().ToString("N"));

    public FiringOrderDataTests() => FiringOrderService.Folder = _folder;

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task History_RecordsEachApplyAndSend_WithTime()
    {
        Assert.Empty(await FiringOrderService.LoadHistoryAsync());
        DateTime before = DateTime.UtcNow;
        await FiringOrderService.ApplyFiringOrderAsync("1-3-4-2");
        await FiringOrderService.SendFiringOrderAsync("1,3,4,2");
        await FiringOrderService.SendFiringOrderAsync("1-5-3-6-2-4");
        await FiringOrderService.ApplyFiringOrderAsync(" ");
        DateTime after = DateTime.UtcNow;

        List<FiringOrderUse> uses = (await FiringOrderService.LoadHistoryAsync()).ToList();
        // Both separators store the same order, and a blank text records nothing.
        Assert.Equal(new[] { "1-3-4-2", "1-3-4-2", "1-5-3-6-2-4" }, uses.Select(u => u.FiringOrder));
        // The before and after times bracket every write, and each stored timestamp is converted
        // to UTC before the range check.
        Assert.All(uses, u => Assert.InRange(u.TimestampUtc.ToUniversalTime(), before, after));
    }

    [Fact]
    public void CatalogueSearch_MatchesEveryWordIgnoringCase()
    {
        VehicleSearchClient client = new VehicleSearchClient();
        FiringOrderEntry honda = Assert.Single(client.Search("honda k20"));
        Assert.Equal("1-3-4-2", honda.FiringOrder);
        // These counts depend on the rows in the shipped vehicles.csv.
        Assert.Equal(3, client.Search("FORD 5.0").Count());
        Assert.Empty(client.Search("honda v8"));
        Assert.Empty(client.Search(""));
    }

    [Fact]
    public void CustomEntries_AddSaveReloadSearchClear()
    {
        // The editor saves first; the second controller is created and initialised only
        // afterwards, so it can only see the entry through what was saved.
        BannerController editor = new BannerController();
        editor.InitializeController();
        editor.AddRow();
        FiringOrderEntry row = Assert.Single(editor.GetItems());
        row.SearchedText = "Race Engine V8";
        row.FiringOrder = "1-8-7-3-6-5-4-2";
        editor.SaveItems(editor.GetItems());

        // Another controller (the search box's) sees what the editor saved.
        BannerController search = new BannerController();
        search.InitializeController();
        Assert.Equal("1-8-7-3-6-5-4-2", Assert.Single(search.SearchCustomItems("race")).FiringOrder);
        Assert.Empty(search.SearchCustomItems("honda"));

        // items is fetched before clearing, and the test expects that same list to be empty
        // afterwards, so the clear must empty the list GetItems returned rather than swap in a new
        // one.
        var items = editor.GetItems();
        editor.ClearCustomItems();
        Assert.Empty(items);
        Assert.Empty(search.SearchCustomItems("race"));
    }
}
