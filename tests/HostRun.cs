using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace GarreRel.FatePermanentStorage.Tests
{
    /// <summary>
    /// Runs the host example as its own process, the plugin loaded as BepInEx would, and feeds it
    /// player actions; Dispose deletes the run's folder.
    /// </summary>
    public sealed class HostRun : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "fps-" + Guid.NewGuid().ToString("N"));
        public string ConfigFolder => Path.Combine(Folder, "config");
        public string SaveFolder => Path.Combine(Folder, "saves");
        public string ConfigFile => File.ReadAllText(Path.Combine(ConfigFolder, "garrerel.fate.permanentstorage.cfg"));
        public string LayoutPath => Path.Combine(ConfigFolder, "garrerel.fate.permanentstorage.layout.json");
        public string SaveFile(string slot = "1") => File.ReadAllText(Path.Combine(SaveFolder, "FatePermanentStorage_" + slot + ".json"));

        public HostRun()
        {
            Directory.CreateDirectory(ConfigFolder);
            Directory.CreateDirectory(SaveFolder);
        }

        public void Dispose() => Directory.Delete(Folder, true);

        public void WriteConfig(string text) => File.WriteAllText(Path.Combine(ConfigFolder, "garrerel.fate.permanentstorage.cfg"), text);

        public void WriteSave(string json, string slot = "1") => File.WriteAllText(Path.Combine(SaveFolder, "FatePermanentStorage_" + slot + ".json"), json);

        /// <summary>Starts the host in the scene with the arguments, types the lines and quits; returns all it printed.</summary>
        public string Run(string arguments, params string[] lines)
        {
            string host = Path.Combine(AppContext.BaseDirectory, "Host.dll");
            var start = new ProcessStartInfo("dotnet", "\"" + host + "\" " + arguments + " --config \"" + ConfigFolder + "\" --saves \"" + SaveFolder + "\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Folder,
            };
            using Process process = Process.Start(start);
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEndAsync();
            foreach (string line in lines) process.StandardInput.WriteLine(line);
            process.StandardInput.WriteLine("quit");
            process.StandardInput.Close();
            if (!process.WaitForExit(120000)) { process.Kill(); throw new TimeoutException(output.Result); }
            return output.Result + error.Result;
        }

        /// <summary>What the host printed after the nth typing of the action line, up to the next action.</summary>
        public static string After(string output, string line, int nth = 0)
        {
            int at = -1;
            for (int i = 0; i <= nth; i++)
            {
                at = output.IndexOf("> " + line + "\n", at + 1, StringComparison.Ordinal);
                Assert.True(at >= 0, "no action '" + line + "' in:\n" + output);
            }
            at += line.Length + 3;
            int end = output.IndexOf("\n> ", at - 1, StringComparison.Ordinal);
            return end < 0 ? output.Substring(at) : output.Substring(at, end - at + 1);
        }
    }
}
