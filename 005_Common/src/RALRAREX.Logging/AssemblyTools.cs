/*
 * Lists the assemblies reachable from the application's entry assembly and resolves that entry
 * assembly's simple name, with a fallback for hosts where the runtime reports no entry assembly.
 * GetAssemblies walks references depth-first with a stack and yields lazily. EntryAssemblyName
 * caches the result of GetMyEntryAssembly under a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace RALRAREX.Logging
{
    public static class AssemblyTools
    {
        public static IEnumerable<Assembly> GetAssemblies()
        {
            // Full names of references already pushed; a reference is loaded only the first time
            // its name appears, so shared dependencies and reference cycles are yielded once.
            var list = new List<string>();
            var stack = new Stack<Assembly>();

            var entryAssembly = Assembly.GetEntryAssembly();
            if (entryAssembly == null)
            {
                // With no entry assembly the sequence is simply empty.
                yield break;
            }

            stack.Push(entryAssembly);

            do
            {
                var asm = stack.Pop();

                // Yielded before its references are loaded, so a consumer that stops enumerating
                // early avoids loading the rest.
                yield return asm;

                foreach (var reference in asm.GetReferencedAssemblies())
                {
                    if (!list.Contains(reference.FullName))
                    {
                        // A reference that cannot be resolved makes Assembly.Load throw, and that
                        // exception surfaces from the enumeration.
                        stack.Push(Assembly.Load(reference));
                        list.Add(reference.FullName);
                    }
                }
            }
            while (stack.Count > 0);
        }

        public static Assembly GetMyEntryAssembly()
        {
            var assembly = Assembly.GetEntryAssembly();
            if (assembly == null)
            {
                var type = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic)
                .SelectMany(a =>
                {
                    // On a partial type load, the types that did load are kept with the null
                    // entries removed, so one broken assembly does not abort the scan.
                    try { return a.GetTypes(); }
                    catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null).ToArray(); }
                })
                .FirstOrDefault(t => t.Name == "Startup" || t.Name == "Program");

                // Null when no loaded assembly has a type named Startup or Program.
                assembly = type?.Assembly;
            }
            return assembly;
        }

        static object _locker = new object();
        static string _EntryAssemblyName;
        public static string EntryAssemblyName
        {
            get
            {
                lock (_locker)
                {
                    // Only a non-null name stays cached; a null result is looked up again on the
                    // next read.
                    if (_EntryAssemblyName == null)
                    {
                        _EntryAssemblyName = GetMyEntryAssembly()?.GetName()?.Name;
                    }
                    return _EntryAssemblyName;
                }
            }
        }
    }
}
