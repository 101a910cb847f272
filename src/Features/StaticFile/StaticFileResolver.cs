/*
 * Serves the add-on's user-interface files, which are compiled into its own assembly as manifest
 * resources. Resource names use dots where folders had separators. A requested path is therefore
 * turned into a dotted suffix under a base segment ("Static", "Static.soap" or "Static.rest"), and
 * progressively looser matches are tried until one resource is chosen. Separate helpers find
 * hashed bundle names by regex and map file extensions to MIME types. A file that is not found
 * yields an empty byte array or an empty string rather than an exception.
 */
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.FileProviders;

namespace Obnonia.ApiConnector.Optimizely.Features.StaticFile;

internal sealed class StaticFileResolver : IStaticFileResolver
{
    /// <summary>
    /// Wraps the same assembly, and only GetFileName uses it to list resource file names.
    /// </summary>
    private readonly EmbeddedFileProvider _fileProvider;
    private readonly Assembly? _assembly;

    public StaticFileResolver()
    {
        // GetAssembly is declared to return a nullable Assembly, hence the nullable field.
        _assembly = Assembly.GetAssembly(typeof(StaticFileResolver));
        _fileProvider = new EmbeddedFileProvider(_assembly);
    }

    public byte[] GetFileContent(string staticFileName)
    {
        return GetFileContentFromPath(staticFileName, "Static");
    }

    public byte[] GetSoapFileContent(string staticFileName)
    {
        return GetFileContentFromPath(staticFileName, "Static.soap");
    }

    public byte[] GetRestFileContent(string staticFileName)
    {
        return GetFileContentFromPath(staticFileName, "Static.rest");
    }

