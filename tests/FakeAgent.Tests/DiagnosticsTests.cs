using FakeAgent.Core;
using FakeAgent.FAActorSystem.Actors;
using FakeAgent.Helpers;
using Proto;
using System.Runtime.ExceptionServices;
using Xunit;

namespace FakeAgent.Tests;

public class HeapProbe { public long Value; }
public class NewHeapProbe { public long Value; }
public class GcProbe { public long A, B, C, D; }

public class DiagnosticsTests
{
    [Fact]
    public async Task Agent_file_log_rotates_past_its_limit_combines_and_is_cleared()
    {
        var id = Guid.NewGuid().ToString("D").ToUpper();
        var log = FASeparateFileLogger.CreateFileLogger("FALog", id);
        Assert.Same(log, FASeparateFileLogger.GetFileLogger(id));
        Assert.EndsWith(id, log.LogDirectory);
        log.MaxLogFileLength = 300;
        for (var i = 0; i < 12; i++)
            log.WriteInfo($"line {i:D2} {new string('x', 60)}");
        await Task.Delay(1500);

        Assert.True(Directory.GetFiles(log.LogDirectory, "FALog*.log").Length >= 3);
        var combined = File.ReadAllText(log.GetLog(DateTime.Now.AddHours(-1)));
        for (var i = 0; i < 12; i++)
            Assert.Contains($"line {i:D2}", combined);

        log.Stop();
        FASeparateFileLogger.Clear();
        Assert.False(Directory.Exists(log.LogDirectory));
    }

    [Fact]
    public async Task Monitoring_actor_logs_process_and_gc_figures()
    {
        var logs = new LogCapture();
        var system = new ActorSystem();
        system.Root.Spawn(Props.FromProducer(() => new MonitoringActor(logs.Factory, new MonitoringParametrs())));

        await logs.Has("HeapSizeBytes:", seconds: 8);
        var report = logs.Lines.First(l => l.Contains("HeapSizeBytes:"));
        Assert.Contains("WorkingSet64:", report);
        Assert.Contains("Threads Count:", report);
        await system.ShutdownAsync();
    }

    [Fact]
    public void Heap_analyzer_counts_types_and_marks_grown_and_new_ones() => OnThreadThatStays(() =>
    {
        var kept = Enumerable.Range(0, 500).Select(_ => new HeapProbe()).ToList();
        var array = new HeapProbe[10_000];
        HeapAnalyzer.AnalyzeCurrentProcessHeap();
        Assert.Equal("500", HeapAnalyzer.GetCount(typeof(HeapProbe).FullName!).Split('\t')[0]);
        Assert.True(ulong.Parse(HeapAnalyzer.GetCount(typeof(HeapProbe[]).FullName!).Split('\t')[1]) >= 80_000);
        Assert.Single(HeapAnalyzer.GetCountStartWith(typeof(HeapProbe).FullName!, 500));

        kept.AddRange(Enumerable.Range(0, 100).Select(_ => new HeapProbe()));
        var fresh = new NewHeapProbe();
        HeapAnalyzer.AnalyzeCurrentProcessHeap();
        Assert.Contains(HeapAnalyzer.GetIsUp(), s => s.StartsWith("600\t") && s.EndsWith(typeof(HeapProbe).FullName!));
        Assert.Contains(HeapAnalyzer.GetIsChangeCount(), s => s.StartsWith("600(^)"));
        Assert.Contains(HeapAnalyzer.GetIsNew(), s => s.EndsWith(typeof(NewHeapProbe).FullName!));
        GC.KeepAlive(kept);
        GC.KeepAlive(array);
        GC.KeepAlive(fresh);
    });

    // ClrMD unloads the runtime's DAC after an analysis, and a thread that ran one crashes the process when it exits
    // (seen on Linux): run it on a thread that lives as long as the process.
    private static void OnThreadThatStays(Action action)
    {
        var done = new ManualResetEventSlim();
        ExceptionDispatchInfo? error = null;
        new Thread(() =>
        {
            try { action(); }
            catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
            done.Set();
            Thread.Sleep(Timeout.Infinite);
        }) { IsBackground = true }.Start();
        done.Wait();
        error?.Throw();
    }

    [Fact]
    public async Task Gc_event_listener_counts_allocations_by_type()
    {
        using var listener = new GCEventListener();
        var name = typeof(GcProbe).FullName!;
        await Wait.Until(() =>
        {
            for (var i = 0; i < 100_000; i++)
                GC.KeepAlive(new GcProbe());
            return listener.GetEstimatedCount(name) > 0;
        });
    }
}
