// Part of the example host: reads a model from a plain text file, one element per line
// ("Element <name>"; '#' starts a comment), into the stand-in document.
using System.IO;
using Autodesk.Revit.DB;

internal static class ModelFile
{
    public static Document Read(string path)
    {
        var document = new Document { Title = Path.GetFileNameWithoutExtension(path) };
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Split('#')[0].Trim();
            if (line.Length == 0) continue;
            string[] parts = line.Split(' ', 2);
            if (parts[0] == "Element") document.Add(new Element { Name = parts.Length > 1 ? parts[1] : "" });
            else throw new InvalidDataException("Unknown line in " + path + ": " + raw);
        }
        return document;
    }
}
