/*
 * Parses the command line for a page, an optional site root and a quiet switch, then resolves the
 * root folder and the page within it, exiting with an error code if either can't be found. It then
 * starts the development web server from the runtime folder on a random port, serving that root.
 * Finally it opens the page's localhost URL through the shell so the default browser shows it.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace LocalWebLaunch
{
    class Program
    {
        /// <summary>
        /// Looked for in the runtime's installation folder; its /path and /port arguments are built
        /// in Main.
        /// </summary>
        private const string WebServerName = "WebDev.WebServer.Exe";
        private const string RootParam = "/root:";
        /// <summary>
        /// Matched as a prefix ignoring case, so any argument starting with /q, such as /quiet,
        /// turns output off.
        /// </summary>
        private const string QuietParam = "/q";

        static int Main(string[] args)
        {
            string rootParam = null;
            string fileParam = null;    
            bool quiet = false;

            // Null entries are skipped, and any argument that is neither switch becomes the page,
            // so with several the last one wins.
            foreach (string arg in args)
            {
                if (arg != null)
                {
                    if (arg.StartsWith(RootParam, StringComparison.InvariantCultureIgnoreCase))
                    {
                        rootParam = arg.Substring(RootParam.Length).Trim();
                    }
                    else if (arg.StartsWith(QuietParam, StringComparison.InvariantCultureIgnoreCase))
                    {
                        quiet = true;
                    }
                    else
                    {
                        fileParam = arg;
                    }
                }
            }

            // Exit codes are 1 for usage, 2 when the root, page or server is not found, and 0 once
            // both processes are started.
            if(fileParam == null)
            {
                Console.WriteLine("Usage: LocalWebLaunch [file to launch] /root:[website root] /q");
                Console.WriteLine("/root: the path to use for the website root");
                Console.WriteLine("/q: quiet");
                return 1;
            }

            string root = GetRootPath(rootParam);
            if(root == null)
            {
                Console.Write(string.Format("Error: Couldn't find website root {0}", rootParam));
                return 2;
            }
 
            string file = GetFilePath(fileParam, root);

            if(file == null)
            {
                Console.Write(string.Format("Error: Couldn't find file {0}", fileParam));
                return 2;
            }

            // typeof(Object).Assembly is the core library, so this is the folder the runtime is
            // installed in.
            string webServerPath = Path.GetDirectoryName(typeof(Object).Assembly.Location);
            webServerPath = Path.Combine(webServerPath, WebServerName);
            if(!File.Exists(webServerPath))
            {
                Console.WriteLine("Error: couldn't find webserver.");
                return 2;
            }

            // generate a random port from 10000 to 20000
            int port = new Random(Environment.TickCount).Next(10000, 20000);
            // Next's upper bound is exclusive, so the port falls between 10000 and 19999.
            Process webServerProcess = new Process();
            webServerProcess.StartInfo.FileName = webServerPath;
            // Backslashes that end the root are doubled so that they don't escape the closing quote.
            webServerProcess.StartInfo.Arguments = string.Format("/path:\"{0}{1}\" /port:{2}", root, new string('\\', root.Length - root.TrimEnd('\\').Length), port);
            // prevent the console window from opening
            webServerProcess.StartInfo.UseShellExecute = false;
            // CreateNoWindow only takes effect when UseShellExecute is false, so both settings are
            // needed.
            webServerProcess.StartInfo.CreateNoWindow = true;

            if (!quiet)
            {
                Console.WriteLine(string.Format("Launching webserver: {0} {1}", webServerPath, webServerProcess.StartInfo.Arguments));
            }
            // Neither process is waited on, so Main returns as soon as both are started.
            webServerProcess.Start();

            Process browserProcess = new Process();
            string fileUrl = file;
            if (fileUrl.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                fileUrl = fileUrl.Substring(root.Length);
            }
            fileUrl = fileUrl.Replace("\\", "/");
            if(fileUrl.StartsWith("/"))
            {
                fileUrl = fileUrl.Substring(1);
            }
            fileUrl = string.Format("http://localhost:{0}/{1}", port, fileUrl);
            browserProcess.StartInfo.FileName = fileUrl;            
            // Shell execution hands the URL to the default browser instead of running it as a
            // program.
            browserProcess.StartInfo.UseShellExecute = true;
            if (!quiet)
            {
                Console.WriteLine(string.Format("Launching browser: {0}", fileUrl));
            }
            browserProcess.Start();

            return 0;
        }

        /// <summary>
        /// With no root given, the current directory is used; a rooted existing folder is kept;
        /// otherwise the name is tried under the current directory, and null means not found.
        /// </summary>
        private static string GetRootPath(string rootParam)
        {
            if(rootParam == null)
            {
                return Environment.CurrentDirectory;
            }

            if(Path.IsPathRooted(rootParam) && Directory.Exists(rootParam))
            {                           
                return rootParam;
            }

            string guess = Path.Combine(Environment.CurrentDirectory, rootParam);
            if(Directory.Exists(guess))
            {
                return guess;
            }

            return null;
        }

        /// <summary>
        /// Tries the path as given if rooted, then under the root, then under the current
        /// directory, and returns the first file that exists or null.
        /// </summary>
        private static string GetFilePath(string fileParam, string root)
        {
            if (Path.IsPathRooted(fileParam) && File.Exists(fileParam))
            {
                return fileParam;
            }

            string guess = fileParam;
            if (root != null)
            {
                guess = Path.Combine(root, fileParam);
            }

            if (File.Exists(guess))
            {
                return guess;
            }

            guess = Path.Combine(Environment.CurrentDirectory, fileParam);
            if (File.Exists(guess))
            {
                return guess;
            }

            return null;
        }
    }
}
