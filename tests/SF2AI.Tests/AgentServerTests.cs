/*
 * Drives the agent server through AgentClient in two xunit tests that share one process-wide
 * ProjectPaths.Root, so their collection runs without parallelism. The first test points the root
 * at a temporary agent tree and has the client start the server. It then posts an ask and checks
 * that its state says it cannot be done, and expects stopping and starting training to fail with
 * 409 and 503. Last, it shuts the server down and waits for it to exit. The second test runs the
 * launcher shell, kills the agent child and waits for the shell's texts to report the loss and the
 * reconnection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SF2AI.Agents.AgentBridge;
using SF2AI.Core;
using Xunit;

namespace SF2AI.Tests
{
    // ProjectPaths.Root is process-wide: this collection runs alone.
    [CollectionDefinition("project root", DisableParallelization = true)]
    public class ProjectRootCollection { }

    // The agent server stand-in (stubs/sf2agent, laid out by stubs/layout_agent.sh) through AgentClient.
    [Collection("project root")]
    public class AgentServerTests
    {
        [Fact]
        public async Task ClientStartsTheServerAsksAndStopsIt()
        {
            string root = AgentShellTests.AgentRoot();
            string before = ProjectPaths.Root;
            // The root is saved first so the finally block can put it back for later tests in this
            // collection.
            ProjectPaths.OverrideRoot(root);
            var agent = new AgentClient();
            try
            {
                Assert.True(await agent.EnsureAsync(), agent.LastError);
                var thread = (string)JObject.Parse(await agent.PostAsync("ask",
                    new JObject { ["request"] = "류 학습 시작해 줘", ["brain"] = null }.ToString()))["thread"];
                var ask = JArray.Parse(await agent.GetAsync("asks")).Single(a => (string)a["thread"] == thread);
                Assert.Equal("할 수 없음", (string)ask["state"]);
                Assert.False(string.IsNullOrEmpty((string)ask["cannot"]));
                // With no loop in the status, a stop request is expected to be refused with 409,
                // which the next two lines check.
                Assert.Null(JObject.Parse(await agent.StatusAsync())["loop"]);
                var refused = await Assert.ThrowsAsync<HttpRequestException>(() => agent.StopTrainingAsync());
                Assert.Contains("(409)", refused.Message);
                // The hand-built start body passes the server's checks; only the missing SF2AI stops it.
                var noExe = await Assert.ThrowsAsync<HttpRequestException>(() => agent.StartTrainingAsync(new[] { "ryu" }, "ladder", 0.5));
                Assert.Contains("(503)", noExe.Message);
                Assert.True(agent.ShutdownAndWait(30), agent.LastError);
                // Polls up to 50 times, 100 ms apart, giving the process about five seconds after
                // the shutdown returns to be seen as gone.
                for (int i = 0; i < 50 && agent.Alive; i++) Thread.Sleep(100);
                Assert.False(agent.Alive);
            }
            finally
            {
                agent.Dispose();
                // The root is restored before the tree is deleted, and both happen even when an
                // assertion above fails.
                ProjectPaths.OverrideRoot(before);
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void TheShellStartsTheAgentChildAgainAfterItDiesAndSaysSo()
        {
            string root = AgentShellTests.AgentRoot();
            try
            {
                AgentShellTests.WithShell(root, (shell, pump) =>
                {
                    var texts = () => AgentShellTests.Texts(shell.Root);
                    pump(() => texts().Contains("에이전트 연결됨"));
                    int port = AgentClient.Instance.Port;
                    var child = Process.GetProcesses().Single(p =>
                    {
                        // Picks the agent child out by its Linux command line in /proc, whose
                        // arguments are NUL-separated and must end with the client's port.
                        // Processes whose cmdline cannot be read are skipped, and Single fails
                        // unless exactly one matches.
                        try { return File.ReadAllText($"/proc/{p.Id}/cmdline").EndsWith($"sf2agent.server\0--port\0{port}\0"); }
                        catch (Exception) { return false; }
                    });
                    child.Kill();                                 // the agent child dies
                    pump(() => texts().Contains("연결 끊김"));
                    Assert.Contains("연결 끊김 — 다시 띄우는 중", texts());
                    pump(() => texts().Any(t => t.EndsWith("연결이 끊겼다가 다시 연결됨")));
                    Assert.Contains(texts(), t => t.EndsWith("[통신] [런처] 연결이 끊겼다가 다시 연결됨"));   // the log dock's row
                    Assert.Contains("에이전트 연결됨", texts());
                    Assert.True(child.HasExited);
                    Assert.True(AgentClient.Instance.Alive);              // a new child
                }, launcher: true);
            }
            finally { Directory.Delete(root, true); }
        }
    }
}
