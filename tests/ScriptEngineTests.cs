/*
 * Exercises ScriptEngine end to end: each test writes C# files to a fresh temp folder, points a
 * new engine at it and checks compiling, assembly caching, assembly resolution, debugging and
 * save/load. A compile failure opens a modal CompileOutputForm, so the WinForms timer that Engine
 * starts picks the dialog's answer from the answer field and records the dialog's visible text in
 * shown for the asserts. Dispose stops the timer and unhooks the engine's resolve handler, so each
 * test begins without the previous test's engine.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using ScriptServer;
using Xunit;

// One class, so that xunit runs the tests one at a time
public class ScriptEngineTests : IDisposable
{
    /// <summary>
    /// The single "{ }" is the empty Run body, which tests swap out with Replace to give A a
    /// different body or extra members.
    /// </summary>
    const string Script = "public class A : ScriptServer.IScript { public void Run(object game) { } }";
    ScriptEngine engine;
    string folder;
    /// <summary>
    /// A Forms timer ticks through the message loop that a modal dialog runs, so Answer can reach a
    /// dialog while CreateScript is still waiting on it.
    /// </summary>
    Timer timer = new Timer();
    Func<DialogResult> answer = () => DialogResult.Abort;
    string shown;

    // Writes a script folder with AssemblyInfo.cs and the files (name, text, ...) and points a new engine at it
    void Engine(params string[] files)
    {
        // A random folder name keeps each test's script files and save files apart.
        folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        File.WriteAllText(Path.Combine(folder, "AssemblyInfo.cs"), "[assembly: System.Reflection.AssemblyVersion(\"1.2.3.4\")]");
        // The files come in name/text pairs, so Engine("A.cs", Script) writes a single file, A.cs.
        for (int i = 0; i < files.Length; i += 2)
        {
            File.WriteAllText(Path.Combine(folder, files[i]), files[i + 1]);
        }
        engine = new ScriptEngine();
        engine.SetScriptFolder(folder);
        engine.AddReferencedAssembly(typeof(IScript).Assembly.Location);
        engine.AddReferencedAssembly("System.dll");
        timer.Tick += Answer;
        timer.Start();
    }

    // Keeps what a CompileOutputForm shows (the text of its enabled controls) and gives it the answer; closes a message box
    void Answer(object sender, EventArgs e)
    {
        // Only the first open form is handled on each tick, because the loop returns after one
        // pass.
        foreach (Form form in Application.OpenForms)
        {
            if (form is CompileOutputForm)
            {
                shown = "";
                foreach (Control control in form.Controls)
                {
                    // The output box gives its text, and the button panel contributes only the
                    // labels of enabled buttons, so a disabled Ignore button leaves "Ignore" out.
                    shown += control.Text;
                    foreach (Control button in control.Controls)
                    {
                        shown += button.Enabled ? button.Text : "";
                    }
                }
                form.DialogResult = answer();
            }
            else
            {
                form.Close();
            }
            return;
        }
    }

    public void Dispose()
    {
        timer.Dispose();
        // Removing the handler keeps a later test's assembly lookups from reaching this engine and
        // its folder.
        AppDomain.CurrentDomain.AssemblyResolve -= engine.MyResolveEventHandler;
    }

    [Fact]
    public void CompilesTheFilesWithAssemblyInfoAndRunsTheObjectByName()
    {
        // A's Run adds B.Text to the game list, which only works if B.cs is compiled into the same
        // assembly.
        Engine("A.cs", Script.Replace("{ }", "{ ((System.Collections.IList)game).Add(B.Text); }"),
               "B.cs", "class B { public const string Text = \"from B\"; }");
        // This is the same reference as System.dll except for case; the compile must still succeed
        // with both.
        engine.AddReferencedAssembly("SYSTEM.DLL");
        IScript script;
        engine.CreateScript(new[] { "A.cs", "B.cs" }, "A", out script);
        List<string> game = new List<string>();
        script.Run(game);
        Assert.Equal(new[] { "from B" }, game);
        // The version comes from the AssemblyInfo.cs that Engine writes, even though it is not in
        // the file list.
        Assert.Equal(new Version(1, 2, 3, 4), script.GetType().Assembly.GetName().Version);
    }

    [Fact]
    public void CompileOutputAbortsIgnoresWarningsOnlyAndRetries()
    {
        // E.cs has a syntax error, while W.cs only declares an unused variable, which produces a
        // warning.
        Engine("E.cs", Script.Replace("{ }", "{ error }"), "W.cs", Script.Replace("{ }", "{ int unused; }"));
        IScript script;
        Assert.Equal("Script compile failed", Assert.Throws<Exception>(() => engine.CreateScript(new[] { "E.cs" }, "A", out script)).Message);
        Assert.Contains("E.cs", shown);
        Assert.Contains("error", shown);
        // Because of the error, the Ignore button is disabled and its label is not recorded.
        Assert.DoesNotContain("Ignore", shown);

        answer = () => DialogResult.Ignore;
        engine.CreateScript(new[] { "W.cs" }, "A", out script);
        Assert.Contains("W.cs", shown);
        Assert.Contains("Ignore", shown);

        answer = () =>
        {
            // The Retry answer rewrites E.cs as valid code first, so the retried compile succeeds.
            File.WriteAllText(Path.Combine(folder, "E.cs"), Script);
            return DialogResult.Retry;
        };
        engine.CreateScript(new[] { "E.cs" }, "A", out script);
        Assert.NotNull(script);
    }

    [Fact]
    public void AClassNameTheAssemblyLacksThrows()
    {
        Engine("A.cs", Script);
        IScript script;
        Assert.Equal("Can not find object:Nope", Assert.Throws<Exception>(() => engine.CreateScript(new[] { "A.cs" }, "Nope", out script)).Message);
    }

    [Fact]
    public void TheSameFilesReuseTheirAssemblyUntilCleared()
    {
        Engine("A.cs", Script);
        IScript first, again, cleared;
        engine.CreateScript(new[] { "A.cs" }, "A", out first);
        // After the first compile A.cs is edited, but the same file list brings back the cached
        // assembly until ClearLoadedAssemblies runs.
        File.WriteAllText(Path.Combine(folder, "A.cs"), Script.Replace("{ }", "{ } public int Edited;"));
        engine.CreateScript(new[] { "A.cs" }, "A", out again);
        Assert.Same(first.GetType().Assembly, again.GetType().Assembly);
        engine.ClearLoadedAssemblies();
        engine.CreateScript(new[] { "A.cs" }, "A", out cleared);
        Assert.NotNull(cleared.GetType().GetField("Edited"));
    }

    [Fact]
    public void AnAssemblyTheRuntimeLacksIsCompiledFromTheScriptFolder()
    {
        Engine("N.cs", "public class C { }");
        // The runtime has no assembly N, so the engine's resolve handler compiles N.cs from the
        // folder; the second lookup returning the same type shows it happens only once.
        Type type = Type.GetType("C, N");
        Assert.NotNull(type);
        Assert.Same(type, Type.GetType("C, N"));
        // A name with no script file, also with an engine that has no folder
        ScriptEngine unset = new ScriptEngine();
        Exception missing = Record.Exception(() => System.Reflection.Assembly.Load("Missing"));
        // The handler is removed right away so this engine with no folder does not stay hooked
        // after the test.
        AppDomain.CurrentDomain.AssemblyResolve -= unset.MyResolveEventHandler;
        Assert.Contains("'Missing'", Assert.IsType<FileNotFoundException>(missing).Message);
    }

    [Fact]
    public void DebuggingCompilesToAFileWithDebugInformation()
    {
        Engine("A.cs", Script);
        IScript inMemory, debug;
        engine.CreateScript(new[] { "A.cs" }, "A", out inMemory);
        // An assembly compiled in memory has an empty Location.
        Assert.Equal("", inMemory.GetType().Assembly.Location);
        engine.EnableDebugging(true);
        engine.ClearLoadedAssemblies();
        engine.CreateScript(new[] { "A.cs" }, "A", out debug);
        Assert.True(File.Exists(debug.GetType().Assembly.Location));
        Assert.True(((DebuggableAttribute)Attribute.GetCustomAttribute(debug.GetType().Assembly, typeof(DebuggableAttribute))).IsJITOptimizerDisabled);
    }

    [Fact]
    public void LoadGivesTheSavedFieldsAndNullForAFileWithoutAScript()
    {
        Engine("A.cs", "[System.Serializable] " + Script.Replace("{ }", "{ Runs++; } public int Runs;"));
        IScript script, loaded;
        engine.CreateScript(new[] { "A.cs" }, "A", out script);
        // One run makes Runs 1 before the save.
        script.Run(null);
        string file = Path.Combine(folder, "A.save");
        using (FileStream stream = File.Create(file))
        {
            engine.Save(stream.SafeFileHandle.DangerousGetHandle(), script);
        }
        // Load closes the handle that it gets
        Func<string, IntPtr> open = name =>
        {
            // OpenOrCreate makes A.save.empty as an empty file, and loading that gives null.
            FileStream stream = File.Open(name, FileMode.OpenOrCreate);
            IntPtr handle = stream.SafeFileHandle.DangerousGetHandle();
            stream.SafeFileHandle.SetHandleAsInvalid();
            return handle;
        };
        engine.Load(open(file), out loaded);
        Assert.Equal(1, loaded.GetType().GetField("Runs").GetValue(loaded));
        engine.Load(open(file + ".empty"), out loaded);
        Assert.Null(loaded);
    }
}
