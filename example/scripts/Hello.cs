/*
 * Serializable script that counts its runs and prints the count to the given TextWriter.
 */
using System;
using System.IO;

[Serializable]
public class Hello : ScriptServer.IScript
{
    int runs;

    public void Run(object gameInterface)
    {
        runs++;
        ((TextWriter)gameInterface).WriteLine("Hello from a script, run " + runs);
    }
}
