/*
 * Reads a terminal XML configuration naming the shell executable, its arguments, extra environment
 * variables, PATH entries and an optional startup file, and later applies the environment part to
 * a variable table. Load throws InvalidDataException on a wrong root element or missing required
 * values; Apply can then run against each target dictionary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace Skunkworks.System
{
    internal sealed class ShellLaunch
    {
        readonly Dictionary<string, string> environment = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly List<string> paths = new List<string>();
        public string Executable, Arguments = "", StartupVariable = "", StatusVariable = "", StartupTemplate = "", StartupFile = "";

        public static ShellLaunch Load(string path, string root, string user)
        {
            // "{root}" and "{user}" are substituted before environment variables are expanded; a
            // missing attribute becomes an empty string.
            string Expand(string text) { return Environment.ExpandEnvironmentVariables((text ?? "").Replace("{root}", root).Replace("{user}", user)); }
            var xml = XDocument.Load(path).Root;
            if (xml == null || xml.Name != "terminal") throw new InvalidDataException("Expected a terminal configuration.");
            var result = new ShellLaunch { Executable = Expand((string)xml.Attribute("executable")), Arguments = Expand((string)xml.Attribute("arguments")) };
            if (string.IsNullOrWhiteSpace(result.Executable)) throw new InvalidDataException("Terminal executable is required.");
            // A relative executable is resolved against root.
            if (!Path.IsPathRooted(result.Executable)) result.Executable = Path.GetFullPath(Path.Combine(root, result.Executable));
            foreach (var element in xml.Elements("environment"))
            {
                var name = (string)element.Attribute("name");
                if (string.IsNullOrEmpty(name) || name.IndexOfAny(new[] { '=', '\0' }) >= 0) throw new InvalidDataException("Invalid environment name.");
                // Names compare case-insensitively, and a repeated name makes Dictionary.Add
                // throw.
                result.environment.Add(name, Expand((string)element.Attribute("value")));
            }
            foreach (var element in xml.Elements("path")) result.paths.Add(Expand((string)element.Attribute("value")));
            var startup = xml.Element("startup");
            if (startup != null)
            {
                result.StartupVariable = (string)startup.Attribute("variable") ?? ""; result.StatusVariable = (string)startup.Attribute("statusVariable") ?? "";
                // The template path is relative to the configuration file's folder, while the
                // startup file must be absolute.
                result.StartupTemplate = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path), Expand((string)startup.Attribute("template"))));
                result.StartupFile = Expand((string)startup.Attribute("file"));
                if (result.StartupVariable.Length == 0 || !Path.IsPathRooted(result.StartupFile)) throw new InvalidDataException("Startup needs a variable and absolute file.");
            }
            return result;
        }
        public void Apply(IDictionary target)
        {
            // Configured variables never override ones already present.
            foreach (var pair in environment) if (!target.Contains(pair.Key)) target[pair.Key] = pair.Value;
            // Configured entries go before the existing PATH, in file order, separated by ';'.
            if (paths.Count != 0) target["PATH"] = string.Join(";", paths) + ";" + target["PATH"];
            if (StartupVariable.Length != 0) target[StartupVariable] = StartupFile;
        }
    }
}
