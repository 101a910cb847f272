/*
 * Registers one admin menu entry that links the CMS global menu path to the add-on's
 * administration page, with access governed by the add-on authorization policy.
 */
using EPiServer.Shell.Navigation;

using Microsoft.AspNetCore.Http;

using Obnonia.ApiConnector.Optimizely.Common;

namespace Obnonia.ApiConnector.Optimizely.Features.Configuration;

[MenuProvider]
public sealed class ApiConnectorAdminMenuProvider : IMenuProvider
{
    public IEnumerable<MenuItem> GetMenuItems()
    {
        UrlMenuItem apiConnect = new UrlMenuItem(
            "Obnonia Connect",
            "/global/cms/obnonia.apiconnector.optimizely",
            "/obnonia.apiconnector.optimizely/administration/")
        {
            IsAvailable = (HttpContext context) => true,
            SortIndex = 1001,
            AuthorizationPolicy = ApiConnectorUIConstants.AuthorizationPolicy
        };

        return new List<MenuItem>
        {
            apiConnect
        };
    }
}
