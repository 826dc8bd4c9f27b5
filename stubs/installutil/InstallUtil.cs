// Stand-in for the .NET Framework's InstallUtil.exe, install phase only:
//   mono InstallUtil.exe [/name=value ...] assembly.exe
// (an argument that names an existing file is an assembly, even when it starts with "/").
// Mono's own installutil.exe takes no /name=value switches and gives the installers no Context, and
// Mono's Installer.Install runs neither the BeforeInstall/AfterInstall hooks nor the child
// installers (EventLogInstaller.Install is not implemented). This host does what Windows does: each
// public Installer type with [RunInstaller(true)] is created with a Context whose Parameters hold the
// switches ("/TD=C:\x\" gives Parameters["TD"]; a switch without "=" gives "true"), then its
// OnBeforeInstall, its child installers (an EventLogInstaller registers its source in Mono's event
// log), and its OnAfterInstall run. A failure prints the exception with its inner exceptions and
// ends with exit code 1. The installers here have no commit or rollback work, so those phases are
// not run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace InstallUtil
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            InstallContext context = new InstallContext();
            List<string> assemblies = new List<string>();
            foreach (string arg in args)
            {
                if (!File.Exists(arg) && (arg.StartsWith("/") || arg.StartsWith("-")))
                {
                    int eq = arg.IndexOf('=');
                    if (eq < 0)
                        context.Parameters[arg.Substring(1)] = "true";
                    else
                        context.Parameters[arg.Substring(1, eq - 1)] = arg.Substring(eq + 1);
                }
                else
                    assemblies.Add(arg);
            }
            if (assemblies.Count == 0)
            {
                Console.WriteLine("Usage: InstallUtil [/name=value ...] assembly ...");
                return 1;
            }

            try
            {
                foreach (string path in assemblies)
                {
                    Console.WriteLine("Running a transacted installation of {0}.", path);
                    foreach (Type t in Assembly.LoadFrom(path).GetTypes())
                    {
                        if (!t.IsPublic || t.IsAbstract || !t.IsSubclassOf(typeof(Installer)))
                            continue;
                        RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(t, typeof(RunInstallerAttribute));
                        if (run == null || !run.RunInstaller)
                            continue;
                        Installer installer = (Installer)Activator.CreateInstance(t);
                        installer.Context = context;
                        Install(installer, new Hashtable());
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("An exception occurred during the Install phase.");
                for (; e != null; e = e.InnerException)
                {
                    if (e is TargetInvocationException)
                        continue;
                    Console.WriteLine("{0}: {1}", e.GetType().FullName, e.Message);
                }
                return 1;
            }
            Console.WriteLine("The Install phase completed successfully.");
            return 0;
        }

        private static void Install(Installer installer, IDictionary stateSaver)
        {
            Call(installer, "OnBeforeInstall", stateSaver);
            EventLogInstaller log = installer as EventLogInstaller;
            if (log != null && !EventLog.SourceExists(log.Source))
                EventLog.CreateEventSource(log.Source, log.Log);
            foreach (Installer child in installer.Installers)
            {
                child.Context = installer.Context;
                Install(child, new Hashtable());
            }
            Call(installer, "OnAfterInstall", stateSaver);
        }

        private static void Call(Installer installer, string hook, IDictionary stateSaver)
        {
            MethodInfo m = installer.GetType().GetMethod(hook, BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(IDictionary) }, null);
            m.Invoke(installer, new object[] { stateSaver });
        }
    }
}
