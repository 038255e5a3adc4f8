// Stands in for the game that loads ScriptServer: usage: Example [-debug] FOLDER OBJECT FILE...
using System;
using System.IO;
using ScriptServer;

class Program
{
    static void Main(string[] args)
    {
        ScriptEngine engine = new ScriptEngine();
        int first = 0;
        // -debug is only recognized as the first argument; it shifts the folder, object and file
        // indexes up by one.
        if (args[0] == "-debug")
        {
            engine.EnableDebugging(true);
            first = 1;
        }
        string folder = args[first];
        string objectName = args[first + 1];
        engine.SetScriptFolder(folder);
        engine.AddReferencedAssembly(typeof(IScript).Assembly.Location);
        engine.AddReferencedAssembly("System.dll");

        IScript script;
        // Every argument after the folder and object name is a script file, e.g. "-debug scripts
        // Hello Hello.cs" gives first 1 and 4 - 1 - 2 = 1 file.
        string[] files = new string[args.Length - first - 2];
        Array.Copy(args, first + 2, files, 0, files.Length);
        engine.CreateScript(files, objectName, out script);
        script.Run(Console.Out);

        string saveFile = Path.Combine(folder, objectName + ".save");
        using (FileStream saveStream = new FileStream(saveFile, FileMode.Create))
        {
            // Save gets the raw handle of the open stream, and the using block closes that stream
            // once Save returns.
            engine.Save(saveStream.SafeFileHandle.DangerousGetHandle(), script);
        }
        // Load closes the handle that it gets
        FileStream loadStream = new FileStream(saveFile, FileMode.Open);
        IntPtr handle = loadStream.SafeFileHandle.DangerousGetHandle();
        // Marking the SafeFileHandle invalid stops the FileStream from closing the handle a second
        // time after Load.
        loadStream.SafeFileHandle.SetHandleAsInvalid();
        IScript loaded;
        engine.Load(handle, out loaded);
        loaded.Run(Console.Out);
    }
}
