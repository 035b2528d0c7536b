/*
 * Checks that values survive the trip through calls.py: NdArrays with their dtype and shape,
 * tuples, flat and jagged arrays, bytes, other Python objects as text, and the rejection of
 * unsupported argument types. xUnit makes a new class instance for each test and calls Dispose
 * after it, so every test gets its own module.
 */
using System;
using System.Linq;
using FundamentalLib2.LessPythonInvoke;
using Xunit;

namespace FundamentalLib2.Tests;

public interface IValues
{
    object echo(object x);
    (int, string) swap((string, int) pair);
    NdArray doubled(NdArray a);
    NdArray cumsum(NdArray a);
    NdArray narrowed(NdArray a);
    long scalar(int x);
    string info();
}

public class ValueTests : IDisposable
{
    private readonly PythonModule<IValues> _module = new(CallTests.ModulePath);

    public void Dispose() => _module.Dispose();

    [Fact]
    public void NdArrays_go_and_come_back_with_dtype_shape_and_values()
    {
        float[] values = [1, 2, 3, 4, 5, 6];
        // A 2×3 float32 array: six floats taken as 24 bytes in C order.
        var input = new NdArray(NpDtype.Float32, [2, 3], values.SelectMany(BitConverter.GetBytes).ToArray());
        var doubled = _module.Api.doubled(input);
        Assert.Equal(NpDtype.Float32, doubled.Dtype);
        // The expected values are the doubled input transposed: rows [1, 2, 3] and [4, 5, 6]
        // become rows [2, 8], [4, 10] and [6, 12].
        Assert.Equal([3, 2], doubled.Shape);
        Assert.Equal(new float[] { 2, 8, 4, 10, 6, 12 }, Enumerable.Range(0, 6).Select(i => BitConverter.ToSingle(doubled.Data, i * 4)));

        // Int32 goes in and Int64 comes back, so the dtype in the result is whatever Python sends.
        var sums = _module.Api.cumsum(new NdArray(NpDtype.Int32, [3], new[] { 1, 2, 3 }.SelectMany(BitConverter.GetBytes).ToArray()));
        Assert.Equal(NpDtype.Int64, sums.Dtype);
        Assert.Equal([3], sums.Shape);
        Assert.Equal(new long[] { 1, 3, 6 }, Enumerable.Range(0, 3).Select(i => BitConverter.ToInt64(sums.Data, i * 8)));

        // The Python error text for this call is expected to name int16.
        var error = Assert.Throws<InvalidOperationException>(() => _module.Api.narrowed(input));
        Assert.Contains("int16", error.Message);
    }

    [Fact]
    public void A_tuple_goes_as_a_Python_tuple_and_comes_back_as_a_ValueTuple()
    {
        // The tuple goes tagged with its count and comes back as object?[], which To turns into
        // (int, string).
        Assert.Equal((7, "seven"), _module.Api.swap(("seven", 7)));
    }

    [Fact]
    public void Lists_rows_and_bytes_go_both_ways()
    {
        var api = _module.Api;
        // echo returns object, so each assertion sees the type that Read decoded.
        Assert.Equal(new[] { 1, -2, 3 }, api.echo(new[] { 1, -2, 3 }));
        Assert.Equal(new byte[] { 0, 255, 7 }, api.echo(new byte[] { 0, 255, 7 }));
        Assert.Equal(new[] { new[] { 1 }, new[] { 2, 3 } }, api.echo(new[] { new[] { 1 }, new[] { 2, 3 } }));
        // Float arrays are expected back with double elements.
        Assert.Equal(new[] { 0.5, 1.5 }, api.echo(new[] { 0.5f, 1.5f }));
        Assert.Equal(new[] { 0.25, -1.0 }, api.echo(new[] { 0.25, -1.0 }));
        Assert.Equal(new[] { new[] { 0.5 }, new[] { 1.5, 2.5 } }, api.echo(new[] { new[] { 0.5f }, new[] { 1.5f, 2.5f } }));
        Assert.Equal(new[] { new[] { 0.25 }, new[] { -1.0 } }, api.echo(new[] { new[] { 0.25 }, new[] { -1.0 } }));
    }

    [Fact]
    public void Other_Python_objects_come_back_as_their_text()
    {
        Assert.Equal(126L, _module.Api.scalar(42));
        // A Python dict comes back as its text form.
        Assert.Equal("{'a': 1}", _module.Api.info());
    }

    [Fact]
    public void An_unsupported_argument_type_throws()
    {
        // DateTime reaches Write's default case, and the message names the type.
        var error = Assert.Throws<NotSupportedException>(() => _module.Api.echo(DateTime.Now));
        Assert.Contains("System.DateTime", error.Message);
    }
}
