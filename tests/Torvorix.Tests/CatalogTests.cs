using Xunit;

namespace Torvorix.Tests;

public class CatalogTests
{
    [Fact]
    public async Task EveryPresetNamesOnlyWhatTheEngineTakes()
    {
        await Setup.Engine();
        var providers = (await Engine.Call("config/providers", new { })).GetProperty("providers").EnumerateArray()
            .ToDictionary(p => p.GetProperty("Name").GetString()!,
                p => p.GetProperty("Options").EnumerateArray().Select(o => o.GetProperty("Name").GetString()!).ToHashSet());

        Assert.NotEmpty(Catalog.Shared.Presets);
        foreach (var preset in Catalog.Shared.Presets)
        {
            Assert.True(providers.TryGetValue(preset.Backend, out var options), $"{preset.Id}: no backend {preset.Backend}");
            var named = preset.Basic.Concat(preset.Advanced).Select(o => o.Name).Concat(preset.Fixed.Keys).Concat(preset.AutoValues.Keys);
            Assert.All(named, name => Assert.True(options!.Contains(name), $"{preset.Id}: {preset.Backend} has no option {name}"));
            Assert.Contains(preset.Category, Catalog.Shared.Categories);
        }
        Assert.All(Catalog.Shared.Popular, id => Assert.NotNull(Catalog.Find(id)));
    }

    [Fact]
    public void FindsPresetsAndSplitsGuidesIntoPages()
    {
        Assert.Equal("Amazon S3", Catalog.Find("s3")?.Title);
        Assert.Null(Catalog.Find("no-such-service"));
        Assert.Null(Catalog.Find(null));

        // The stepped guide: the website's steps on one page, the fields to fill on the next.
        var pages = Catalog.Find("s3")!.Guide.Pages();
        Assert.Equal(2, pages.Count);
        Assert.All(pages[0], step => Assert.Equal("", step.Field));
        Assert.All(pages[1], step => Assert.NotEqual("", step.Field));
        Assert.Equal(Catalog.Find("s3")!.Guide.Steps, pages.SelectMany(p => p));

        // Only a website step followed by a field step starts a page.
        var guide = new Guide { Steps = [new() { Text = "w1" }, new() { Text = "f1", Field = "a" }, new() { Text = "w2" }, new() { Text = "f2", Field = "b" }] };
        Assert.Equal([["w1"], ["f1", "w2"], ["f2"]], guide.Pages().Select(p => p.Select(s => s.Text).ToArray()));
    }
}
