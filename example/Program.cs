/*
 * Example host: does the part of the Optimizely CMS site that loads the add-on. It registers,
 * uses and maps the add-on, signs a user in by cookie with a role, and lists the items of the
 * [MenuProvider] classes as the CMS menu would. It also maps the licence-server stand-in of
 * stubs/, which the LicenseServerUrl setting points at.
 */
using System.Net;
using System.Security.Claims;
using EPiServer.Shell.Navigation;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Obnonia.ApiConnector.Optimizely.Features.Configuration;
using Stubs;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie();
builder.Services.AddControllersWithViews();
builder.Services.AddApiConnectorManager(options =>
{
    options.ConnectionString = builder.Configuration.GetConnectionString("ApiConnector");
    options.LicenseServerUrl = builder.Configuration["ApiConnector:LicenseServerUrl"];
});

var app = builder.Build();
app.UseAuthentication();
app.UseAuthorization();
app.UseApiConnectorManager();
app.MapControllers();
app.MapApiConnectorManager();
app.MapRefusingLicenseServer("/license-server");

// Signs the named user in, with the CmsAdmins role unless another role is named.
app.MapGet("/login", async (HttpContext context, string user, string? role) =>
{
    var identity = new ClaimsIdentity([new Claim(ClaimTypes.Name, user), new Claim(ClaimTypes.Role, role ?? "CmsAdmins")], CookieAuthenticationDefaults.AuthenticationScheme);
    await context.SignInAsync(new ClaimsPrincipal(identity));
    return Results.Redirect("/");
});

// Lists the menu items that the signed-in user may open.
app.MapGet("/", async (HttpContext context, IAuthorizationService authorization) =>
{
    var items = AppDomain.CurrentDomain.GetAssemblies()
        .SelectMany(assembly => assembly.GetTypes())
        .Where(type => type.IsDefined(typeof(MenuProviderAttribute), false))
        .SelectMany(type => ((IMenuProvider)Activator.CreateInstance(type)!).GetMenuItems())
        .OrderBy(item => item.SortIndex);
    var links = new List<string>();
    foreach (var item in items)
    {
        if (item.IsAvailable(context)
            && (item.AuthorizationPolicy == null || (await authorization.AuthorizeAsync(context.User, item.AuthorizationPolicy)).Succeeded))
        {
            links.Add($"<li><a href=\"{WebUtility.HtmlEncode(item.Url)}\">{WebUtility.HtmlEncode(item.Text)}</a></li>");
        }
    }

    return Results.Content($"<h1>Menu</h1><ul>{string.Concat(links)}</ul>", "text/html");
});

app.Run();

public partial class Program;
