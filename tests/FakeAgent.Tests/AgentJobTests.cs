using Ascon.CSC.DCTX;
using Ascon.CSC.Grpc;
using FakeAgent.FAActorSystem.Actors;
using FakeAgent.Helpers;
using Google.Protobuf.WellKnownTypes;
using Proto;
using System.Text.Json;
using Xunit;

namespace FakeAgent.Tests;

public class TaskTests
{
    [Fact]
    public async Task ProductsRequest_task_is_received_answered_with_product_request_and_confirmed()
    {
        await using var agent = await Agent.Start();
        agent.Send(new TASK { TaskId = "7", Type = CommandType.ProductsRequest });

        var received = await agent.Monitor.Next<COMMANDRESPONSE>();
        Assert.Equal(CommandState.Received, received.State);
        Assert.Equal(agent.Data.AgentID, received.AgentId);
        var request = await agent.Monitor.Next<INSTALLED_PRODUCTS_REQUEST>();
        var products = agent.Data.GetInstalledProducts();
        Assert.Equal(4, request.InstalledProductsCount);
        Assert.Equal(products.GetHashCodeProducts32(), request.Hash);
        var done = await agent.Monitor.Next<COMMANDRESPONSE>();
        Assert.Equal(("7", CommandState.Executed), (done.TaskId, done.State));
    }

    [Fact]
    public async Task Fake_install_ends_executed_with_products_or_with_a_fake_warning_or_error()
    {
        await using var agent = await Agent.Start();
        agent.Send(new TASK { TaskId = "8", Type = CommandType.InstallPackage });

        Assert.Equal(CommandState.Received, (await agent.Monitor.Next<COMMANDRESPONSE>()).State);
        var done = await agent.Monitor.Next<COMMANDRESPONSE>(seconds: 30);
        Assert.NotEqual(CommandState.Received, done.State);
                if (done.State == CommandState.Executed)
            await agent.Monitor.Next<INSTALLED_PRODUCTS_REQUEST>(seconds: 1);
        else
            Assert.StartsWith("Ненастоящ", JsonSerializer.Deserialize<CommandResult>(done.Result)!.Value);
    }

    [Fact]
    public async Task Linux_agent_refuses_reconfigure_and_hotfix()
    {
        await using var agent = await Agent.Start(d => d.OSEmulation = PlatformID.Unix);
        agent.Send(new TASK { TaskId = "r", Type = CommandType.ReconfigurePackage });
        agent.Send(new TASK { TaskId = "h", Type = CommandType.InstallHotfixPrivate });

        var reconfigure = await agent.Monitor.Next<COMMANDRESPONSE>(r => r.TaskId == "r" && r.State != CommandState.Received);
        Assert.Equal(CommandState.Error, reconfigure.State);
        Assert.Contains("реконфигурацию", reconfigure.Result);
        var hotfix = await agent.Monitor.Next<COMMANDRESPONSE>(r => r.TaskId == "h" && r.State != CommandState.Received);
        Assert.Equal(CommandState.Error, hotfix.State);
        Assert.Contains("патчей", hotfix.Result);
    }

    [Fact]
    public async Task Agent_below_5_1_0_51_sends_the_product_list_itself()
    {
        await using var agent = await Agent.Start(d => d.FakeVersion = new Version(5, 1, 0, 50));
        agent.Send(new TASK { TaskId = "1", Type = CommandType.ProductsRequest });

        var list = await agent.Monitor.Next<INSTALLED_PRODUCTS>();
        Assert.Equal(4, list.Items.Count);
        Assert.Equal(CommandState.Executed, (await agent.Monitor.Next<COMMANDRESPONSE>(r => r.State != CommandState.Received)).State);
    }

    [Fact]
    public async Task Products_request_without_product_data_ends_in_error()
    {
        await using var agent = await Agent.Start(workDirectory: Path.GetTempPath());
        agent.Send(new TASK { TaskId = "1", Type = CommandType.ProductsRequest });

        var done = await agent.Monitor.Next<COMMANDRESPONSE>(r => r.State != CommandState.Received);
        Assert.Equal(CommandState.Error, done.State);
        await agent.Monitor.Nothing<INSTALLED_PRODUCTS_REQUEST>();
    }

    [Fact]
    public async Task Discover_task_runs_the_system_settings_simple_task()
    {
        await using var agent = await Agent.Start();
        agent.Send(new TASK { TaskId = "1", Type = CommandType.Discover });

        var settings = await agent.Monitor.Next<SYS_SETTINGS>();
        Assert.Equal(agent.Data.AgentID, settings.AgentId);
    }
}

public class SimpleTaskTests
{
    [Fact]
    public async Task Simple_tasks_send_settings_and_product_request_from_the_fake_data()
    {
        await using var agent = await Agent.Start();
        await agent.Monitor.Next<REGISTER>(r => r.OnStarup);
        foreach (var type in new[] { SimpleTaskType.SystemSettings, SimpleTaskType.SecureNet, SimpleTaskType.VideoInfo, SimpleTaskType.InstalledProductsRequest, SimpleTaskType.Registration })
            agent.Send(new SIMPLE_TASK { Type = type });

        var sys = await agent.Monitor.Next<SYS_SETTINGS>();
        Assert.Equal(("agent.test", agent.Data.AgentID), (sys.HostName, sys.AgentId));
        Assert.False(string.IsNullOrEmpty(sys.OSName));
        Assert.Equal(2, (await agent.Monitor.Next<NETS_SETTINGS>()).Items.Count);
        Assert.Single((await agent.Monitor.Next<VIDEOS_SETTINGS>()).Items);
        var request = await agent.Monitor.Next<INSTALLED_PRODUCTS_REQUEST>();
        Assert.Equal((4, agent.Data.GetInstalledProducts().GetHashCodeProducts32()), (request.InstalledProductsCount, request.Hash));
        Assert.Equal(agent.Data.AgentID, (await agent.Monitor.Next<REGISTER>()).AgentId);
    }

