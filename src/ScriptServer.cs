/*
 * Compiles C# script files from a configured folder into assemblies at run time, caches each
 * assembly under its file list, and creates script objects from it by type name. CreateScript and
 * the AppDomain resolve hook both go through LoadAssembly, so a script can reference another
 * script's assembly and have it compiled on first demand. SetScriptFolder must be called before
 * any compile, and AddReferencedAssembly and EnableDebugging only affect compiles that happen
 * afterwards. Script objects can also be written to and read back from an open native file handle
 * with binary serialization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.CodeDom.Compiler;
using System.Reflection;
using Microsoft.CSharp;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Microsoft.Win32.SafeHandles;

namespace ScriptServer
{

    [Guid("45224AFF-D811-4fc2-ADB2-645CEA444135")]
	public class ScriptEngine : IScriptServer
	{
		CodeDomProvider provider = new CSharpCodeProvider();
        // key is combination of all file names - used for checking if script needs to be compiled
        Dictionary<String, Assembly> loadedAssemblies = new Dictionary<String, Assembly>();
        List<String> referencedAssemblies = new List<String>();

        bool debuggingEnabled;

        string scriptRootFolder;

		public ScriptEngine()
		{
            // The handler is registered for the whole AppDomain, so every failed assembly lookup
            // in the process reaches it.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(MyResolveEventHandler);
		}


        public Assembly MyResolveEventHandler(object sender, ResolveEventArgs args)
        {
            Assembly asm = null;

            string name = args.Name;
            string[] result = name.Split(',');

            if (result.Length > 0)
            {
                string[] fileNames = new string[1];
                fileNames[0] = result[0] + ".cs";
                if (!loadedAssemblies.TryGetValue(string.Join("|", fileNames), out asm) && scriptRootFolder != null && File.Exists(Path.Combine(scriptRootFolder, fileNames[0])))
                {
                    LoadAssembly(fileNames, out asm);
                }
            }
            return asm;
        }

        public void EnableDebugging(bool enable)
        {
            debuggingEnabled = enable;
        }

        public void SetScriptFolder(string folder)
        {
           // Stored as an absolute path, so a relative folder is resolved against the current
           // directory at call time.
           scriptRootFolder = Path.GetFullPath( folder);
        }

        public void AddReferencedAssembly(string assemblyName)
        {
            // Duplicates are detected case-insensitively; the first spelling added is the one
            // kept.
            string nameLowerCase = assemblyName.ToLower(); 
            if (!referencedAssemblies.Exists(name => name.ToLower() == nameLowerCase))
            {
                referencedAssemblies.Add(assemblyName);
            }
        }

        public void ClearLoadedAssemblies()
        {
            // Only the cache is dropped: assemblies already loaded stay in the AppDomain, and the
            // next CreateScript for any file list recompiles.
            loadedAssemblies = new Dictionary<string, Assembly>();
        }

        public void CreateScript(string[] fileNames, string objectName, out IScript script)
        {
            try
                {
                Assembly assembly;
                if (!loadedAssemblies.TryGetValue(string.Join("|", fileNames), out assembly))
                {
                    LoadAssembly(fileNames, out assembly);
                }
                // CreateInstance returns null when no type has that full name, which is handled
                // below; a type that does not implement IScript makes the cast throw into the
                // catch.
                script = (IScript)assembly.CreateInstance(objectName);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                throw e;
            }

            if (script == null)
            {
                MessageBox.Show("Can not find script object: " + objectName);
                throw new Exception("Can not find object:" + objectName);
            }
        }

        private void LoadAssembly(string[] fileNames, out Assembly asm)
        {
            // Builds a DLL from the given files plus the folder's AssemblyInfo.cs, which must
            // therefore exist. scriptRootFolder must be set, since Path.Combine throws on null.
            CompilerParameters cp = new CompilerParameters();
            List<string> filePaths = new List<string>();

            // Random temp name with an .asm extension; it is used only when debugging, so the file
            // stays on disk for the debugger and Assembly.LoadFrom.
            string assemblyName = Path.ChangeExtension(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()), ".asm");

            cp.GenerateExecutable = false;

            if (debuggingEnabled)
            {
                // Set the assembly file name to generate.
                cp.OutputAssembly = assemblyName;
                cp.IncludeDebugInformation = true;
                cp.GenerateInMemory = false;
            }
            else
            {
                cp.GenerateInMemory = true;
                cp.IncludeDebugInformation = false;
                cp.CompilerOptions = "/optimize";
            }

            foreach (string reference in referencedAssemblies)
            {
                cp.ReferencedAssemblies.Add(reference);
            }

            foreach (string fileName in fileNames)
            {
                filePaths.Add(Path.Combine(scriptRootFolder, fileName));
            }
            filePaths.Add(Path.Combine(scriptRootFolder, "AssemblyInfo.cs"));

            bool doAgain = true;
            CompilerResults cr = null;
            while (doAgain)
            {
                // Recreated on each pass; the second argument keeps intermediate files when
                // debugging.
                cp.TempFiles = new TempFileCollection(Path.GetTempPath(), debuggingEnabled);
                cr = provider.CompileAssemblyFromFile(cp, filePaths.ToArray());
                // Warnings also open the dialog. Ignore is offered only when there are no errors.
                // Abort throws, Ignore continues, and any other result recompiles, so edited
                // sources can be picked up.
                if (cr.Errors.HasErrors || cr.Errors.HasWarnings)
                {
                    CompileOutputForm outputForm = new CompileOutputForm();
                    outputForm.Output = cr.Output;
                    outputForm.CanIgnore = !cr.Errors.HasErrors;
                    DialogResult result = outputForm.ShowDialog();

                    if (DialogResult.Abort == result)
                    {
                        throw new Exception("Script compile failed");
                    }
                    else if (DialogResult.Ignore == result)
                    {
                        doAgain = false;
                    }
                }
                else
                {
                    doAgain = false;
                }
            }

            if (debuggingEnabled)
            {
                asm = Assembly.LoadFrom(assemblyName);
            }
            else
            {
                asm = cr.CompiledAssembly;
            }
            // Cached only after a successful load, so an aborted compile leaves no entry.
            loadedAssemblies[string.Join("|", fileNames)] = asm;
        }

        public void Save(IntPtr fileHandle, IScript script)
        {
            try
            {
                // The stream does not own the handle, so the caller's handle stays open after
                // writing.
                using (FileStream s = new FileStream(new SafeFileHandle(fileHandle, false), FileAccess.Write))
                {
                    IFormatter formatter = new BinaryFormatter();
                    formatter.Serialize(s, script);
                }
            }
            catch (SerializationException e)
            {
                MessageBox.Show(e.Message);
            }
        }

        public void Load(IntPtr fileHandle, out IScript script)
        {
            try
            {
                // Here the stream owns the handle, so disposing it closes the caller's handle.
                using (FileStream s = new FileStream(new SafeFileHandle(fileHandle, true), FileAccess.Read))
                {
                    IFormatter formatter = new BinaryFormatter();
                    script = (IScript)formatter.Deserialize(s);
                }
            }
            catch (SerializationException e)
            {
                MessageBox.Show(e.Message);
                // Serialization failures yield a null script; other exceptions propagate.
                script = null;
            }
        }
	}


	[Guid("DA7238B7-3DB3-458c-91E1-5E956CBA0AE7")]
	public interface IScriptServer
	{
        void EnableDebugging(bool enable);
        void SetScriptFolder(string folder);
        void AddReferencedAssembly(string assemblyName);
        void ClearLoadedAssemblies();
        void CreateScript(string[] fileNames, string objectName, out IScript script);
        void Save(IntPtr fileHandle, IScript script);
        void Load(IntPtr fileHandle, out IScript script);
	}

    [Guid("441E6D90-526D-4c81-B6BE-5F574F216BF9")]
    public interface IScript
    {
        void Run(object gameInterface);
    }
}
