/*
 * Opens a Windows Installer package as a session, sets the NAME=value arguments as session
 * properties, then invokes one public static method of CustomActions that carries
 * CustomActionAttribute, looked up by name through reflection. The properties are set before the
 * call so that the action can read them. The ActionResult is printed, and the exit code is 0 for
 * Success and 1 for anything else, including bad arguments.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Deployment.WindowsInstaller;

namespace syvetra
{
    // Does the part of Windows Installer for one custom action:
    // RunAction <package.msi> <CustomAction> [NAME=value ...]
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2) { Console.WriteLine("Запуск: RunAction <package.msi> <CustomAction> [NAME=value ...]"); return 1; }
            // Only public static methods are found here; the attribute check below keeps plain
            // helpers from being run by name.
            MethodInfo action = typeof(CustomActions).GetMethod(args[1], BindingFlags.Public | BindingFlags.Static);
            if (action == null || !action.IsDefined(typeof(CustomActionAttribute), false)) { Console.WriteLine($"'{args[1]}' не является пользовательским действием"); return 1; }

            // The engine keeps the full path of the package in OriginalDatabase.
            using (Session session = Installer.OpenPackage(Path.GetFullPath(args[0]), true))
            {
                for (int i = 2; i < args.Length; i++)
                {
                    // The split is at the first '=', so a value may contain '=': "A=b=c" sets A to
                    // "b=c".
                    int split = args[i].IndexOf('=');
                    session[args[i].Substring(0, split)] = args[i].Substring(split + 1);
                }
                // The session is passed as the method's only argument, and the return value is
                // cast to ActionResult.
                ActionResult result = (ActionResult)action.Invoke(null, new object[] { session });
                Console.WriteLine(result);
                return result == ActionResult.Success ? 0 : 1;
            }
        }
    }
}
