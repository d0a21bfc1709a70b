// Prints every compile error of a full binding pass in MSBuild's format.
// Argument: a file of lines "src:PATH", "ref:PATH", "lang:VERSION", "define:SYMBOL".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

class Program
{
    static int Main(string[] args)
    {
        var sources = new List<string>();
        var references = new List<MetadataReference>();
        var defines = new List<string>();
        var language = LanguageVersion.Default;
        foreach (var line in File.ReadAllLines(args[0]))
        {
            int colon = line.IndexOf(':');
            if (colon < 0) continue;
            string key = line.Substring(0, colon), value = line.Substring(colon + 1).Trim();
            if (value.Length == 0) continue;
            if (key == "src") sources.Add(value);
            else if (key == "ref") references.Add(MetadataReference.CreateFromFile(value));
            else if (key == "define") defines.AddRange(value.Split(';', StringSplitOptions.RemoveEmptyEntries));
            else if (key == "lang") LanguageVersionFacts.TryParse(value, out language);
        }
        var options = new CSharpParseOptions(language, preprocessorSymbols: defines);
        var trees = sources.Select(s => CSharpSyntaxTree.ParseText(File.ReadAllText(s), options, s)).ToList();
        var compilation = CSharpCompilation.Create("FullBinding", trees, references,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, allowUnsafe: true));
        int count = 0;
        foreach (var d in compilation.GetDiagnostics())
        {
            if (d.Severity != DiagnosticSeverity.Error) continue;
            var span = d.Location.GetLineSpan();
            var p = span.StartLinePosition;
            Console.WriteLine($"{span.Path}({p.Line + 1},{p.Character + 1}): error {d.Id}: {d.GetMessage()}");
            count++;
        }
        return count == 0 ? 0 : 1;
    }
}
