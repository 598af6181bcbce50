// Example host standing in for Revit: reads the add-in manifest, loads the assembly, calls
// OnStartup, prints the ribbon it made, and runs the command named on the command line against a
// model read from an input file. The licence server is the refusing stand-in on this machine.
//   dotnet run --project stubs/ExampleHost -- [CommandClassOrButton] [model.txt]
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Stubs.Servers;

internal static class Program
{
    private static int Main(string[] args)
    {
        string dir = AppContext.BaseDirectory;
        var manifest = XDocument.Load(Path.Combine(dir, "FenbeLio.addin")).Root.Element("AddIn");
        var assembly = Assembly.LoadFrom(Path.Combine(dir, manifest.Element("Assembly").Value));
        var app = (IExternalApplication)Activator.CreateInstance(assembly.GetType(manifest.Element("FullClassName").Value));

        var uiApp = new UIControlledApplication();
        Console.WriteLine("OnStartup: " + app.OnStartup(uiApp));
        foreach (var tab in uiApp.Tabs)
        {
            Console.WriteLine("Tab " + tab.Key);
            foreach (var panel in tab.Value)
            {
                Console.WriteLine("  Panel " + panel.Name);
                foreach (PushButton button in panel.Items)
                    Console.WriteLine("    Button \"" + button.ItemText.Replace("\n", " ") + "\" -> " + button.ClassName);
            }
        }
        if (args.Length == 0) return 0;

        var target = uiApp.Tabs.Values.SelectMany(p => p).SelectMany(p => p.Items).OfType<PushButton>()
            .FirstOrDefault(b => b.ClassName.EndsWith("." + args[0]) || b.Name == args[0]);
        if (target == null)
        {
            Console.WriteLine("No button runs " + args[0]);
            return 1;
        }
        var document = args.Length > 1 ? ModelFile.Read(args[1]) : new Document();
        if (Environment.GetEnvironmentVariable("BRASAVO_AUTH_URL") == null)
            Environment.SetEnvironmentVariable("BRASAVO_AUTH_URL", "http://127.0.0.1:5080/");
        using (new RefusingLicenseServer(new Uri(Environment.GetEnvironmentVariable("BRASAVO_AUTH_URL")).Port))
        {
            var type = assembly.GetType(target.ClassName);
            var command = (IExternalCommand)Activator.CreateInstance(type);
            var data = new ExternalCommandData { Application = new UIApplication(document) };
            string message = "";
            try
            {
                var result = command.Execute(data, ref message, new ElementSet());
                Console.WriteLine(target.ClassName + ": " + result + (string.IsNullOrEmpty(message) ? "" : " (" + message + ")"));
                return result == Result.Failed ? 1 : 0;
            }
            catch (FileNotFoundException ex) when (ex.FileName != null && ex.FileName.StartsWith("Presentation"))
            {
                // Execute also names WPF windows, which can't load off Windows: run the gate that
                // its first line calls, as Execute would, if it has one.
                var gate = FirstGateCall(type.GetMethod("Execute"));
                if (gate == null)
                {
                    // A command with no gate (Sobre, Suporte) only opens its window.
                    Console.WriteLine(target.ClassName + ": opens a window that can't show here");
                    return 0;
                }
                bool passed = (bool)gate.Invoke(null, new object[] { data.Application });
                Console.WriteLine(target.ClassName + ": " + gate.DeclaringType.Name + "." + gate.Name + " -> " + (passed ? "passed" : "refused"));
                return 0;
            }
        }
    }

    private static MethodInfo FirstGateCall(MethodInfo execute)
    {
        byte[] il;
        using (var pe = new System.Reflection.PortableExecutable.PEReader(File.OpenRead(execute.Module.Assembly.Location)))
        {
            var handle = (System.Reflection.Metadata.MethodDefinitionHandle)System.Reflection.Metadata.Ecma335.MetadataTokens.Handle(execute.MetadataToken);
            int rva = System.Reflection.Metadata.PEReaderExtensions.GetMetadataReader(pe).GetMethodDefinition(handle).RelativeVirtualAddress;
            il = System.Reflection.Metadata.PEReaderExtensions.GetMethodBody(pe, rva).GetILBytes();
        }
        for (int i = 0; i + 4 < il.Length; i++)
        {
            if (il[i] != 0x28) continue; // call
            try
            {
                if (execute.Module.ResolveMethod(BitConverter.ToInt32(il, i + 1)) is MethodInfo m && m.DeclaringType.Name == "AuthGate")
                    return m;
            }
            catch (Exception) { }
        }
        return null;
    }
}