    private byte[] GetFileContentFromPath(string staticFileName, string basePath)
    {
        var resourceNames = _assembly.GetManifestResourceNames();
        // Turns folder separators into the dots used in resource names, for example "css/app.css"
        // becomes "css.app.css".
        var normalizedFileName = staticFileName.Replace("/", ".").Replace("\\", ".");

        // Special handling for index.html
        if (staticFileName.Equals("index.html", StringComparison.OrdinalIgnoreCase))
        {
            // Only the exact name "index.html" takes this path, and it matches the case-sensitive
            // suffix ".{basePath}.index.html". A nested "sub/index.html" goes through the general
            // lookup instead.
            var indexHtmlResource = resourceNames.FirstOrDefault(r =>
                r.EndsWith("." + basePath + ".index.html", StringComparison.Ordinal));
            
            if (!string.IsNullOrEmpty(indexHtmlResource))
            {
                return GetResourceBytes(indexHtmlResource);
            }
            return Array.Empty<byte>();
        }

        // With basePath "Static.soap" and the file "css/app.css", the suffix is
        // ".Static.soap.css.app.css". The leading dot keeps it from matching a longer segment
        // name.
        var resourcePath = "." + basePath + "." + normalizedFileName;

        // Try exact match first
        var exactMatch = resourceNames.FirstOrDefault(r =>
            r.EndsWith(resourcePath, StringComparison.Ordinal));

        if (!string.IsNullOrEmpty(exactMatch))
        {
            return GetResourceBytes(exactMatch);
        }

        // Try case-insensitive match
        var caseInsensitiveMatch = resourceNames.FirstOrDefault(r =>
            r.EndsWith(resourcePath, StringComparison.OrdinalIgnoreCase));

        if (!string.IsNullOrEmpty(caseInsensitiveMatch))
        {
            return GetResourceBytes(caseInsensitiveMatch);
        }

        // Fallback: search by filename in all directories
        var fileName = Path.GetFileName(staticFileName);
        var directory = Path.GetDirectoryName(staticFileName)?.Replace("\\", ".").Replace("/", ".");
        
        // The candidates are all resources containing the base segment whose name ends with
        // ".{fileName}". With basePath "Static" this also takes in resources under "Static.soap"
        // and "Static.rest", because they contain ".Static." too.
        var candidates = resourceNames
            .Where(r => r.Contains("." + basePath + ".") && r.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // A single candidate is returned even if its folder differs from the requested one.
        if (candidates.Count == 1)
        {
            return GetResourceBytes(candidates[0]);
        }

        // If multiple candidates, filter by directory
        if (candidates.Count > 1 && !string.IsNullOrEmpty(directory))
        {
            // Candidates are narrowed to those under ".{basePath}.{directory}.". If none match,
            // the earlier list is kept unchanged.
            var filteredCandidates = candidates
                .Where(r => r.Contains($".{basePath}.{directory}.", StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (filteredCandidates.Count == 1)
            {
                return GetResourceBytes(filteredCandidates[0]);
            }

            if (filteredCandidates.Count > 1)
            {
                candidates = filteredCandidates;
            }
        }

        // Last resort: try to match by filename pattern matching
        if (candidates.Count > 1)
        {
            // Each dotted part of the requested name must occur in the candidate, in order, after
            // the base segment. For "a/b.js" the parts are a, b and js. The search uses plain
            // substrings, so a part can also match inside a longer segment.
            var pathParts = normalizedFileName.Split('.', StringSplitOptions.RemoveEmptyEntries);
            foreach (var candidate in candidates)
            {
                var candidateLower = candidate.ToLowerInvariant();
                bool allPartsFound = true;
                int lastIndex = candidateLower.IndexOf("." + basePath.ToLowerInvariant() + ".", StringComparison.Ordinal);
                
                if (lastIndex != -1)
                {
                    foreach (var part in pathParts)
                    {
                        var partLower = part.ToLowerInvariant();
                        var nextIndex = candidateLower.IndexOf(partLower, lastIndex, StringComparison.Ordinal);
                        if (nextIndex == -1)
                        {
                            allPartsFound = false;
                            break;
                        }
                        // Moving the start past the matched part makes the next part's search
                        // begin after it, which enforces the order of the parts.
                        lastIndex = nextIndex + partLower.Length;
                    }

                    if (allPartsFound)
                    {
                        return GetResourceBytes(candidate);
                    }
                }
            }
        }

        // Final fallback: return first candidate if any
        if (candidates.Count > 0)
        {
            // If nothing matches more closely, the first candidate in manifest order is used.
            return GetResourceBytes(candidates[0]);
        }

        return Array.Empty<byte>();
    }

    private byte[] GetResourceBytes(string resourceName)
    {
        // GetManifestResourceStream gives null for an unknown name, and that case returns an empty
        // array.
        using (var stream = _assembly.GetManifestResourceStream(resourceName))
        {
            if (stream != null)
            {
                using (var memoryStream = new MemoryStream())
                {
                    stream.CopyTo(memoryStream);
                    return memoryStream.ToArray();
                }
            }
            return Array.Empty<byte>();
        }
    }

    public string GetReportingScriptFileName()
    {
        // The regex is matched against the provider's file names, and only the matched substring
        // is returned, not necessarily the whole name.
        return GetFileName("(reporting\\.)[a-z0-9]{1,10}(.js)$");
    }

    public string GetJavaScriptFileName()
    {
        return GetFileName("Static\\.index-[a-z0-9]+\\.js");
    }

    public string GetStyleSheetFileName()
    {
        return GetFileName("Static\\.index-[a-z0-9]+\\.css");
    }

    public string GetSoapJavaScriptFileName()
    {
        // Only the matched tail is returned, such as "index-abc1.js", without the base path
        // prefix. The first matching resource in manifest order wins.
        return GetFileNameWithBasePath("(index-[a-z0-9]+\\.js|app\\.[a-z0-9]+\\.js)$", "Static.soap");
    }

    public string GetSoapStyleSheetFileName()
    {
        return GetFileNameWithBasePath("(index-[a-z0-9]+\\.css|app\\.[a-z0-9]+\\.css)$", "Static.soap");
    }

    public string GetFileMimeType(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            return string.Empty;
        
        // The extension is lowercased, so ".JS" and ".js" both give application/javascript. An
        // unknown extension gives application/octet-stream.
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        return ext switch
        {
            ".js" => "application/javascript",
            ".css" => "text/css",
            ".map" => "application/json",
            ".html" => "text/html",
            ".json" => "application/json",
            ".txt" => "text/plain",
            ".png" => "image/png",
            ".jpg" => "image/jpeg",
            ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".svg" => "image/svg+xml",
            ".ico" => "image/x-icon",
            ".woff" => "font/woff",
            ".woff2" => "font/woff2",
            ".ttf" => "font/ttf",
            ".eot" => "application/vnd.ms-fontobject",
            _ => "application/octet-stream"
        };
    }

    private string GetFileName(string regexPattern)
    {
        // Only the root listing of the embedded provider is searched.
        var directoryContents = _fileProvider.GetDirectoryContents(string.Empty);
        var regex = new System.Text.RegularExpressions.Regex(regexPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        foreach (var file in directoryContents)
        {
            if (regex.IsMatch(file.Name))
            {
                // The first file in enumeration order whose name matches is used.
                return regex.Match(file.Name).Value;
            }
        }
        return string.Empty;
    }

    private string GetFileNameWithBasePath(string regexPattern, string basePath)
    {
        var resourceNames = _assembly.GetManifestResourceNames();
        var regex = new System.Text.RegularExpressions.Regex(regexPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        
        foreach (var resourceName in resourceNames.Where(r => r.Contains("." + basePath + ".")))
        {
            if (regex.IsMatch(resourceName))
            {
                return regex.Match(resourceName).Value;
            }
        }
        return string.Empty;
    }
}
