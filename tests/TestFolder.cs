/// <summary>A new temporary folder for one test.</summary>
static class TestFolder
{
    public static string Create()
    {
        var path = Path.Combine(Path.GetTempPath(), "angel-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path.Replace("\\", "/");
    }
}
