namespace Obnonia.ApiConnector.Optimizely.Features.StaticFile;

/// <summary>
/// Finds the user-interface files embedded in the add-on's assembly.
/// </summary>
public interface IStaticFileResolver
{
    byte[] GetFileContent(string staticFileName);

    byte[] GetSoapFileContent(string staticFileName);

    byte[] GetRestFileContent(string staticFileName);

    string GetStyleSheetFileName();

    string GetSoapJavaScriptFileName();

    string GetSoapStyleSheetFileName();

    string GetFileMimeType(string fileName);
}
