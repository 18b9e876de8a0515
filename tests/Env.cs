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

        /// <summary>The buckets that the agent's settings name, made in the S3 stand-in once.</summary>
        static Env()
        {
            using (var client = s3())
            {
                foreach (string bucket in new[] { "agent-bucket", "agent-settings", "exports", "roi", "galnetix", "hjdwimport-failover" }) { client.PutBucket(bucket); }
            }
        }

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

        /// <summary>Settings as the API stand-in gives them, for the engine named.</summary>
        public static QualeRo.GVariables gv(string db_type = "MYSQL")
        {
            QualeRo.GVariables gv = new QualeRo.GVariables();
            gv.DBtype = db_type;
            gv.DataSource = "127.0.0.1";
            gv.DataSourcePort = db_type.StartsWith("POSTGRESQL") ? "5432" : "3306";
            gv.DBname = db_type.StartsWith("ADVANTAGEDB") ? @"\\emrserver\data\emr.add" : "emr";
            gv.DBUsername = "agent";
            gv.DBPassword = "agentpw";
            gv.AWS_ACCESS_KEY = gv.AWS_SECRET_KEY = gv.AWS_SESSION_TOKEN = "testing";
            gv.AWS_BUCKET = "agent-bucket";
            gv.AWS_SUB_BUCKET = "agent1";
            gv.AWS_region_name = "us-east-1";
            gv.processFolder = Path.Combine(Path.GetTempPath(), "jumpagent-tests", Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(gv.processFolder);
            return gv;
        }

        /// <summary>The S3 stand-in, as the agent reaches it.</summary>
        public static Amazon.S3.AmazonS3Client s3()
        {
            return new Amazon.S3.AmazonS3Client("testing", "testing", "testing", Amazon.RegionEndpoint.USEast1);
        }

        /// <summary>Puts a text object into the S3 stand-in.</summary>
        public static void s3_put(string bucket, string key, string text)
        {
            using (var client = s3())
            {
                client.PutObject(new Amazon.S3.Model.PutObjectRequest { BucketName = bucket, Key = key, ContentBody = text });
            }
        }

        /// <summary>The keys under a prefix in the S3 stand-in.</summary>
        public static System.Collections.Generic.List<string> s3_keys(string bucket, string prefix)
        {
            using (var client = s3())
            {
                return client.ListObjects(new Amazon.S3.Model.ListObjectsRequest { BucketName = bucket, Prefix = prefix }).S3Objects.ConvertAll(o => o.Key);
            }
        }

        /// <summary>
        /// Starts a service as mono-service does, from its own folder, recording what it hands to
        /// the cmd.exe stand-in in cmd_record; returns its lock file, which holds its process id.
        /// </summary>
        public static string start_service(string folder, string exe, string cmd_record)
        {
            string lock_file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".lock");
            ProcessStartInfo psi = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/mono-service.exe -l:" + lock_file + " \"" + exe + "\"");
            psi.UseShellExecute = false;
            psi.WorkingDirectory = folder;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["CMD_EXE_RECORD"] = cmd_record;
            psi.EnvironmentVariables["PATH"] = Path.Combine(root, "stubs") + ":" + psi.EnvironmentVariables["PATH"];
            Process.Start(psi);
            return lock_file;
        }

        /// <summary>Stops a service as its users do, with a TERM signal to the process in its lock file.</summary>
        public static void stop_service(string lock_file)
        {
            if (File.Exists(lock_file))
            {
                Process.Start("kill", File.ReadAllText(lock_file).Trim()).WaitForExit();
            }
        }

        /// <summary>Waits, up to seconds, for the condition.</summary>
        public static bool wait_for(Func<bool> condition, int seconds)
        {
            for (int i = 0; i < seconds * 2; i++)
            {
                try { if (condition()) { return true; } } catch (Exception) { }
                System.Threading.Thread.Sleep(500);
            }
            return condition();
        }

        public static string read(string path) { return File.Exists(path) ? File.ReadAllText(path) : ""; }

        /// <summary>What the JumpStart API stand-in has been sent, one JSON object a request.</summary>
        public static System.Collections.Generic.List<Newtonsoft.Json.Linq.JObject> api_calls()
        {
            string path = Path.Combine(Environment.GetEnvironmentVariable("JUMPAGENT_CI_STATE") ?? "/tmp/jumpagent-ci", "api_calls.jsonl");
            return new System.Collections.Generic.List<Newtonsoft.Json.Linq.JObject>(Array.ConvertAll(File.ReadAllLines(path), Newtonsoft.Json.Linq.JObject.Parse));
        }

        public const string api = "http://127.0.0.1:8680/jumpagent";

        /// <summary>Runs a statement on the MariaDB database emr.</summary>
        public static void mariadb(string sql) { feed("mysql", "-uagent -pagentpw -h127.0.0.1 emr", sql); }

        /// <summary>Runs a statement on the PostgreSQL database emr.</summary>
        public static void psql(string sql) { feed("psql", "-q postgresql://agent:agentpw@127.0.0.1/emr", sql); }

        static void feed(string program, string args, string sql)
        {
            ProcessStartInfo psi = new ProcessStartInfo(program, args);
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

namespace Enterprise.Tests
{
    static class BaseDirectory
    {
        /// <summary>
        /// The test host under Mono, like mono-service, gives a base directory without the
        /// trailing separator that CalreLio's paths expect.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void fix_base_directory()
        {
            AppDomainSetup setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(AppDomain.CurrentDomain);
            if (setup != null && !setup.ApplicationBase.EndsWith(Path.DirectorySeparatorChar.ToString())) { setup.ApplicationBase += Path.DirectorySeparatorChar; }
        }
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}
