/*
 * Owns the .NET side of the slot protocol: it creates or opens a request and a response file, maps
 * both, keeps raw pointers into them and zeroes the status word of every slot. A caller fills a
 * request slot through InvokeWriteStreaming, which publishes length then status, sends the slot
 * number over the notify stream and blocks for the echoed byte. The reply is then read in place
 * with InvokeReadView, using the slot number the callback was given. Dispose frees the maps, the
 * files and both notify streams.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;
using FundamentalLib;

namespace FundamentalLib2.LessPythonInvoke;

internal sealed class SharedMemoryProcess : IDisposable
{
    private readonly MemoryMappedFile _reqMap;
    private readonly MemoryMappedViewAccessor _reqAccessor;
    private readonly MemoryMappedFile _respMap;
    private readonly MemoryMappedViewAccessor _respAccessor;
    private readonly FileStream _reqFs;
    private readonly FileStream _respFs;
    private readonly int _capacity;
    private readonly int _slotSize;
    private readonly Stream _notifyWriter;
    private readonly Stream _notifyReader;
    /// <summary>
    /// Pointers are acquired once, stay valid as long as the accessors live and are released at Dispose.
    /// </summary>
    private readonly unsafe byte* _reqPtr;
    private readonly unsafe byte* _respPtr;
    private int _callCounter;

    public unsafe SharedMemoryProcess(string reqPath, string respPath, int capacity, Stream notifyWriter, Stream notifyReader)
    {
        _capacity = capacity;
        // Integer division drops any remainder; for example, capacity 1000 with 3 slots gives
        // 333-byte slots, and the last byte is never used.
        _slotSize = capacity / X.conf.PYInvokeSlots;
        _notifyWriter = notifyWriter;
        _notifyReader = notifyReader;
        _callCounter = 0;
        Directory.CreateDirectory(Path.GetDirectoryName(reqPath)!);
        // An existing file is reused as it is; only a missing file is created, at capacity bytes.
        if (!File.Exists(reqPath))
        {
            using var tmpFs = new FileStream(reqPath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
            tmpFs.SetLength(capacity);
        }
        if (!File.Exists(respPath))
        {
            using var tmpFs = new FileStream(respPath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
            tmpFs.SetLength(capacity);
        }
        _reqFs = new FileStream(reqPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
        _respFs = new FileStream(respPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
        _reqMap = MemoryMappedFile.CreateFromFile(_reqFs, null, capacity, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, leaveOpen: true);
        _respMap = MemoryMappedFile.CreateFromFile(_respFs, null, capacity, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, leaveOpen: true);
        _reqAccessor = _reqMap.CreateViewAccessor(0, capacity, MemoryMappedFileAccess.ReadWrite);
        _respAccessor = _respMap.CreateViewAccessor(0, capacity, MemoryMappedFileAccess.ReadWrite);
        _reqAccessor.SafeMemoryMappedViewHandle.AcquirePointer(ref _reqPtr);
        _respAccessor.SafeMemoryMappedViewHandle.AcquirePointer(ref _respPtr);
        // Initialize slots to IDLE (0)
        for (int i = 0; i < X.conf.PYInvokeSlots; i++)
        {
            *(int*)(_reqPtr + i * _slotSize) = 0;
            *(int*)(_respPtr + i * _slotSize) = 0;
        }
    }
    /// <summary>
    /// The span starts at the shim's success byte and runs for the length the shim wrote at offset
    /// 4. It points into mapped memory, so it only holds this call's reply after the call returned
    /// and until the slot is handed out again.
    /// </summary>
    public unsafe ReadOnlySpan<byte> InvokeReadView(int slot)
    {
        int slotOffset = slot * _slotSize;
        int payloadLen = *(int*)(_respPtr + slotOffset + 4);
        return new ReadOnlySpan<byte>(_respPtr + slotOffset + 8, payloadLen);
    }
    /// <summary>
    /// The callback gets the payload address (slot start plus 8) and the slot number and returns
    /// how many bytes it wrote; the size check then throws before the length or status is published
    /// or Python is notified.
    /// </summary>
    public unsafe int InvokeWriteStreaming(Func<nint, int, int> writePayload)
    {
        // Slots are handed out round-robin. If more calls are in flight than there are slots, two
        // callers can land on the same slot. The counter is read unsigned, so after int overflow
        // the slot stays in range.
        int slot = (int)((uint)Interlocked.Increment(ref _callCounter) % (uint)X.conf.PYInvokeSlots);
        int slotOffset = slot * _slotSize;
        var payloadPtr = (IntPtr)(_reqPtr + slotOffset + 8);
        int payloadLen = writePayload(payloadPtr, slot);
        if (payloadLen + 8 > _slotSize)
            throw new InvalidOperationException($"Payload {payloadLen + 8} bytes exceeded slot size {_slotSize}");
        // Write length
        *(int*)(_reqPtr + slotOffset + 4) = payloadLen;
        // Memory barrier to ensure data is visible before status
        Thread.MemoryBarrier();
        // Mark as BUSY (1)
        *(int*)(_reqPtr + slotOffset) = 1;
        // Notify Python with slot number
        lock (_notifyReader)
        {
            // The lock pairs each slot byte with the next acknowledgement read, so only one call
            // at a time waits on the stream; the shim echoes only after the response slot is fully
            // written.
            _notifyWriter.WriteByte((byte)slot);
            int ack = _notifyReader.ReadByte();
            // -1 means the shim closed the connection.
            if (ack == -1) throw new EndOfStreamException();
        }
        return payloadLen;
    }

    public void Dispose()
    {
        // Pointers are released before their accessors are disposed; the notify streams are
        // disposed here too, so this object owns them.
        _reqAccessor?.SafeMemoryMappedViewHandle.ReleasePointer();
        _respAccessor?.SafeMemoryMappedViewHandle.ReleasePointer();
        _reqAccessor?.Dispose();
        _respAccessor?.Dispose();
        _reqMap?.Dispose();
        _respMap?.Dispose();
        _reqFs?.Dispose();
        _respFs?.Dispose();
        _notifyWriter?.Dispose();
        _notifyReader?.Dispose();
    }
}
