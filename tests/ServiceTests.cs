using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace Enterprise.Tests
{
    public class JumpAgentServiceTests
    {
        [Fact]
        public void JumpAgent_starts_an_agent_per_key_and_their_workers_export_into_S3()
        {
            string run = Guid.NewGuid().ToString("N");
            Env.mariadb("CREATE TABLE IF NOT EXISTS svc_rows (id INT PRIMARY KEY, name VARCHAR(50)); REPLACE INTO svc_rows VALUES (1,'Ann');");
            foreach (string agent in new[] { "agent1", "agent2" })
            {
                Env.s3_put("agent-settings", agent + "/workers.json", "[{\"queue_name\":\"q\",\"s3_bucket\":\"exports\",\"s3_sub_bucket\":\"" + run + "/" + agent + "\",\"s3_region\":\"us-east-1\",\"element_name\":\"svc_" + agent + "\",\"sql_statement\":\"SELECT id, name FROM svc_rows\",\"query_interval\":3600,\"run_immediately\":\"true\",\"active_ind\":true,\"start_time\":\"\"}]");
            }
            string log = Path.Combine(Env.bin, "Log.txt");
            int before = Env.read(log).Length;

            string lock_file = Env.start_service(Env.bin, "JumpAgent.exe", Path.Combine(Path.GetTempPath(), run + ".cmd"));
            try
            {
                Assert.True(Env.wait_for(() => Env.s3_keys("exports", run).Count == 2, 60), "both agents' exports in S3");
                Assert.Contains("Service Started", Env.read(log).Substring(before));
                DateTime heartbeat = DateTime.ParseExact(Env.read(Path.Combine(Env.bin, "jumpagent_timer.log")).Trim(), "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                Assert.True(Math.Abs((DateTime.UtcNow - heartbeat).TotalMinutes) < 2);
                Assert.True(File.Exists(Path.Combine(Env.bin, "JumpAgentMonitor", "JumpAgent Monitor.exe")));
            }
            finally
            {
                Env.stop_service(lock_file);
            }
            Assert.True(Env.wait_for(() => Env.read(log).Substring(before).Contains("Service Stopped"), 10));
        }
    }

    /// <summary>
    /// Starts JumpAgent Restart and two JumpAgent Monitor layouts and waits for their first
    /// 60-second tick.
    /// </summary>
    public class ServicesAfterOneTick : IDisposable
    {
        public readonly string update = "restart_probe_" + Guid.NewGuid().ToString("N") + ".txt";
        public readonly string restart_cmd = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".cmd");
        public readonly string monitor_a = layout(DateTime.UtcNow.AddMinutes(-20).ToString("yyyyMMddHHmmss"), DateTime.UtcNow.AddMinutes(30).ToString("yyyyMMddHHmmss"));
        public readonly string monitor_b = layout("not a time", DateTime.UtcNow.AddMinutes(-15).ToString("yyyyMMddHHmmss"));
        public readonly int restart_log_start;
        private readonly string[] locks;

        /// <summary>A folder as the agent installs it, the monitor in JumpAgentMonitor/ below it.</summary>
        static string layout(string agent_timestamp, string restart_timestamp)
        {
            string dir = Path.Combine(Path.GetTempPath(), "monitor-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "JumpAgentMonitor"));
            // As built, or moved by a JumpAgent that has started (perhaps while this copies).
            string[] monitor = { Path.Combine(Env.bin, "JumpAgent Monitor.exe"), Path.Combine(Env.bin, "JumpAgentMonitor", "JumpAgent Monitor.exe") };
            Env.wait_for(() => { File.Copy(monitor.First(File.Exists), Path.Combine(dir, "JumpAgentMonitor", "JumpAgent Monitor.exe"), true); return true; }, 10);
            File.Copy(Path.Combine(Env.bin, "JumpAgentRestart.bat"), Path.Combine(dir, "JumpAgentRestart.bat"));
            File.Copy(Path.Combine(Env.bin, "JumpAgentRestartRestart.bat"), Path.Combine(dir, "JumpAgentRestartRestart.bat"));
            File.WriteAllText(Path.Combine(dir, "jumpagent_timer.log"), agent_timestamp);
            File.WriteAllText(Path.Combine(dir, "jumpagentrestart_timer.log"), restart_timestamp);
            return dir;
        }

        public ServicesAfterOneTick()
        {
            Env.s3_put("agent-bucket", "restart_agent_updates/" + update, "new agent file");
            restart_log_start = Env.read(Path.Combine(Env.bin, "Log.txt")).Length;
            locks = new[]
            {
                Env.start_service(Env.bin, "JumpAgentRestart.exe", restart_cmd),
                Env.start_service(Path.Combine(monitor_a, "JumpAgentMonitor"), "JumpAgent Monitor.exe", Path.Combine(monitor_a, "cmd.log")),
                Env.start_service(Path.Combine(monitor_b, "JumpAgentMonitor"), "JumpAgent Monitor.exe", Path.Combine(monitor_b, "cmd.log")),
            };
            Env.wait_for(() => Env.read(restart_cmd) != "" && File.Exists(Path.Combine(monitor_a, "JumpAgentMonitor", "MonitorTimerLog.txt")) && File.Exists(Path.Combine(monitor_b, "JumpAgentMonitor", "MonitorTimerRLog.txt")), 100);
            System.Threading.Thread.Sleep(2000);
        }

        public void Dispose()
        {
            foreach (string lock_file in locks) { Env.stop_service(lock_file); }
            File.Delete(Path.Combine(Env.bin, update));
        }
    }

    public class MonitorAndRestartServiceTests : IClassFixture<ServicesAfterOneTick>
    {
        private readonly ServicesAfterOneTick services;
        public MonitorAndRestartServiceTests(ServicesAfterOneTick services) { this.services = services; }

        [Fact]
        public void JumpAgent_Restart_writes_its_heartbeat_applies_an_update_once_and_restarts_the_agent()
        {
            Assert.Equal("new agent file", Env.read(Path.Combine(Env.bin, services.update)));
            Assert.Empty(Env.s3_keys("agent-bucket", "restart_agent_updates/" + services.update));
            Assert.Contains("JumpAgentRestart.bat\"", Env.read(services.restart_cmd));
            Assert.Contains("JumpAgentRestart Service Started", Env.read(Path.Combine(Env.bin, "Log.txt")).Substring(services.restart_log_start));
            DateTime heartbeat = DateTime.ParseExact(Env.read(Path.Combine(Env.bin, "jumpagentrestart_timer.log")).Trim(), "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            Assert.True(Math.Abs((DateTime.UtcNow - heartbeat).TotalMinutes) < 2);
        }

        [Fact]
        public void The_monitor_restarts_a_stale_agent_through_cmd_exe_and_not_one_with_a_future_time()
        {
            string monitor = Path.Combine(services.monitor_a, "JumpAgentMonitor");

            Assert.Contains("Restarting JumpAgent", Env.read(Path.Combine(monitor, "MonitorTimerLog.txt")));
            Assert.Contains("\"" + monitor + "/..\\JumpAgentRestart.bat\"", Env.read(Path.Combine(services.monitor_a, "cmd.log")));
            Assert.DoesNotContain("Restarting", Env.read(Path.Combine(monitor, "MonitorTimerRLog.txt")));
            Assert.DoesNotContain("JumpAgentRestartRestart.bat", Env.read(Path.Combine(services.monitor_a, "cmd.log")));
        }

        [Fact]
        public void The_monitor_never_restarts_on_a_malformed_time_and_restarts_a_stale_JumpAgent_Restart()
        {
            string monitor = Path.Combine(services.monitor_b, "JumpAgentMonitor");

            Assert.Contains("FormatException", Env.read(Path.Combine(monitor, "MonitorTimerLog.txt")));
            Assert.DoesNotContain("Restarting JumpAgent\n", Env.read(Path.Combine(monitor, "MonitorTimerLog.txt")));
            Assert.Contains("Restarting JumpAgentRestart", Env.read(Path.Combine(monitor, "MonitorTimerRLog.txt")));
            Assert.Contains("JumpAgentRestartRestart.bat\"", Env.read(Path.Combine(services.monitor_b, "cmd.log")));
        }
    }
}
