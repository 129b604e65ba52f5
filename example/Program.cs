using System;
using System.Collections;
using System.Configuration.Install;

namespace QUALAVEX.Mongo.Start.Example
{
    /// <summary>
    /// Plays the Windows setup that runs StartMongo as a custom action: each /name=value argument
    /// becomes a parameter, then Install and Commit run, or Uninstall when /u is given.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            var installer = new StartMongo();
            installer.Context = new InstallContext();
            foreach (var arg in args)
            {
                var eq = arg.IndexOf('=');
                if (arg.StartsWith("/") && eq > 0)
                    installer.Context.Parameters[arg.Substring(1, eq - 1)] = arg.Substring(eq + 1);
            }

            if (Array.IndexOf(args, "/u") >= 0)
            {
                installer.Uninstall(null);
                return;
            }
            var state = new Hashtable();
            installer.Install(state);
            installer.Commit(state);
        }
    }
}
