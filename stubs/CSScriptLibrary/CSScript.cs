// Ersatz für CS-Script (CSScriptLibrary.dll): nur die Teile, die die Programme aufrufen
// (CSScript.EvaluatorConfig.Engine, EvaluatorEngine.CodeDom, CSScript.Evaluator.LoadCode,
// csscript.CompilerException mit Data["Errors"]). Übersetzt wird mit CodeDom (CSharpCodeProvider).
using System;
using System.CodeDom.Compiler;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.CSharp;

namespace CSScriptLibrary
{
    public enum EvaluatorEngine
    {
        CodeDom
    }

    public class EvaluatorEinstellungen
    {
        public EvaluatorEngine Engine { get; set; }
    }

    public static class CSScript
    {
        public static EvaluatorEinstellungen EvaluatorConfig { get; } = new EvaluatorEinstellungen();

        public static CodeDomEvaluator Evaluator { get; } = new CodeDomEvaluator();
    }

    public class CodeDomEvaluator
    {
        /// <summary>
        /// Übersetzt den Quelltext im Speicher gegen alle geladenen Assemblies und gibt eine Instanz
        /// der ersten Klasse darin zurück. Bei Übersetzungsfehlern: csscript.CompilerException.
        /// </summary>
        public object LoadCode(string scriptText)
        {
            var parameter = new CompilerParameters { GenerateInMemory = true, GenerateExecutable = false };
            // Je Assemblyname nur eine Referenz, sonst meldet der Compiler doppelte Typen
            var referenzen = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && !string.IsNullOrEmpty(a.Location))
                .GroupBy(a => a.GetName().Name)
                .Select(g => g.First().Location);
            parameter.ReferencedAssemblies.AddRange(referenzen.ToArray());

            CompilerResults ergebnis;
            using (var provider = new CSharpCodeProvider())
                ergebnis = provider.CompileAssemblyFromSource(parameter, scriptText);

            if (ergebnis.Errors.HasErrors)
            {
                var fehler = new CompilerErrorCollection(ergebnis.Errors.Cast<CompilerError>().Where(e => !e.IsWarning).ToArray());
                throw new csscript.CompilerException(fehler);
            }

            var klasse = ergebnis.CompiledAssembly.GetTypes()
                .First(t => t.IsClass && !t.IsNested && !t.IsDefined(typeof(CompilerGeneratedAttribute), false));
            return Activator.CreateInstance(klasse);
        }
    }
}

namespace csscript
{
    /// <summary>
    /// Übersetzungsfehler eines Skripts; die Fehlerliste (CompilerErrorCollection) steht in Data["Errors"].
    /// </summary>
    public class CompilerException : Exception
    {
        public CompilerException(CompilerErrorCollection fehler)
            : base(string.Join(Environment.NewLine, fehler.Cast<CompilerError>().Select(e => e.ToString())))
        {
            Data["Errors"] = fehler;
        }
    }
}
