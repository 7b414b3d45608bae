/*
 * Reads the changelog text embedded as a resource in the running assembly and returns all of it as
 * one string.
 */
using System.Reflection;

namespace Prism.Data.Changelog;

public static class Changelog {
    public static string GetChangelog() {
        using var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("Prism.Data.Changelog.Changelog.txt");
        using var reader = new System.IO.StreamReader(resource);
        return reader.ReadToEnd();
    }
}
