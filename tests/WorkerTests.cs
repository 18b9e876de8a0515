using System;
using System.Linq;
using System.Threading;
using CalreLio;
using QualeRo;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>The worker as jaFunctions creates it, on a queue registered in the settings.</summary>
    public class WorkerTests
    {
        static WorkerTests()
        {
            Env.mariadb("CREATE TABLE IF NOT EXISTS wrk_rows (id INT PRIMARY KEY, name VARCHAR(50)); REPLACE INTO wrk_rows VALUES (1,'Ann');");
        }

        static worker start(GVariables gv, string queue, string bucket, string sub_bucket)
        {
            if (!gv.is_queue_exists(queue)) { gv.worker_queue.Add(new GVariables.worker_obj(queue, new ReaderWriterLock())); }
            return new worker(gv, queue, new sqlFunctions(), new s3Function(), bucket, sub_bucket, "us-east-1", "wrk_" + Guid.NewGuid().ToString("N"), "SELECT id, name FROM wrk_rows", 1, "true", true, "");
        }

        [Fact]
        public void A_result_that_did_not_change_is_uploaded_once()
        {
            string sub_bucket = Guid.NewGuid().ToString("N");

            string runs = "";
            using (worker w = start(Env.gv(), "q", "exports", sub_bucket))
            {
                runs = w.element_name + " Process Starts";
                Thread.Sleep(4500);
            }

            Assert.True(Env.read(AppDomain.CurrentDomain.BaseDirectory + "Log.txt").Split('\n').Count(l => l.Contains(runs)) >= 3);
            Assert.Single(Env.s3_keys("exports", sub_bucket));
        }

        [Fact]
        public void A_failed_upload_goes_to_the_failover_bucket_under_the_original_bucket_and_sub_bucket()
        {
            var gv = Env.gv();
            string sub_bucket = Guid.NewGuid().ToString("N");

            using (worker w = start(gv, "q", "no-such-bucket", sub_bucket))
            {
                Assert.True(Env.wait_for(() => Env.s3_keys(gv.FAILOVER_BUCKET, "no-such-bucket/" + sub_bucket + "/").Count > 0, 10));
            }
        }

        [Fact]
        public void A_worker_waits_while_another_holds_its_queue()
        {
            var gv = Env.gv();
            string sub_bucket = Guid.NewGuid().ToString("N");
            gv.worker_queue.Add(new GVariables.worker_obj("shared", new ReaderWriterLock()));
            var release = new ManualResetEvent(false);
            var holder = new Thread(() => { gv.get_lock("shared").AcquireWriterLock(Int32.MaxValue); release.WaitOne(); gv.get_lock("shared").ReleaseWriterLock(); });
            holder.Start();
            Thread.Sleep(200);

            using (worker w = start(gv, "shared", "exports", sub_bucket))
            {
                Thread.Sleep(3000);
                Assert.Empty(Env.s3_keys("exports", sub_bucket));
                release.Set();
                Assert.True(Env.wait_for(() => Env.s3_keys("exports", sub_bucket).Count == 1, 10));
            }
        }

        [Fact]
        public void After_failures_the_retry_delay_grows_exponentially_from_a_minute()
        {
            var delay = typeof(worker).GetMethod("exponential_backoff_delay", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            using (worker w = start(Env.gv(), "q", "exports", Guid.NewGuid().ToString("N")))
            {
                Assert.Equal(new object[] { 60001, 60002, 60004, 60008 }, new[] { 1, 2, 3, 4 }.Select(n => delay.Invoke(w, new object[] { n })));
            }
        }
    }
}
