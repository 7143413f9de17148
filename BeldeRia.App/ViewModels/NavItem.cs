namespace BeldeRia.App.ViewModels;

/// <summary>One menu entry in the sidebar.</summary>
public sealed class NavItem
{
    public required string Key { get; init; }
    public required string Title { get; init; }
    public required string Glyph { get; init; }
    /// <summary>
    /// This is a factory rather than a built object, so the page isn't constructed until something
    /// calls it.
    /// </summary>
    public required Func<object> Create { get; init; }
}

/// <summary>Sent when modules are turned on or off.</summary>
public sealed record ModulesChangedMessage;
