/*
 * Tests compile small assemblies at run time into a fresh temporary folder and check the messages
 * BaseWindowLoad.GetInfoXML throws for them, then check that Packet keeps entry order, replaces
 * values and escapes text in its XML. Each test makes its own folder with NewDir and must compile
 * a dependency before the assembly that references it.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using Microsoft.CSharp;
using Xunit;

using Library;

namespace Library.Tests {

    public class BaseWindowLoadTests {

        // a fresh folder for the plug-ins of one test, ending in a separator
        private static string NewDir() {
            string a_dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(a_dir);
            // The trailing separator is needed because MakeDll and AssemblyResolve join folder and
            // file name by plain concatenation.
            return a_dir + Path.DirectorySeparatorChar;
        }

        // compiles a_source into a_dir + a_name + ".DLL"
        private static void MakeDll(string a_dir, string a_name, string a_source,
            params string[] a_refs
        ) {
            CompilerParameters a_params = new CompilerParameters(a_refs,
                a_dir + a_name + ".DLL");
            CompilerResults a_results = new CSharpCodeProvider()
                .CompileAssemblyFromSource(a_params, a_source);
            // Failing here on any compiler error keeps a broken source from passing as a load
            // failure later.
            Assert.Empty(a_results.Errors);
        }

        private static string InfoError(string a_dir, string a_name) {
            // Assert.Throws matches the exact type, so a subclass of Exception would fail the
            // test.
            return Assert.Throws<Exception>(
                () => BaseWindowLoad.GetInfoXML(a_dir, a_name)).Message;
        }

        [Fact]
        public void GetInfoReportsEachFailure() {
            string a_dir = NewDir();
            Assert.StartsWith("BaseWindowLoad.GetInfo - Cannot load file",
                InfoError(a_dir, "Missing"));

            MakeDll(a_dir, "Other", "namespace Other { public class Wrong {} }");
            // The file is named Other, but its only class is Wrong, so no class Other exists.
            Assert.Contains("Cannot find class \"Other\"", InfoError(a_dir, "Other"));

            MakeDll(a_dir, "Plain", "namespace Plain { public class Plain {} }");
            Assert.Contains("was not derived from Library.BaseWindow",
                InfoError(a_dir, "Plain"));
        }

        [Fact]
        public void GetInfoFindsDependencyInPluginFolder() {
            string a_dir = NewDir();
            MakeDll(a_dir, "Base", "namespace Base { public class Base {} }");
            // Derived is built against Base.DLL, so loading it needs Base from the same folder;
            // reaching the derivation message shows that lookup succeeded.
            MakeDll(a_dir, "Derived",
                "namespace Derived { public class Derived : Base.Base {} }",
                a_dir + "Base.DLL");
            Assert.Contains("was not derived from Library.BaseWindow",
                InfoError(a_dir, "Derived"));
        }

        [Fact]
        public void PacketKeepsOrderReplacesAndEscapes() {
            Packet a_packet = new Packet();
            a_packet["VNum"] = "1.0";
            a_packet["Comment"] = "a < b & c";
            // Replacing VNum keeps its first position, and Import then replaces Comment in place
            // and appends Author, giving VNum, Comment, Author.
            a_packet["VNum"] = "1.2";
            Packet a_other = new Packet();
            a_other["Comment"] = "Sample";
            a_other["Author"] = "Me";
            a_packet.Import(a_other);

            Assert.Equal("<Packet><Item Name=\"VNum\">1.2</Item>" +
                "<Item Name=\"Comment\">Sample</Item>" +
                "<Item Name=\"Author\">Me</Item></Packet>",
                a_packet.MarkupOut(false));

            a_packet["Author"] = "\"Me\" & <you>";
            // Quotes in element text stay as they are, while the ampersand and angle brackets are
            // escaped.
            Assert.Contains("<Item Name=\"Author\">\"Me\" &amp; &lt;you&gt;</Item>",
                a_packet.MarkupOut(true));
            // Indented output breaks lines, unlike the single-line output checked above.
            Assert.Contains("\n", a_packet.MarkupOut(true));
        }
    }
}
