using System;
using System.Diagnostics;
using System.IO;

namespace Enterprise.Tests
{
    /// <summary>Where the built programs are, and how they are started: as their users start them.</summary>
    static class Env
    {
        public static readonly string root = find_root();
        public static readonly string bin = Path.Combine(root, "bin");

        static string find_root()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Enterprise.sln"))) { dir = Path.GetDirectoryName(dir.TrimEnd('/')); }
            return dir;
        }

        /// <summary>Runs a program of bin/ under mono and returns what it printed.</summary>
        public static string run(string exe, params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(bin, exe) + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a.Replace("\"", "\\\"") + "\"")));
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        /// <summary>Runs a statement on the MariaDB database emr.</summary>
        public static void mariadb(string sql)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mysql", "-uagent -pagentpw -h127.0.0.1 emr");
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = true;
            using (Process p = Process.Start(psi))
            {
                p.StandardInput.WriteLine(sql);
                p.StandardInput.Close();
                p.WaitForExit();
            }
        }
    }
}
