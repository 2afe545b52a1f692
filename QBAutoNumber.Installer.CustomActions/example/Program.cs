/*
 * Runs StartQBMsg's installer steps from the command line in place of Windows Installer. The first
 * argument picks install (followed at once by commit), rollback or uninstall, and an optional
 * second argument becomes the context's "dir" parameter. The exit code is 0 once a step has run
 * and 1 for a missing or unknown action.
 */
using System;
using System.Collections;
using System.Configuration.Install;

namespace QBAutoNumber.Installer.CustomActions.Host
{
    /// <summary>
    /// The installer's host example: does Windows Installer's part for StartQBMsg and no more.
    /// Usage: install|rollback|uninstall [targetDir]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            StartQBMsg installer = new StartQBMsg();
            // The context has to be set before any step runs, because the "dir" parameter is read
            // from it; without a second argument no "dir" is set, and the tests show the
            // assembly's own folder is used then.
            installer.Context = new InstallContext();
            if (args.Length > 1)
            {
                installer.Context.Parameters["dir"] = args[1];
            }
            // Each run starts with a new, empty state, so rollback and uninstall never see
            // anything an earlier install stored in it.
            Hashtable state = new Hashtable();
            switch (args.Length > 0 ? args[0] : "")
            {
                case "install":
                    installer.Install(state);
                    installer.Commit(state);
                    return 0;
                case "rollback":
                    installer.Rollback(state);
                    return 0;
                case "uninstall":
                    installer.Uninstall(state);
                    return 0;
                default:
                    Console.WriteLine("Usage: install|rollback|uninstall [targetDir]");
                    return 1;
            }
        }
    }
}
