/*
 * Runs PythonModule end to end against calls.py, covering scalar and void calls, overloads, Python
 * errors, failures at start-up, oversized arguments and parallel calls. It also checks that the
 * transport's slot numbers stay in range past int.MaxValue calls and that its files are unmapped
 * at dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using FundamentalLib;
using FundamentalLib2.LessPythonInvoke;
using Xunit;

namespace FundamentalLib2.Tests;

public interface ICalls
{
    int add(int a, int b);
    long add(long a, long b);
    double half(float x);
    double half(double x);
    bool negate(bool b);
    string greet(string name);
    void remember(int x);
    int recall();
    string nothing();
    int fail(string message);
}

public interface IMissing
{
    int missing();
}

public class CallTests
{
    /// <summary>
    /// Shared with ValueTests, which loads the same Python module.
    /// </summary>
    internal static readonly string ModulePath = Path.Combine(AppContext.BaseDirectory, "calls.py");

    [Fact]
    public void Scalars_and_void_calls_return_what_Python_computes()
    {
        using var module = new PythonModule<ICalls>(ModulePath);
        var api = module.Api;
        Assert.Equal(5, api.add(2, 3));
        // Values past the int range pick the long overload, which is written with its own 8-byte
        // tag.
        Assert.Equal(6_000_000_000L, api.add(3_000_000_000L, 3_000_000_000L));
        Assert.Equal(1.25, api.half(2.5f));
        Assert.Equal(0.75, api.half(1.5));
        Assert.False(api.negate(true));
        Assert.Equal("hi Zoë", api.greet("Zoë"));
        api.remember(42);
        Assert.Equal(42, api.recall());
        // A Python function can return an empty string, which arrives as "".
        Assert.Equal("", api.nothing());
    }

    [Fact]
    public void A_Python_exception_reaches_NET_and_the_module_goes_on()
    {
        using var module = new PythonModule<ICalls>(ModulePath);
        var error = Assert.Throws<InvalidOperationException>(() => module.Api.fail("bad input"));
        Assert.Equal("bad input", error.Message);
        Assert.Equal(3, module.Api.add(1, 2));
    }

    [Fact]
    public void A_missing_function_or_module_fails_at_the_start()
    {
        // The registration reply carries Python's error, which Send throws from inside the
        // constructor.
        var error = Assert.Throws<InvalidOperationException>(() => new PythonModule<IMissing>(ModulePath));
        Assert.Equal("Python module has no attribute 'missing'", error.Message);
        // With no module file the shim exits before it listens, so Connect throws.
        Assert.Throws<InvalidOperationException>(() => new PythonModule<ICalls>(Path.Combine(AppContext.BaseDirectory, "absent.py")));
    }

    [Fact]
    public void An_oversized_argument_throws_before_sending_and_the_module_goes_on()
    {
        using var module = new PythonModule<ICalls>(ModulePath, capacity: 4096);
        // With 4096 bytes and 4 slots a slot holds 1016 bytes; the 4-byte head plus tag, count and
        // 2000 bytes needs 2009, so Take throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => module.Api.greet(new string('x', 2000)));
        Assert.Equal(3, module.Api.add(1, 2));
    }

    [Fact]
    public async Task Parallel_calls_each_get_their_own_result()
    {
        using var module = new PythonModule<ICalls>(ModulePath);
        // Starts one call per slot at the same time; each result must match its own input.
        var calls = Enumerable.Range(0, X.conf.PYInvokeSlots).Select(i => Task.Run(() => module.Api.add(i, 1000))).ToArray();
        Assert.Equal(Enumerable.Range(1000, calls.Length), await Task.WhenAll(calls));
    }

    [Fact]
    public void The_transport_keeps_to_its_slots_past_int_MaxValue_calls_and_unmaps_at_dispose()
    {
        string dir = Directory.CreateTempSubdirectory("lesspy").FullName;
        // The transport is built with no Python process behind it.
        var shm = new SharedMemoryProcess(Path.Combine(dir, "request.bin"), Path.Combine(dir, "response.bin"), 4096, Stream.Null, new MemoryStream(new byte[2]));
        // Sets the private call counter to int.MaxValue so the next two calls pass that value;
        // each slot must still lie between 0 and the slot count minus 1.
        typeof(SharedMemoryProcess).GetField("_callCounter", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(shm, int.MaxValue);
        for (int i = 0; i < 2; i++)
            shm.InvokeWriteStreaming((ptr, slot) => { Assert.InRange(slot, 0, X.conf.PYInvokeSlots - 1); return 0; });
        shm.Dispose();
        // After Dispose the directory's files must no longer appear in this process's memory map.
        Assert.DoesNotContain(dir, File.ReadAllText("/proc/self/maps"));
        Directory.Delete(dir, true);
    }
}
