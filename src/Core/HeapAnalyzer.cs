/*
 * Counts the objects on the managed heap of the running process by type and compares each count
 * with the previous analysis to flag types that grew, shrank or appeared. Both Analyze methods
 * read the heap from a snapshot, move the current table into _oldObjects, rebuild _objects and
 * then set the flags in a second pass. The Get methods only read _objects and format rows as
 * count, total size and type name separated by tabs, so they report the most recent analysis;
 * before the first one they return "Not found" or empty lists.
 */
using Microsoft.Diagnostics.Runtime;
using System.Diagnostics;

namespace FakeAgent.Core;

// https://learn.microsoft.com/ru-ru/dotnet/clrmd/read-heap-address?tabs=v230

public class HeapAnalyzer
{
    /// <summary>
    /// Per-type totals for one analysis; at most one of IsUp, IsDown and IsNew is set, and all
    /// three stay false when the count equals the previous one.
    /// </summary>
    public class TypeStats
    {
        public int Count { get; set; }
        public ulong TotalSize { get; set; }
        public bool IsUp { get; set; }
        public bool IsDown { get; set; }
        public bool IsNew { get; set; }
        public string Name { get; set; } = string.Empty;

    }

    /// <summary>
    /// AddObject creates an entry the first time a name is seen, then adds one to its count and the
    /// size to its total, so sizes 24 and 40 for one type give Count 2 and TotalSize 64.
    /// </summary>
    public class HeapAnalysisResult
    {
        public DateTime Timestamp { get; set; }
        public int ProcessId { get; set; }
        public Dictionary<string, TypeStats> Stats { get; } = new Dictionary<string, TypeStats>();
        public ulong TotalHeapSize { get; set; }

        public void AddObject(string typeName, ulong size)
        {
            if (!Stats.ContainsKey(typeName))
                Stats[typeName] = new TypeStats();

            Stats[typeName].Count++;
            Stats[typeName].TotalSize += size;
        }
    }

    /// <summary>
    /// Latest analysis keyed by type name; static, so all callers share it.
    /// </summary>
    private static Dictionary<string, TypeStats> _objects = new();
    private static Dictionary<string, TypeStats> _oldObjects = new();

    public static void AnalyzeCurrentProcessHeap()
    {
        // The heap is read from a snapshot of this same process.
        using var target = DataTarget.CreateSnapshotAndAttach(Process.GetCurrentProcess().Id);

        foreach (var version in target.ClrVersions)
        {
            Console.WriteLine($"- CLR Version: {version.Version}");
            Console.WriteLine($"  Flavor: {version.Flavor}");
            Console.WriteLine($"  Module: {version.ModuleInfo?.FileName ?? "Unknown"}");
        }

        // Only the first runtime in ClrVersions is analysed, even when several are printed above.
        using var runtime = target.ClrVersions[0].CreateRuntime();
        var heap = runtime.Heap;
        uint objectCount = 0;
        UInt64 totalSize = 0;

        _oldObjects.Clear();
        // The copy keeps the previous TypeStats objects, so clearing _objects next does not empty
        // the baseline; fresh TypeStats are created below.
        _oldObjects = new Dictionary<string, TypeStats>(_objects);
        _objects.Clear();


        // Обойти все объекты в куче
        foreach (var obj in heap.EnumerateObjects())
        {
            // Objects whose type cannot be resolved are skipped and count toward neither total.
            var type = heap.GetObjectType(obj);
            if (type == null)
                continue;
            if (!_objects.ContainsKey(type.Name))
                _objects.Add(type.Name, new TypeStats { Count = 0, TotalSize = 0 });
            _objects[type.Name].Count++;
            _objects[type.Name].TotalSize += obj.Size;
            _objects[type.Name].Name = type.Name;
            _objects[type.Name].IsUp = false;
            _objects[type.Name].IsDown = false;
            _objects[type.Name].IsNew = false;
            totalSize += obj.Size;

            objectCount++;
        }
        foreach (var obj in _objects.Values)
        {
            // Old count 5 and new 8 sets IsUp, old 8 and new 5 sets IsDown, and equal counts set
            // nothing. On the first run the baseline is empty, so every type becomes IsNew; types
            // that vanished have no entry here and are not reported.
            if (_oldObjects.TryGetValue(obj.Name, out var v1) && v1.Count < obj.Count)
            {
                obj.IsUp = true;
            }
            if (_oldObjects.TryGetValue(obj.Name, out var v2) && v2.Count > obj.Count)
            {
                obj.IsDown = true;
            }
            if (!_oldObjects.TryGetValue(obj.Name, out var v))
            {
                obj.IsNew = true;
            }
        }
        Console.WriteLine($"All object: {objectCount}; totalSize: {totalSize}");
    }

