namespace BrireZa.Tests;

/// <summary>A fresh folder under the system temp folder, deleted after the test.</summary>
public sealed class TempFolder : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("brireza-").FullName;
    public string this[string name] => Path.Combine(Root, name);
    public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
}
