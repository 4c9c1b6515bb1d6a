using System;
using System.IO;
using System.Reflection;

namespace Library {

    public static class AssemblyUtility {

        // loads the assembly in a_path without probing its folder,
        // AssemblyResolve finds its dependencies
        public static Assembly Get(string a_path) {
            return Assembly.LoadFile(Path.GetFullPath(a_path));
        }
    }

    // finds a plug-in's dependencies in the plug-in's folder
    public class AssemblyResolve {
        private string my_dir;

        public AssemblyResolve(string a_dir) {
            my_dir = a_dir;
        }

        public Assembly EventHandler(object a_sender, ResolveEventArgs a_args) {
            // my_dir is joined without a separator, so it must end in one
            string a_path = my_dir + new AssemblyName(a_args.Name).Name + ".DLL";
            if (!File.Exists(a_path)) {
                // null tells the runtime this handler has no match
                return null;
            }
            return AssemblyUtility.Get(a_path);
        }
    }
}
