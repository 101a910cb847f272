/*
 * Stand-in for EPiServer.Shell.Navigation of the Optimizely CMS host, which no registry serves.
 * It holds only the members the add-on uses: a menu provider is a class marked [MenuProvider]
 * that hands its menu items to the host, and the host shows each item at its URL.
 */
using Microsoft.AspNetCore.Http;

namespace EPiServer.Shell.Navigation;

[AttributeUsage(AttributeTargets.Class)]
public sealed class MenuProviderAttribute : Attribute
{
}

public interface IMenuProvider
{
    IEnumerable<MenuItem> GetMenuItems();
}

public class MenuItem
{
    public MenuItem(string text, string path, string url)
    {
        Text = text;
        Path = path;
        Url = url;
    }

    public string Text { get; }

    public string Path { get; }

    public string Url { get; }

    public Func<HttpContext, bool> IsAvailable { get; set; } = _ => true;

    public int SortIndex { get; set; }

    public string? AuthorizationPolicy { get; set; }
}

public class UrlMenuItem : MenuItem
{
    public UrlMenuItem(string text, string path, string url)
        : base(text, path, url)
    {
    }
}
