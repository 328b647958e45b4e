using System.Text.Json;

namespace Torvorix;

/// <summary>The services a connection can be made to, read from the catalog embedded in the program.</summary>
public sealed class Catalog
{
    public static Catalog Shared { get; } = Load();

    public List<string> Categories { get; init; } = [];
    /// <summary>Preset ids, in the order the picker shows them first.</summary>
    public List<string> Popular { get; init; } = [];
    public List<Preset> Presets { get; init; } = [];
    /// <summary>The page the engine shows in the browser when a sign-in ends.</summary>
    public string ResultPage { get; init; } = "";

    private static Catalog Load()
    {
        using var stream = typeof(Catalog).Assembly.GetManifestResourceStream("Catalog.json")!;
        return JsonSerializer.Deserialize<Catalog>(stream)!;
    }

    public static Preset? Find(string? id) => id == null ? null : Shared.Presets.FirstOrDefault(p => p.Id == id);
}

/// <summary>One service: the engine backend it uses and what is asked to set it up.</summary>
public sealed class Preset
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public string Category { get; init; } = "";
    public string Backend { get; init; } = "";
    /// <summary>Signs in through the browser rather than with typed details.</summary>
    public bool BrowserSignIn { get; init; }
    /// <summary>Whose sign-in page it is, as in "Sign in with Microsoft".</summary>
    public string SignInBrand { get; init; } = "";
    /// <summary>Options the preset pins, such as the S3 provider.</summary>
    public Dictionary<string, string> Fixed { get; init; } = new();
    /// <summary>Options set unless the user answers them.</summary>
    public Dictionary<string, string> AutoValues { get; init; } = new();
    public List<Option> Basic { get; init; } = [];
    public List<Option> Advanced { get; init; } = [];
    public Guide Guide { get; init; } = new();
}

/// <summary>One of the engine's options for a backend, as the form asks for it.</summary>
public sealed class Option
{
    public string Name { get; init; } = "";
    public string Label { get; init; } = "";
    public string Summary { get; init; } = "";
    public string Default { get; init; } = "";
    public string Placeholder { get; init; } = "";
    public bool Required { get; init; }
    /// <summary>Written even when the answer is the default.</summary>
    public bool Needed { get; init; }
    public bool IsPassword { get; init; }
    public bool IsBool { get; init; }
    /// <summary>Only one of the examples may be chosen.</summary>
    public bool Exclusive { get; init; }
    /// <summary>A region or endpoint: the examples are places to pick from.</summary>
    public bool Location { get; init; }
    public List<Example> Examples { get; init; } = [];
}

/// <summary>A value with what it is called, written "place — value" where the two differ.</summary>
public sealed class Example
{
    public string Value { get; init; } = "";
    public string Label { get; init; } = "";
    /// <summary>The label without the value after it.</summary>
    public string Place => Label.Split(" — ")[0];
}

/// <summary>How to set a service up: steps on its website, then the fields to fill in.</summary>
public sealed class Guide
{
    /// <summary>Shown a page at a time rather than beside the form.</summary>
    public bool Stepped { get; init; }
    public string Intro { get; init; } = "";
    public List<Example> Facts { get; init; } = [];
    public string HelpSlug { get; init; } = "";
    public List<GuideStep> Steps { get; init; } = [];

    /// <summary>The steps in pages: a new page starts where steps on the website give way to
    /// steps that fill a field.</summary>
    public List<List<GuideStep>> Pages()
    {
        var pages = new List<List<GuideStep>>();
        for (var i = 0; i < Steps.Count; i++)
        {
            if (i == 0 || (Steps[i - 1].Field == "" && Steps[i].Field != "")) pages.Add([]);
            pages[^1].Add(Steps[i]);
        }
        return pages;
    }
}

public sealed class GuideStep
{
    public string Text { get; init; } = "";
    /// <summary>The option the step fills in ("name" and "rootPath" for those boxes), or "" for a
    /// step on the website.</summary>
    public string Field { get; init; } = "";
    public string LinkUrl { get; init; } = "";
    public string LinkTitle { get; init; } = "";
}
