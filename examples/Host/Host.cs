// The script host's part, and no more: creates a plug-in class by its ProgId (namespace.class) as a
// late-bound COM caller would, calls its methods with the arguments given and prints each result.
//   Host.exe <ProgId> <Method> [args...]   one call
//   Host.exe <ProgId>                      one call per line on standard input ("Method args..."),
//                                          all on the same object, so a plug-in keeps its state
//   Host.exe deputy <port>                 the DeputyServer websocket server (Deputy.cs)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Host
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Host.exe <ProgId> [<Method> [args...]]");
                return 2;
            }
            if (args[0] == "deputy")
                return Deputy.Serve(int.Parse(args[1]));
            object plugin = Activator.CreateInstance(FindType(args[0]));
            if (args.Length > 1)
                return Call(plugin, args[1], args.Skip(2).ToArray()) ? 0 : 1;
            bool ok = true;
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                var words = Split(line);
                if (words.Count > 0)
                    ok &= Call(plugin, words[0], words.Skip(1).ToArray());
            }
            return ok ? 0 : 1;
        }

        static Type FindType(string progId)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string file in Directory.GetFiles(dir, "*.dll").Concat(Directory.GetFiles(dir, "*.exe")))
            {
                Type type;
                try { type = Assembly.LoadFrom(file).GetType(progId); }
                catch (BadImageFormatException) { continue; }
                if (type != null)
                    return type;
            }
            throw new TypeLoadException("no class " + progId);
        }

        /// <summary>Converts the words to the method's parameter types, the way a late-bound call
        /// coerces its variants; parameters not given take their defaults.</summary>
        static bool Call(object plugin, string name, string[] words)
        {
            var method = plugin.GetType().GetMethods().FirstOrDefault(m => m.Name == name && m.GetParameters().Length >= words.Length);
            if (method == null)
            {
                Console.WriteLine("error: no method " + name + " taking " + words.Length + " arguments");
                return false;
            }
            var parameters = method.GetParameters();
            var values = parameters.Select((p, i) => i < words.Length
                ? Convert.ChangeType(words[i], p.ParameterType, System.Globalization.CultureInfo.InvariantCulture)
                : p.DefaultValue).ToArray();
            try
            {
                object result = method.Invoke(plugin, values);
                Console.WriteLine(method.ReturnType == typeof(void) ? "ok" : Convert.ToString(result, System.Globalization.CultureInfo.InvariantCulture));
                return true;
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine("error: " + e.InnerException.Message);
                return false;
            }
        }

        /// <summary>Splits a line into words at spaces; double quotes hold a word with spaces, and \" stands for a quote.</summary>
        static List<string> Split(string line)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            bool quoted = false, any = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '\\' && i + 1 < line.Length && line[i + 1] == '"') { word.Append('"'); i++; any = true; }
                else if (c == '"') { quoted = !quoted; any = true; }
                else if (c == ' ' && !quoted)
                {
                    if (any) words.Add(word.ToString());
                    word.Clear();
                    any = false;
                }
                else { word.Append(c); any = true; }
            }
            if (any) words.Add(word.ToString());
            return words;
        }
    }
}
