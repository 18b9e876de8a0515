using System;
using System.IO;
using System.Linq;
using CalreLio;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>Datavant, the JumpStart API and JumpConnect, and the VPN, as the agent calls them.</summary>
    public class AgentCallTests
    {
        static readonly string datavant = Path.Combine(Env.root, "stubs", "datavant");

        static QualeRo.GVariables agent()
        {
            var gv = Env.gv();
            gv.apiAddress = Env.api;
            gv.apiSecretKey = "agent-key-1";
            gv.client_id = "21";
            gv.AWS_SUB_BUCKET = Guid.NewGuid().ToString("N");
            return gv;
        }

        [Fact]
        public void Datavant_tokenization_uploads_the_input_the_tokens_and_logs_and_queues_a_Redshift_load()
        {
            var gv = agent();
            string input = gv.processFolder + "demo.txt", output = gv.processFolder + "demo_deid.txt";
            File.WriteAllText(input, "Ann|Lee|1970-01-02\nBo|Chan|1981-03-04\n");

            bool done = filefunc.datavant_tokenization_v4(gv, new webFunctions(), new s3Function(), "COPY t FROM 's3://%%bucket_name%%/%%sub_bucket%%/%%s3_filename%%' -- %%client_id%% %%aws_region_name%%", "exports", gv.AWS_SUB_BUCKET, "us-east-1", "pw", datavant, gv.processFolder + "auth.txt", "org", "cfg", "", input, output, gv.processFolder + "dev.log", gv.processFolder + "token.log");

            Assert.True(done);
            Assert.Equal(new[] { "demo.txt", "demo_deid.txt", "dev.log", "token.log" }, Env.s3_keys("exports", gv.AWS_SUB_BUCKET).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Single(Env.s3_keys(gv.AWS_BUCKET, gv.AWS_SUB_BUCKET + "/demo_deid.txt"));
            Assert.Contains(Env.api_calls(), c => c["fields"]["method_name"]?.ToString() == "insertRSQueue" && c["fields"]["full_filename"].ToString() == "demo_deid.txt"
                && c["fields"]["redshift_query"].ToString() == "COPY t FROM 's3://agent-bucket/" + gv.AWS_SUB_BUCKET + "/demo_deid.txt' -- 21 us-east-1");
            Assert.False(File.Exists(input) || File.Exists(output));
        }

        [Fact]
        public void Datavant_tokenization_keeps_the_files_whose_upload_failed()
        {
            var gv = agent();
            gv.FAILOVER_BUCKET = "no-such-failover-bucket";
            string input = gv.processFolder + "demo.txt", output = gv.processFolder + "demo_deid.txt";
            File.WriteAllText(input, "Ann|Lee|1970-01-02\n");

            Assert.True(filefunc.datavant_tokenization_v4(gv, new webFunctions(), new s3Function(), "", "no-such-bucket", gv.AWS_SUB_BUCKET, "us-east-1", "pw", datavant, gv.processFolder + "auth.txt", "org", "cfg", "", input, output, gv.processFolder + "dev.log", gv.processFolder + "token.log"));

            Assert.True(File.Exists(input) && File.Exists(output) && File.Exists(gv.processFolder + "dev.log") && File.Exists(gv.processFolder + "token.log"));
        }

        [Fact]
        public async System.Threading.Tasks.Task The_Datavant_calls_read_all_that_the_tool_prints()
        {
            var gv = agent();
            string noisy = gv.processFolder + "noisy-tool";
            File.WriteAllText(noisy, "#!/bin/sh\nhead -c 300000 /dev/zero | tr '\\0' x\n");
            System.Diagnostics.Process.Start("chmod", "+x " + noisy).WaitForExit();
            string x = gv.processFolder + "x.txt";

            var calls = System.Threading.Tasks.Task.Run(() => filefunc.datavant_deid_v4(noisy, gv.processFolder + "no-auth.txt", "org", "cfg", x, x, x, x)
                && filefunc.datavant_deid("pw", noisy, "auth", "org", "cfg", x, x, x, x) && filefunc.datavant_link("pw", noisy, "auth", "org", x, x, "partner"));

            Assert.Same(calls, await System.Threading.Tasks.Task.WhenAny(calls, System.Threading.Tasks.Task.Delay(60000)));
            Assert.True(await calls);
        }

        [Fact]
        public void The_older_Datavant_calls_tokenize_and_link_through_the_tool()
        {
            var gv = agent();
            File.WriteAllText(gv.processFolder + "in.txt", "Ann|Lee\n");

            Assert.True(filefunc.datavant_deid("pw", datavant, "auth", "org", "cfg", gv.processFolder + "in.txt", gv.processFolder + "deid.txt", gv.processFolder + "d.log", gv.processFolder + "t.log"));
            Assert.True(filefunc.datavant_link("pw", datavant, "auth", "org", gv.processFolder + "deid.txt", gv.processFolder + "link.txt", "partner"));
            Assert.False(filefunc.datavant_deid_v4(gv.processFolder + "no-such-tool", "auth", "org", "cfg", gv.processFolder + "in.txt", gv.processFolder + "x.txt", "", ""));

            Assert.Single(File.ReadAllLines(gv.processFolder + "deid.txt"));
            Assert.Single(File.ReadAllLines(gv.processFolder + "link.txt"));
        }

        [Fact]
        public void JumpConnect_posts_carry_their_hj_data()
        {
            var gv = agent();
            var web = new webFunctions();
            gv.jumpConnectAddress = Env.api.Replace("jumpagent", "jumpconnect");
            string run = Guid.NewGuid().ToString("N");

            Assert.True(web.addDoctorSuggestion(gv, "{\"suggestion\":\"" + run + "\"}"));
            Assert.True(web.messageReply(gv, "{\"reply\":\"" + run + "\"}"));
            Assert.True(web.addNGDocuments(gv, "{\"documents\":\"" + run + "\"}"));
            gv.jumpConnectAddress = "http://127.0.0.1:1/closed";
            Assert.False(web.messageReply(gv, "{}"));

            var posted = Env.api_calls().Where(c => c["path"].ToString() == "/jumpconnect" && c["fields"]["hj_data"].ToString().Contains(run)).Select(c => c["fields"]["hj_data"].ToString());
            Assert.Equal(new[] { "{\"suggestion\":\"" + run + "\"}", "{\"reply\":\"" + run + "\"}", "{\"documents\":\"" + run + "\"}" }, posted);
        }

        [Fact]
        public void The_API_is_tried_at_the_retry_addresses_when_the_first_fails()
        {
            var gv = agent();
            var web = new webFunctions();
            // Failed calls keep their connection until collected; localhost keeps them out of
            // the other tests' connections to 127.0.0.1.
            gv.apiAddress = "http://localhost:8680/down";
            gv.apiAddress_retry = "http://localhost:8680/down/again";
            gv.apiAddress_retry2 = Env.api;

            string response = web.callApi(gv, "get_ja_settings", "agent-key-1", "");

            Assert.Equal("agent-bucket", Newtonsoft.Json.Linq.JObject.Parse(response)["response"][0]["aws_bucket"].ToString());
            gv.apiAddress_retry2 = gv.apiAddress_retry;
            Assert.Equal("", web.callApi(gv, "get_ja_settings", "agent-key-1", ""));
        }

        [Fact]
        public void The_VPN_connects_is_seen_and_disconnects_and_the_tunnel_rules_go_to_netsh()
        {
            var gv = agent();
            var vpn = new vpnFunctions();
            gv.vpn_host = "vpn.clinic.example";
            gv.vpn_name = "VPN-" + Guid.NewGuid().ToString("N");
            gv.DataSourcePort = "1433";
            gv.DataSourceNoInstance = "10.1.2.3";
            string netsh = Path.Combine(Path.GetTempPath(), gv.vpn_name + ".netsh");
            Environment.SetEnvironmentVariable("NETSH_RECORD", netsh);

            Assert.False(vpn.checkVpn(gv));
            Assert.True(vpn.connectVpn(gv));
            Assert.True(vpn.checkVpn(gv));
            Assert.Equal("", vpn.getVpnIp(gv));
            Assert.True(vpn.disconnectVpn(gv));
            Assert.False(vpn.checkVpn(gv));
            vpn.openTunnel(gv);
            vpn.closeTunnel(gv);

            Assert.True(Env.wait_for(() => File.ReadAllLines(netsh).Length == 2, 10));
            // netsh is started and not waited for, so the two calls may land in either order
            Assert.Equal(new[] { "interface portproxy add v4tov4 listenport=14336 connectport=1433 connectaddress=10.1.2.3", "interface portproxy delete v4tov4 listenport=14336" }, File.ReadAllLines(netsh).OrderBy(l => l));
        }

        [Fact]
        public void setDotRas_loads_DotRas_from_CalreLios_resources()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (string dll in new[] { "CalreLio.dll", "QualeRo.dll", "Enterprise.Tests.dll" }) { File.Copy(AppDomain.CurrentDomain.BaseDirectory + dll, Path.Combine(dir, dll)); }
            AppDomain domain = AppDomain.CreateDomain("no-DotRas", null, new AppDomainSetup { ApplicationBase = dir });
            try
            {
                domain.DoCallBack(InDomainWithoutDotRas.load_DotRas);
                Assert.Equal("DotRas.RasPhoneBook from bytes", domain.GetData("loaded"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

    }

    /// <summary>Runs in a domain whose folder has no DotRas.dll, so the runtime asks setDotRas's handler for it.</summary>
    static class InDomainWithoutDotRas
    {
        public static void load_DotRas()
        {
            new vpnFunctions().setDotRas();
            var assembly = System.Reflection.Assembly.Load("DotRas");
            AppDomain.CurrentDomain.SetData("loaded", assembly.GetType("DotRas.RasPhoneBook").FullName + (assembly.Location == "" ? " from bytes" : " from " + assembly.Location));
        }
    }
}
