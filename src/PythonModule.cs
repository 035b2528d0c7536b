/*
 * Runs a Python module in a child process and exposes its functions as the .NET interface T. The
 * constructor writes the shim script and two fixed-size files into a temporary directory, starts
 * Python with them and a loopback port, connects over TCP, and registers every method of T by
 * index, flags and name. Each call on Api goes through the DispatchProxy to Invoke, which encodes
 * the method index and arguments with Wire into a free slot, and Send decodes that slot's reply
 * into a value or an exception. Wire holds the tagged binary format used both ways, and To fits
 * decoded values to the declared return type. Dispose releases the shared memory, ends the process
 * and deletes the directory.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using FundamentalLib;

namespace FundamentalLib2.LessPythonInvoke;

/// <summary>
/// Starts the Python shim over a module and serves T's methods, each one the module's function of
/// the same name, through <see cref="Api"/>.
/// </summary>
public sealed class PythonModule<T> : IDisposable where T : class
{
    /// <summary>
    /// First byte of the registration message; a call message puts the method's index there
    /// instead.
    /// </summary>
    private const byte MessageRegister = 0xFF;
    private readonly string _dir;
    private readonly Process? _process;
    private readonly SharedMemoryProcess? _shm;
    private readonly int _payloadRoom;
    /// <summary>
    /// A method's position in this array is the number sent both at registration and with each
    /// call, so overloads such as two add methods get separate numbers.
    /// </summary>
    private readonly MethodInfo[] _methods = typeof(T).GetMethods();

    public T Api { get; }

    public PythonModule(string modulePath, string python = "python3", int capacity = 16 << 20)
    {
        // Created before the try so that the Dispose in the catch always has a directory to
        // delete.
        _dir = Directory.CreateTempSubdirectory("lesspy").FullName;
        try
        {
            // The shim maps both files at their size when it starts, so they must exist before it.
            string shim = Path.Combine(_dir, "shim.py");
            string req = Path.Combine(_dir, "request.bin");
            string resp = Path.Combine(_dir, "response.bin");
            File.WriteAllText(shim, PythonShimContent.Content);
            foreach (var path in new[] { req, resp })
            {
                using var fs = File.Create(path);
                fs.SetLength(capacity);
            }
            // Port 0 lets the OS pick a free loopback port; the listener is stopped at once so the
            // shim can listen on that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var start = new ProcessStartInfo(python) { UseShellExecute = false };
            // The shim gets, in order, its own path, the module, the request file, the response
            // file and the port.
            foreach (var arg in new[] { shim, modulePath, req, resp, port.ToString(CultureInfo.InvariantCulture) })
                start.ArgumentList.Add(arg);
            _process = Process.Start(start)!;
            var client = Connect(port);
            var stream = client.GetStream();
            // The one TCP stream serves as both streams of the shared-memory transport.
            _shm = new SharedMemoryProcess(req, resp, capacity, stream, stream);
            // Each slot's share of a file minus 8 bytes is what an encoder may fill: the default
            // 16 MiB with 4 slots gives 4194304 - 8 = 4194296 bytes.
            _payloadRoom = capacity / X.conf.PYInvokeSlots - 8;
            // Registration is the first message, so a function missing from the module throws
            // here, inside the try, and the process and files are cleaned up.
            Send(Register);
            // DispatchProxy builds Proxy with its parameterless constructor, so the back reference
            // is set afterwards; the cast goes through object because T and Proxy are unrelated at
            // compile time.
            Api = DispatchProxy.Create<T, Proxy>();
            ((Proxy)(object)Api).Module = this;
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    private TcpClient Connect(int port)
    {
        // Retries until the shim accepts; each failed attempt waits up to 20 ms for Python to
        // exit, which paces the loop and turns an early exit into an exception instead of an
        // endless wait.
        while (true)
        {
            var client = new TcpClient();
            try
            {
                client.Connect(IPAddress.Loopback, port);
                return client;
            }
            catch (SocketException)
            {
                client.Dispose();
                // The shim listens only once the module is imported; a module that fails ends it.
                if (_process!.WaitForExit(20))
                    throw new InvalidOperationException($"Python exited with code {_process.ExitCode} before it listened");
            }
        }
    }

    /// <summary>
    /// Builds the registration message: a 4-byte header ending in the method count, then for each
    /// method its index, flags, parameter count, name length and UTF-8 name. Returns the number of
    /// bytes written.
    /// </summary>
    private int Register(Span<byte> buf)
    {
        int pos = 0;
        var header = Wire.Take(buf, ref pos, 4);
        header[0] = MessageRegister;
        header[1] = 0;
        header[2] = 0; // profiling off
        header[3] = (byte)_methods.Length;
        for (int i = 0; i < _methods.Length; i++)
        {
            var m = _methods[i];
            // Flags combine: a void method starts with ReturnsVoid, and the others are added as
            // the return and parameter types match.
            var flags = m.ReturnType == typeof(void) ? MethodCallFlags.ReturnsVoid : MethodCallFlags.None;
            if (m.ReturnType == typeof(NdArray))
                flags |= MethodCallFlags.ReturnsNdArray;
            // ValueTuple types implement ITuple, so methods returning a tuple are flagged here.
            if (typeof(ITuple).IsAssignableFrom(m.ReturnType))
                flags |= MethodCallFlags.ReturnsTuple;
            if (m.GetParameters().Any(p => p.ParameterType == typeof(NdArray)))
                flags |= MethodCallFlags.AcceptsNdArray;
            byte[] name = Encoding.UTF8.GetBytes(m.Name);
            var head = Wire.Take(buf, ref pos, 4);
            head[0] = (byte)i;
            head[1] = (byte)flags;
            head[2] = (byte)m.GetParameters().Length;
            // The length is in UTF-8 bytes, not chars.
            head[3] = (byte)name.Length;
            name.CopyTo(Wire.Take(buf, ref pos, name.Length));
        }
        return pos;
    }

    /// <summary>
    /// Called by the proxy for every interface call. The header holds the method's index in
    /// _methods, a zero byte and the argument count as a little-endian uint16; each argument
    /// follows as written by Wire.Write. The decoded reply is then fitted to the declared return
    /// type.
    /// </summary>
    private object? Invoke(MethodInfo method, object?[] args)
    {
        object? value = Send(buf =>
        {
            int pos = 0;
            var head = Wire.Take(buf, ref pos, 4);
            head[0] = (byte)Array.IndexOf(_methods, method);
            head[1] = 0;
            BinaryPrimitives.WriteUInt16LittleEndian(head.Slice(2), (ushort)args.Length);
            foreach (var arg in args)
                Wire.Write(buf, ref pos, arg);
            return pos;
        });
        return Wire.To(value, method.ReturnType);
    }

    /// <summary>
    /// Encodes one message into a free slot and decodes the reply of that slot, which stays valid
    /// only until the slot is written again.
    /// </summary>
    private unsafe object? Send(Wire.Encoder encode)
    {
        // Set by the callback, so the slot is known only once InvokeWriteStreaming returns, and
        // the reply is read from that slot afterwards.
        int slot = -1;
        _shm!.InvokeWriteStreaming((ptr, s) =>
        {
            slot = s;
            // The encoder sees only _payloadRoom bytes at the slot's pointer, so a message too
            // large for a slot fails in Take.
            return encode(new Span<byte>((void*)ptr, _payloadRoom));
        });
        var reply = _shm.InvokeReadView(slot);
        // Byte 0 is a status: 1 means a tagged value starts at byte 1; any other value means byte
        // 1 starts a length-prefixed UTF-8 error text, thrown with that text as its message.
        int pos = 1;
        if (reply[0] == 1)
            return Wire.Read(reply, ref pos);
        throw new InvalidOperationException(Wire.Text(reply, ref pos));
    }

    /// <summary>
    /// Also called from the constructor's catch, so fields may still be null after a start that
    /// failed part way; the null checks cover that.
    /// </summary>
    public void Dispose()
    {
        // The shared memory is released before the process is stopped.
        _shm?.Dispose();
        if (_process != null)
        {
            // With LESSPY_KEEPALIVE=1 the shim waits for a new connection instead of ending.
            if (!_process.HasExited)
                _process.Kill();
            // Waits so the process has ended before its directory is deleted.
            _process.WaitForExit();
            _process.Dispose();
        }
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Forwards every call made on Api to the owning module's Invoke.
    /// </summary>
    private class Proxy : DispatchProxy
    {
        internal PythonModule<T> Module = null!;

        /// <summary>
        /// A null args becomes an empty array, which gives a call with zero arguments.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            Module.Invoke(targetMethod!, args ?? Array.Empty<object?>());
    }
}

/// <summary>
/// The shim's tagged values, little-endian, with uint32 lengths and counts.
/// </summary>
internal static class Wire
{
    /// <summary>
    /// Writes one message into the span it is given and returns the number of bytes written.
    /// </summary>
    public delegate int Encoder(Span<byte> buf);

    /// <summary>
    /// The next n bytes of the slot; past its end this throws before anything is sent.
    /// </summary>
    public static Span<byte> Take(Span<byte> buf, ref int pos, int n)
    {
        var span = buf.Slice(pos, n);
        pos += n;
        return span;
    }

    /// <summary>
    /// Reading counterpart of Take: past the reply's end the Slice throws.
    /// </summary>
    private static ReadOnlySpan<byte> Next(ReadOnlySpan<byte> buf, ref int pos, int n)
    {
        var span = buf.Slice(pos, n);
        pos += n;
        return span;
    }

    private static void Tag(Span<byte> buf, ref int pos, byte tag) => Take(buf, ref pos, 1)[0] = tag;

    private static void Count(Span<byte> buf, ref int pos, int count) =>
        BinaryPrimitives.WriteInt32LittleEndian(Take(buf, ref pos, 4), count);

    /// <summary>
    /// The item count, then the items' little-endian bytes.
    /// </summary>
    private static void Items<TItem>(Span<byte> buf, ref int pos, TItem[] items) where TItem : unmanaged
    {
        Count(buf, ref pos, items.Length);
        // Copies the array's memory as it is, so new[] { 1, -2, 3 } becomes the count 3 followed
        // by 12 bytes.
        var bytes = MemoryMarshal.AsBytes(items.AsSpan());
        bytes.CopyTo(Take(buf, ref pos, bytes.Length));
    }

    private static void Rows<TItem>(Span<byte> buf, ref int pos, TItem[][] rows) where TItem : unmanaged
    {
        Count(buf, ref pos, rows.Length);
        foreach (var row in rows)
            Items(buf, ref pos, row);
    }

    /// <summary>
    /// Writes a one-byte type tag and then the value. Strings and arrays carry a count first, and
    /// jagged arrays carry a row count followed by each row in the same form. Tuples write their
    /// length and then each element through this method, so an element can be any supported type,
    /// including another tuple. null or any other type throws NotSupportedException.
    /// </summary>
    public static void Write(Span<byte> buf, ref int pos, object? value)
    {
        switch (value)
        {
            case int v:
                Tag(buf, ref pos, 0x01);
                BinaryPrimitives.WriteInt32LittleEndian(Take(buf, ref pos, 4), v);
                break;
            case long v:
                Tag(buf, ref pos, 0x02);
                BinaryPrimitives.WriteInt64LittleEndian(Take(buf, ref pos, 8), v);
                break;
            case float v:
                Tag(buf, ref pos, 0x03);
                BinaryPrimitives.WriteSingleLittleEndian(Take(buf, ref pos, 4), v);
                break;
            case double v:
                Tag(buf, ref pos, 0x04);
                BinaryPrimitives.WriteDoubleLittleEndian(Take(buf, ref pos, 8), v);
                break;
            case bool v:
                Tag(buf, ref pos, 0x05);
                Take(buf, ref pos, 1)[0] = v ? (byte)1 : (byte)0;
                break;
            case string v:
                Tag(buf, ref pos, 0x06);
                // The count is in UTF-8 bytes, not chars: "Zoë" goes as a count of 4.
                Items(buf, ref pos, Encoding.UTF8.GetBytes(v));
                break;
            case NdArray v:
                Tag(buf, ref pos, 0x07);
                Items(buf, ref pos, v.Shape);
                // The dtype travels as its enum value plus one, and Read subtracts the one.
                Take(buf, ref pos, 1)[0] = (byte)(v.Dtype + 1);
                Items(buf, ref pos, v.Data);
                break;
            case ITuple v:
                Tag(buf, ref pos, 0x08);
                Count(buf, ref pos, v.Length);
                for (int i = 0; i < v.Length; i++)
                    Write(buf, ref pos, v[i]);
                break;
            case int[] v:
                Tag(buf, ref pos, 0x09);
                Items(buf, ref pos, v);
                break;
            case byte[] v:
                Tag(buf, ref pos, 0x0A);
                Items(buf, ref pos, v);
                break;
            case int[][] v:
                Tag(buf, ref pos, 0x0B);
                Rows(buf, ref pos, v);
                break;
            case float[] v:
                Tag(buf, ref pos, 0x0D);
                Items(buf, ref pos, v);
                break;
            case double[] v:
                Tag(buf, ref pos, 0x0E);
                Items(buf, ref pos, v);
                break;
            case float[][] v:
                Tag(buf, ref pos, 0x0F);
                Rows(buf, ref pos, v);
                break;
            case double[][] v:
                Tag(buf, ref pos, 0x10);
                Rows(buf, ref pos, v);
                break;
            default:
                throw new NotSupportedException($"Type {value?.GetType().FullName ?? "null"} cannot be passed to Python");
        }
    }

    private static int Count(ReadOnlySpan<byte> buf, ref int pos) =>
        BinaryPrimitives.ReadInt32LittleEndian(Next(buf, ref pos, 4));

    /// <summary>
    /// Reads a 4-byte count, then that many bytes as UTF-8.
    /// </summary>
    public static string Text(ReadOnlySpan<byte> buf, ref int pos) =>
        Encoding.UTF8.GetString(Next(buf, ref pos, Count(buf, ref pos)));

    /// <summary>
    /// Copies the items out, since the slot is only valid until it is written again.
    /// </summary>
    private static TItem[] Items<TItem>(ReadOnlySpan<byte> buf, ref int pos) where TItem : unmanaged
    {
        int count = Count(buf, ref pos);
        // Count times item size: a count of 3 ints spans 12 bytes.
        return MemoryMarshal.Cast<byte, TItem>(Next(buf, ref pos, count * Unsafe.SizeOf<TItem>())).ToArray();
    }

    private static TItem[][] Rows<TItem>(ReadOnlySpan<byte> buf, ref int pos) where TItem : unmanaged
    {
        var rows = new TItem[Count(buf, ref pos)][];
        for (int i = 0; i < rows.Length; i++)
            rows[i] = Items<TItem>(buf, ref pos);
        return rows;
    }

    /// <summary>
    /// Reads the tag at pos and decodes the value after it, leaving pos just past that value. A
    /// tuple comes back as object?[] with each element decoded by this method, and To turns it into
    /// the declared tuple type. A tag with no case throws NotSupportedException.
    /// </summary>
    public static object? Read(ReadOnlySpan<byte> buf, ref int pos)
    {
        byte tag = buf[pos++];
        switch (tag)
        {
            case 0x01: return BinaryPrimitives.ReadInt32LittleEndian(Next(buf, ref pos, 4));
            case 0x02: return BinaryPrimitives.ReadInt64LittleEndian(Next(buf, ref pos, 8));
            case 0x04: return BinaryPrimitives.ReadDoubleLittleEndian(Next(buf, ref pos, 8));
            case 0x05: return Next(buf, ref pos, 1)[0] != 0;
            case 0x06: return Text(buf, ref pos);
            case 0x07:
                int[] shape = Items<int>(buf, ref pos);
                var dtype = (NpDtype)(Next(buf, ref pos, 1)[0] - 1);
                return new NdArray(dtype, shape, Items<byte>(buf, ref pos));
            case 0x08:
                var items = new object?[Count(buf, ref pos)];
                for (int i = 0; i < items.Length; i++)
                    items[i] = Read(buf, ref pos);
                return items;
            case 0x09: return Items<int>(buf, ref pos);
            case 0x0A: return Items<byte>(buf, ref pos);
            case 0x0B: return Rows<int>(buf, ref pos);
            case 0x0C:
                Text(buf, ref pos); // the Python type's name
                // The second text, the object's text form, becomes the value.
                return Text(buf, ref pos);
            case 0x0E: return Items<double>(buf, ref pos);
            case 0x10: return Rows<double>(buf, ref pos);
            default: throw new NotSupportedException($"Unknown type tag {tag} in Python reply");
        }
    }

    /// <summary>
    /// Turns a decoded value into a method's return type.
    /// </summary>
    public static object? To(object? value, Type type)
    {
        // A void method yields null whatever the reply held.
        if (type == typeof(void))
            return null;
        if (type.IsInstanceOfType(value))
            return value;
        if (value is object?[] items && typeof(ITuple).IsAssignableFrom(type))
        {
            var types = type.GetGenericArguments();
            // Each element is converted to the matching generic argument and passed to the tuple's
            // constructor: [7, "seven"] for (int, string) gives (7, "seven").
            return Activator.CreateInstance(type, items.Select((item, i) => To(item, types[i])).ToArray());
        }
        // Any other mismatch goes through Convert.ChangeType; for example, an int decoded from the
        // reply becomes a long when the method returns long.
        return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }
}
