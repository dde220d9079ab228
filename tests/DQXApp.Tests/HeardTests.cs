/*
 * Tests for the log of heard phrases. The first test lets the app's own online check switch
 * recording on, records one phrase, then points DQXAPP_SERVER at a local HttpListener so the JSON
 * that Flush posts can be read back. The second test drives Record directly. It checks that
 * nothing is kept before recording is on or when the raw text is empty, that fields are trimmed
 * and clamped, that an id is created, that a batch goes out at five events, and that the daily cap
 * holds.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

// 聞こえた言葉の記録と送信。
public class HeardTests
{
    [Fact]
    public void HeardPhraseIsQueuedAndFlushedToTheServer()
    {
        var app = Env.App();
        string was = Environment.GetEnvironmentVariable("DQXAPP_SERVER");
        // Binding to port 0 makes the system pick a free loopback port; the listener is stopped at
        // once so the HttpListener below can take that port.
        var sock = new TcpListener(IPAddress.Loopback, 0); sock.Start();
        int port = ((IPEndPoint)sock.LocalEndpoint).Port; sock.Stop();
        var catcher = new HttpListener();
        try
        {
            // 送ってよいかは stubs/OnlineServer に聞く（{"on": true}）
            Assert.False(app.Heard.On);
            // CheckAsync answers through AppMain.Invoke, so On only turns true while messages are
            // pumped; 15 seconds allows for a slow server.
            app.Heard.CheckAsync();
            Assert.True(Env.Pump(() => app.Heard.On, 15000));
            // Env.App turns sending off; it is turned back on here so that Flush really posts.
            app.Heard.NoSendForTest = false;
            app.Heard.Record("delmeze", "コール", "call", "match", 0.9, 0.94);
            Assert.Equal(1, app.Heard.Pending);

            // 届いた本文を見るため、送り先だけ手元の受け口にする
            catcher.Prefixes.Add("http://127.0.0.1:" + port + "/");
            catcher.Start();
            HttpListenerContext ctx = null;
            // GetContext blocks, so it waits on a pool thread; the empty catch absorbs the
            // exception raised when catcher.Close in finally ends a wait that never got a request.
            System.Threading.ThreadPool.QueueUserWorkItem(_ => { try { ctx = catcher.GetContext(); } catch { } });
            // Set before Flush, so the post goes to the catcher instead of the real server;
            // finally puts the earlier value back.
            Environment.SetEnvironmentVariable("DQXAPP_SERVER", "http://127.0.0.1:" + port);
            app.Heard.Flush();
            // Pending is already zero when Flush returns, while the request only arrives later, so
            // the queue is emptied before the send finishes.
            Assert.Equal(0, app.Heard.Pending);
            Assert.True(Env.Pump(() => ctx != null, 15000));
            string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
            ctx.Response.Close();
            Assert.Equal("POST /api/heard", ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath);
            Assert.Contains("\"events\":[{", body);
            Assert.Contains("\"raw\":\"コール\"", body);
            Assert.Contains("\"did\":\"" + app.S.HeardId + "\"", body);
        }
        finally
        {
            Environment.SetEnvironmentVariable("DQXAPP_SERVER", was);
            catcher.Close();
            app.Quit();
        }
    }

    [Fact]
    public void RecordNeedsOnCutsFieldsAndCapsTheDay()
    {
        var app = Env.App();
        try
        {
            var h = app.Heard;
            // Dropped because On is still false; the next Record is dropped because its raw text
            // is empty.
            h.Record("delmeze", "コール", "call", "match", 0.9, 0.9);   // まだ許しを得ていない
            h.ForceOnForTest(true);
            h.Record("delmeze", "", "call", "match", 0.9, 0.9);
            Assert.Equal(0, h.Pending);
            // No id exists yet, so neither dropped call created one.
            Assert.Equal("", app.S.HeardId);

            // Worked limits: page 20 → 16 chars, raw is trimmed then 130 → 120, keys 71 → 60, near
            // is the part before the comma cut from 30 to 24, reason 20 → 16, conf 1.7 → 1.0 and
            // sens -0.5 → 0.0.
            h.Record(new string('p', 20), "  " + new string('あ', 130) + " ", new string('k', 30) + "," + new string('x', 40),
                     new string('r', 20), 1.7, -0.5);
            var ev = h.PeekForTest().Single();
            Assert.Equal(new string('p', 16), ev["page"]);
            Assert.Equal(new string('あ', 120), ev["raw"]);
            Assert.Equal(60, ((string)ev["keys"]).Length);
            Assert.Equal(new string('k', 24), ev["near"]);
            Assert.Equal(new string('r', 16), ev["reason"]);
            Assert.Equal(1.0, Convert.ToDouble(ev["conf"]));
            Assert.Equal(0.0, Convert.ToDouble(ev["sens"]));
            // The first kept event creates a 12-character id, saves it in settings and stamps it
            // on the event.
            Assert.Equal(12, app.S.HeardId.Length);
            Assert.Equal(app.S.HeardId, ev["did"]);

            // 5件たまると送る（試験では捨てる）。1日300件まで
            for (int i = 0; i < 3; i++) h.Record("delmeze", "コール", "call", "match", 0.9, 0.9);
            // One kept event plus three makes four, still under the batch size.
            Assert.Equal(4, h.Pending);
            h.Record("delmeze", "コール", "call", "match", 0.9, 0.9);
            // The fifth event triggers a send; with NoSendForTest the batch is discarded, but the
            // queue still empties.
            Assert.Equal(0, h.Pending);
            // 5 kept so far plus 297 more is 302 attempts; only 300 (DayMax) are counted and the
            // last two are refused. Because 300 is a multiple of five, nothing is left pending.
            for (int i = 0; i < 297; i++) h.Record("delmeze", "コール", "call", "match", 0.9, 0.9);
            Assert.Equal(HeardLog.DayMax, h.DayCount);
            Assert.Equal(0, h.Pending);
        }
        finally { app.Quit(); }
    }
}
