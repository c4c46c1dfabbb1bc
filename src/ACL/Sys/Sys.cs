/*
 * Holds two startup helpers. AppArguments turns command-line words into a case-insensitive map
 * from name to value. EtcHandler loads a settings object of type T from JSON, and writes a default
 * file when none exists so that it can be filled in.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace ACL.Sys
{
    // -Name=value and -Flag arguments
    public class AppArguments
    {
        readonly Dictionary<string, string> _Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public AppArguments(string[] args)
        {
            foreach (var arg in args)
            {
                // The split limit of 2 keeps later '=' signs in the value, so -Url=a=b gives Url
                // "a=b"; a bare -Flag yields one part, and ElementAtOrDefault then stores null.
                var kv = arg.TrimStart('-').Split('=', 2);
                // A repeated name overwrites, so the last occurrence wins.
                _Values[kv[0]] = kv.ElementAtOrDefault(1);
            }
        }

        public string this[string name] => _Values.GetValueOrDefault(name);

        public bool Exists(string name) => _Values.ContainsKey(name);
    }

    // settings read as JSON from the file that an environment variable names, else from path
    public static class EtcHandler<T> where T : new()
    {
        public static T LoadOrCreate(string envVar, string path)
        {
            path = Environment.GetEnvironmentVariable(envVar) ?? path;
            if (File.Exists(path))
            {
                return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
            }
            var settings = new T();
            // GetFullPath comes first so that a bare file name still yields a real directory to
            // create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, JsonConvert.SerializeObject(settings, Formatting.Indented));
            Trace.WriteLine($"created {path} with defaults: fill it in ({envVar} names another)");
            return settings;
        }
    }
}
