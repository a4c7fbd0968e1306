using Ascon.CSC.Grpc;
using FakeAgent.Core;
using FakeAgent.FakeData;
using FakeAgent.Helpers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Proto;
using Xunit;

namespace FakeAgent.Tests;

// The workers on 127.0.0.1:7181 with the monitor on 127.0.0.1:7180/7182, as the program runs them
[Collection("loopback")]
public class LoopbackTests(RemoteMonitor monitor)
{
    private readonly LogCapture _logs = new();

    private IHost Host<TWorker>(FakeDataManager data) where TWorker : class, IHostedService
    {
        monitor.Probe.Clear();
        return Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder().ConfigureServices(services =>
        {
            services.AddSingleton(_logs.Factory);
            services.AddSingleton<IFakeDataManager>(data);
            services.AddHostedService<TWorker>();
        }).Build();
    }

    [Fact]
    public async Task Agent_registers_ILive_at_start_and_IGray_at_stop()
    {
        var data = Agent.NewData(_logs.Factory);
        using var host = Host<AgentWorker>(data);
        await host.StartAsync();

        var live = await monitor.Probe.Next<REGISTER>(r => r.AgentId == data.AgentID);
        Assert.Equal((HostState.ILive, "ILive", true, true), (live.State, live.StateChangeReason, live.OnStarup, live.Fake));
        Assert.Equal(("agent.test", "5.1.0.60"), (live.HostName, live.VersionCurrent));
        Assert.Equal("127.0.0.1", monitor.Probe.LastHeaders.GetValueOrDefault("Address"));

        await host.StopAsync();
        var gray = await monitor.Probe.Next<REGISTER>(r => r.AgentId == data.AgentID);
        Assert.Equal((HostState.IGray, "IShutdown"), (gray.State, gray.StateChangeReason));
    }

    [Fact]
    public async Task Multi_agent_registers_each_fake_host_and_routes_by_target()
    {
        var data = Agent.NewData(_logs.Factory);
        data.HostName = "multi.test.local";
        data.MultiAgentCount = 2;
        using var host = Host<MultiAgentWorker>(data);
        await host.StartAsync();

        var names = new[] { (await monitor.Probe.Next<REGISTER>()).HostName, (await monitor.Probe.Next<REGISTER>()).HostName };
        Assert.Equal(new[] { "multi_0.test.local", "multi_1.test.local" }, names.Order());

        var dispatcher = PID.FromAddress("127.0.0.1:7181", "$1/AgentMessageDispather");
        monitor.System.Root.Send(dispatcher, new MessageEnvelope(new SIMPLE_TASK { Type = SimpleTaskType.Registration }, null, MessageHeader.Empty.With("Target", "multi_1.test.local")));
        Assert.Equal("multi_1.test.local", (await monitor.Probe.Next<REGISTER>()).HostName);
        await monitor.Probe.Nothing<REGISTER>();

        await host.StopAsync();
        await monitor.Probe.Next<REGISTER>(r => r.State == HostState.IGray);
        await monitor.Probe.Next<REGISTER>(r => r.State == HostState.IGray);
    }

    [Fact]
    public async Task Uploader_sends_files_in_1_MiB_chunks_the_combined_log_and_errors()
    {
        var data = Agent.NewData(_logs.Factory);
        using var host = Host<AgentWorker>(data);
        await host.StartAsync();
        await monitor.Probe.Next<REGISTER>();

        var file = Path.GetRandomFileName();
        var bytes = new byte[1024 * 1024 + 4096];
        new Random(1).NextBytes(bytes);
        await File.WriteAllBytesAsync(Path.Combine(AppContext.BaseDirectory, file), bytes);
        var chunks = await monitor.Download(new DOWNLOAD { Command = DownLoadCommand.Init, LocalFileName = file });
        Assert.Equal(new[] { 1024 * 1024, 4096, 0 }, chunks.Select(c => c.Data.Length));
        Assert.Equal(bytes, chunks.SelectMany(c => c.Data.ToByteArray()));
        Assert.StartsWith("File not found", (await monitor.Download(new DOWNLOAD { LocalFileName = Path.GetTempFileName() })).Single().Error);

        var agentId = Program.AgentID.ToString("D").ToUpper();
        var fileLog = FASeparateFileLogger.GetFileLogger(agentId)!;
        fileLog.WriteInfo("logged before the download");
        fileLog.Stop();
        chunks = await monitor.Download(new DOWNLOAD { Command = DownLoadCommand.Init, AgentId = agentId, LocalFileName = $"CommonLog_{DateTime.Now.AddHours(-1):dd:MM:yy HH:mm}" });
        var log = string.Concat(chunks.Select(c => c.Data.ToStringUtf8()));
        Assert.Contains("[CombineLogFileInfo] Начало сборного лога", log);
        Assert.Contains("logged before the download", log);

        Assert.StartsWith("File not found", (await monitor.Download(new DOWNLOAD { LocalFileName = file + ".missing" })).Single().Error);
        Assert.StartsWith("Не удалось определить дату", (await monitor.Download(new DOWNLOAD { LocalFileName = "CommonLog_yesterday" })).Single().Error);
        await host.StopAsync();
    }

    [Fact]
    public async Task New_monitor_param_registers_when_it_answers_on_7180_and_logs_an_error_otherwise()
    {
        await using var agent = await Agent.Start();
        await agent.Monitor.Next<REGISTER>(r => r.OnStarup);

        agent.Send(new AGENT_PARAM { ParamName = "CSC-Monitor", ParamValue = "127.0.0.1" });
        await agent.Monitor.Next<REGISTER>();
        agent.Send(new AGENT_PARAM { ParamName = "csc-monitor", ParamValue = "127.0.0.2" });
        await agent.Logs.Has("Не найдено ни одного работающего монитора");
        await agent.Monitor.Nothing<REGISTER>();
    }
}