    [Fact]
    public async Task Installed_products_asked_by_the_console_are_forced()
    {
        await using var agent = await Agent.Start();
        agent.Send(new MessageEnvelope(new SIMPLE_TASK { Type = SimpleTaskType.InstalledProducts }, null, MessageHeader.Empty.With("Application", "Ascon.CSC.Console")));

        var products = await agent.Monitor.Next<INSTALLED_PRODUCTS>(seconds: 25);
        Assert.True(products.Force);
        Assert.Equal(4, products.Items.Count);
    }
}

public class MessageTests
{
    [Fact]
    public async Task Hello_is_accepted_only_from_the_configured_monitor_host()
    {
        await using var agent = await Agent.Start();
        agent.Send(new HELLO { Sender = "Monitor", Address = "127.0.0.1" });
        await agent.Logs.Has("Info Получено сообщение HELLO");
        agent.Send(new HELLO { Sender = "Monitor", Address = "other-monitor" });
        await agent.Logs.Has("ЧУЖОГО монитора other-monitor");
        Assert.DoesNotContain(agent.Logs.Lines, l => l.Contains("ЧУЖОГО монитора 127.0.0.1"));
    }

    [Fact]
    public async Task Agent_messages_answer_version_monitor_and_dotnet_and_log_commands()
    {
        await using var agent = await Agent.Start();
        var root = agent.System.Root;
        var version = await root.RequestAsync<AGENT_MESSAGE>(agent.Dispatcher, new AGENT_MESSAGE { IsRequest = true, MessageType = "Version" }, TimeSpan.FromSeconds(5));
        Assert.Equal("5.1.0.60", version.Message);
        var dotnet = await root.RequestAsync<AGENT_MESSAGE>(agent.Dispatcher, new AGENT_MESSAGE { IsRequest = true, MessageType = "dotnet" }, TimeSpan.FromSeconds(5));
        Assert.Equal(("8", agent.Data.AgentID), (dotnet.Message, dotnet.AgentId));

        var probe = agent.Data.MonitorPID!;
        agent.Send(new AGENT_MESSAGE { IsRequest = true, MessageType = "monitor", SenderPID = $"{probe.Address}/{probe.Id}" });
        var monitor = await agent.Monitor.Next<AGENT_MESSAGE>();
        Assert.Equal(("127.0.0.1", agent.Data.AgentID), (monitor.Message, monitor.AgentId));
        agent.Send(new AGENT_MESSAGE { IsRequest = true, MessageType = "monitor" });
        await agent.Logs.Has("Неудалось получить адресс отправителя");

        var line = $"line for the file log {Guid.NewGuid()}";
        agent.Send(new AGENT_COMMAND { Command = AGENT_COMMAND_TYPE.Log, Data = line });
        var fileLog = FASeparateFileLogger.GetFileLogger(Program.AgentID.ToString("D").ToUpper())!;
        await Wait.Until(() =>
        {
            fileLog.Stop();
            return File.Exists(fileLog.FullFileName) && File.ReadAllText(fileLog.FullFileName).Contains(line);
        });
    }

    [Fact]
    public async Task New_id_monitor_and_common_message_commands_reregister_and_redirect()
    {
        await using var agent = await Agent.Start();
        var oldId = agent.Data.AgentID;
        await agent.Monitor.Next<REGISTER>(r => r.OnStarup);

        agent.Send(new COMMAND_SET_NEW_AGENTID());
        var newId = (await agent.Monitor.Next<REGISTER>()).AgentId;
        Assert.NotEqual(oldId, newId);
        agent.Send(new SIMPLE_TASK { Type = SimpleTaskType.SystemSettings });
        Assert.Equal(newId, (await agent.Monitor.Next<SYS_SETTINGS>()).AgentId);

        agent.Send(new COMMAND_SET_MONITOR());
        Assert.Equal(newId, (await agent.Monitor.Next<REGISTER>()).AgentId);

        var other = new MonitorProbe();
        var otherPid = agent.System.Root.Spawn(other.Props);
        agent.Send(new COMMON_MESSAGE { Sender = otherPid.Id, SenderAddress = otherPid.Address });
        agent.Send(new SIMPLE_TASK { Type = SimpleTaskType.VideoInfo });
        Assert.Equal(newId, (await other.Next<VIDEOS_SETTINGS>()).AgentId);
        await agent.Monitor.Nothing<VIDEOS_SETTINGS>();

        var moved = PID.FromAddress("127.0.0.1:7180", otherPid.Id);
        Assert.True(agent.Data.UpdatePid(moved));
        Assert.Equal(moved, agent.Data.GetMonitorPid(newId));
    }

    [Fact]
    public async Task Software_change_event_is_sent_then_the_product_request()
    {
        await using var agent = await Agent.Start();
        var watcher = agent.System.Root.Spawn(Props.FromProducer(() => new EventWatcherActor(agent.Logs.Factory, agent.Data)));
        agent.System.Root.Send(watcher, new EVENT { AgentId = agent.Data.AgentID, Source = EventSource.Product, Message = "changed", EventAt = DateTime.UtcNow.ToTimestamp() });

        Assert.Equal("changed", (await agent.Monitor.Next<EVENT>()).Message);
        Assert.Equal("FakeAgent", agent.Monitor.LastHeaders.GetValueOrDefault("Application"));
        var request = await agent.Monitor.Next<INSTALLED_PRODUCTS_REQUEST>(seconds: 25);
        Assert.Equal(4, request.InstalledProductsCount);
    }
}
