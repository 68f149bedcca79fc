/*
 * Checks, for each executable next to the test assembly, that the start window its App names
 * exists as compiled BAML in its WPF resources. LeseStartupUri opens the file with PEReader and
 * scans the IL of InitializeComponent in a class whose base is named Application, without loading
 * WPF. The test then loads the assembly, lists the keys of <name>.g.resources and looks for the
 * derived .baml name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Resources;
using Xunit;

namespace Tests.Start
{
    /// <summary>
    /// Der Start jedes Programms: das Fenster, das sein App in StartupUri nennt, muss unter diesem Namen in den
    /// kompilierten WPF-Ressourcen (&lt;Assembly&gt;.g.resources) liegen, sonst bricht WPF beim Start ab.
    /// Gelesen wird über die Metadaten (App.InitializeComponent), ohne WPF zu laden.
    /// </summary>
    public class StartfensterTests
    {
        [Fact]
        public void Jedes_Programm_enthaelt_sein_Startfenster()
        {
            var programme = new Dictionary<string, string>();
            // Collects only executables for which LeseStartupUri returns a string, keyed by file
            // name without extension; exactly 10 are expected.
            foreach (string exe in Directory.GetFiles(Path.GetDirectoryName(typeof(StartfensterTests).Assembly.Location), "*.exe"))
            {
                string startUri = LeseStartupUri(exe);
                if (startUri != null)
                {
                    programme[Path.GetFileNameWithoutExtension(exe)] = startUri;
                }
            }
            Assert.Equal(10, programme.Count);

            foreach (var programm in programme)
            {
                // Load takes the file name as the assembly name.
                Assembly assembly = Assembly.Load(programm.Key);
                var ressourcen = new List<string>();
                using (var reader = new ResourceReader(assembly.GetManifestResourceStream(programm.Key + ".g.resources")))
                {
                    var e = reader.GetEnumerator();
                    while (e.MoveNext())
                    {
                        ressourcen.Add((string)e.Key);
                    }
                }
                // For example, "Views/MainWindow.xaml" becomes "views/mainwindow.baml", the
                // lower-case form in which the keys are compared.
                string baml = Path.ChangeExtension(programm.Value, ".baml").ToLowerInvariant();
                Assert.True(ressourcen.Contains(baml), programm.Key + ": " + baml + " fehlt in " + string.Join(", ", ressourcen));
            }
        }

        /// <summary>
        /// Die Zeichenkette, die App.InitializeComponent (Klasse mit Basis System.Windows.Application) zuletzt vor dem
        /// Aufruf von set_StartupUri lädt; null, wenn die Assembly kein solches App hat.
        /// </summary>
        private static string LeseStartupUri(string pfad)
        {
            using (var pe = new PEReader(File.OpenRead(pfad)))
            {
                MetadataReader md = pe.GetMetadataReader();
                foreach (TypeDefinition typ in md.TypeDefinitions.Select(md.GetTypeDefinition))
                {
                    // Considers only types whose base is a TypeReference, that is, declared in
                    // another assembly, and compares only its simple name with Application.
                    if (typ.BaseType.Kind != HandleKind.TypeReference ||
                        md.GetString(md.GetTypeReference((TypeReferenceHandle)typ.BaseType).Name) != "Application")
                    {
                        continue;
                    }
                    foreach (MethodDefinition methode in typ.GetMethods().Select(md.GetMethodDefinition))
                    {
                        if (md.GetString(methode.Name) != "InitializeComponent")
                        {
                            continue;
                        }
                        byte[] il = pe.GetMethodBody(methode.RelativeVirtualAddress).GetILBytes();
                        string letzterString = null;
                        // Moves one byte at a time and needs five bytes: the opcode and a
                        // four-byte token.
                        for (int i = 0; i + 4 < il.Length; i++)
                        {
                            // The low 24 bits of the little-endian token are the heap offset or
                            // row number, and the byte at i + 4 is the token's table byte. The
                            // bound checks below keep both inside the heap or table before
                            // anything is read.
                            int zeile = BitConverter.ToInt32(il, i + 1) & 0xFFFFFF;
                            if (il[i] == 0x72 && il[i + 4] == 0x70 && zeile < md.GetHeapSize(HeapIndex.UserString)) // ldstr
                            {
                                // Every later ldstr overwrites this, so the string kept is the one
                                // loaded last before the call.
                                letzterString = md.GetUserString(MetadataTokens.UserStringHandle(zeile));
                            }
                            else if ((il[i] == 0x28 || il[i] == 0x6F) && il[i + 4] == 0x0A && zeile <= md.GetTableRowCount(TableIndex.MemberRef) && // call/callvirt auf eine MemberRef
                                     md.GetString(md.GetMemberReference(MetadataTokens.MemberReferenceHandle(zeile)).Name) == "set_StartupUri")
                            {
                                // MemberRef rows start at 1, hence the <= against the row count.
                                // The first call to set_StartupUri ends the search.
                                return letzterString;
                            }
                        }
                    }
                }
            }
            // Null when no type qualifies or its InitializeComponent has no matching call.
            return null;
        }
    }
}
