// Stand-in for the Java runtime's javaw.exe, packed by the stand-in update server as bin/javaw.exe
// in jre.zip. It runs no Java: it appends the arguments it was started with, as one line, to
// javaw.args beside itself, so that a run or a test sees what the starter started.
using System;
using System.IO;

namespace Javaw
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "javaw.args"), string.Join(" ", args) + Environment.NewLine);
        }
    }
}