    /// <summary>
    /// Same result as AnalyzeCurrentProcessHeap, but objects are gathered segment by segment and
    /// the segment count is printed first.
    /// </summary>
    public static void AnalyzeCurrentProcessHeapOnSegment()
    {
        using var target = DataTarget.CreateSnapshotAndAttach(Process.GetCurrentProcess().Id);

        foreach (var version in target.ClrVersions)
        {
            Console.WriteLine($"- CLR Version: {version.Version}");
            Console.WriteLine($"  Flavor: {version.Flavor}");
            Console.WriteLine($"  Module: {version.ModuleInfo?.FileName ?? "Unknown"}");
        }

        using var runtime = target.ClrVersions[0].CreateRuntime();
        var heap = runtime.Heap;
        uint objectCount = 0;
        UInt64 totalSize = 0;

        _oldObjects.Clear();
        _oldObjects = new Dictionary<string, TypeStats>(_objects);
        _objects.Clear();

        Console.WriteLine($"Segments: {heap.Segments.Length}");
        foreach (var seg in heap.Segments)
        {
            foreach (ClrObject obj in seg.EnumerateObjects(false))
            {
                var type = heap.GetObjectType(obj);
                if (type == null)
                    continue;
                if (!_objects.ContainsKey(type.Name))
                    _objects.Add(type.Name, new TypeStats { Count = 0, TotalSize = 0 });
                _objects[type.Name].Count++;
                _objects[type.Name].TotalSize += obj.Size;
                _objects[type.Name].Name = type.Name;
                _objects[type.Name].IsUp = false;
                _objects[type.Name].IsDown = false;
                _objects[type.Name].IsNew = false;
                totalSize += obj.Size;

                objectCount++;
            }
        }

        foreach (var obj in _objects.Values)
        {
            if (_oldObjects.TryGetValue(obj.Name, out var v1) && v1.Count < obj.Count)
            {
                obj.IsUp = true;
            }
            if (_oldObjects.TryGetValue(obj.Name, out var v2) && v2.Count > obj.Count)
            {
                obj.IsDown = true;
            }
            if (!_oldObjects.TryGetValue(obj.Name, out var v))
            {
                obj.IsNew = true;
            }
        }
        Console.WriteLine($"All object: {objectCount}; totalSize: {totalSize}");
    }


    /// <summary>
    /// Exact, case-sensitive lookup by full type name.
    /// </summary>
    public static string GetCount(string typeName)
    {
        if (!_objects.TryGetValue(typeName, out var v))
            return "Not found";
        return $"{v.Count}\t{v.TotalSize}\t{typeName}";
    }

    /// <summary>
    /// Keeps names starting with the prefix whose count is at least min; the default min of 0 keeps
    /// every match, in dictionary order rather than by size.
    /// </summary>
    public static List<string> GetCountStartWith(string typeName, int min = 0)
    {
        List<string> rez = new();
        foreach (var obj in _objects)
        {
            if (obj.Key.StartsWith(typeName) && obj.Value.Count >= min)
            {
                rez.Add($"{obj.Value.Count}\t{obj.Value.TotalSize}\t{obj.Key}");
            }
        }
        return rez;

    }


    public static List<string> GetIsUp()
    {
        List<string> rez = new();
        foreach (var obj in _objects)
        {
            if (obj.Value.IsUp)
            {
                rez.Add($"{obj.Value.Count}\t{obj.Value.TotalSize}\t{obj.Key}");
            }
        }
        return rez;

    }
    /// <summary>
    /// Marks a rise with ^ and a fall with v, e.g. 8(^) for a count that went from 5 to 8.
    /// </summary>
    public static List<string> GetIsChangeCount()
    {
        List<string> rez = new();
        foreach (var obj in _objects)
        {
            if (obj.Value.IsUp || obj.Value.IsDown)
            {
                rez.Add($"{obj.Value.Count}({(obj.Value.IsUp ? "^" : "v")})\t{obj.Value.TotalSize}\t{obj.Key}");
            }
        }
        return rez;

    }

    public static List<string> GetIsNew()
    {
        List<string> rez = new();
        foreach (var obj in _objects)
        {
            if (obj.Value.IsNew)
            {
                rez.Add($"{obj.Value.Count}\t{obj.Value.TotalSize}\t{obj.Key}");
            }
        }
        return rez;

    }

    /// <summary>
    /// Sorts by total size, largest first, and returns up to max rows; with 5 types and the default
    /// max of 20 only 5 rows come back.
    /// </summary>
    public static List<string> GetTopCount(int max = 20)
    {
        var rez2 = _objects.Values.OrderByDescending(item => item.TotalSize).ToList();
        List<string> rez = new();

        for (int i = 0; i < max; i++)
        {
            if (i < rez2.Count)
                rez.Add($"{rez2[i].Count}\t{rez2[i].TotalSize}\t{rez2[i].Name}");
        }

        return rez;
    }

    public void Test()
    {
        Console.WriteLine();
    }
}
