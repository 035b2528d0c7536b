/*
 * Holds a Python script that serves calls from .NET: given a module path, request file, response
 * file and port, it imports the module, maps both files and accepts one loopback TCP connection at
 * a time. Each byte read from the socket names a slot; the script handles the request there,
 * writes the reply at the same offset of the response map and echoes the byte. SLOT_COUNT is taken
 * from X.conf.PYInvokeSlots when the string is built, and slot size is the request map length
 * divided by it. A failing call gets an error reply and serving goes on; other failures end the
 * loop unless LESSPY_KEEPALIVE is 1, which also accepts a new connection after a disconnect.
 */
using FundamentalLib;

namespace FundamentalLib2.LessPythonInvoke;

/// <summary>
/// Every slot in both maps starts with an int32 status and a uint32 payload length at bytes 4 to 7,
/// with the payload from byte 8; the script zeroes the request status on pickup and sets the
/// response status to 2 last. A payload starting with 0xFF registers methods (profiling byte at
/// offset 2, count at 3, then index, flags, parameter count, name length and UTF-8 name for each)
/// and replaces the dispatch table, so index 0xFF can never be invoked; otherwise byte 0 is the
/// method index, bytes 2-3 a uint16 argument count, and tagged arguments follow from byte 4.
/// </summary>
internal static class PythonShimContent
{
    /// <summary>
    /// Values are a tag byte and little-endian data: 0x01 int32, 0x02 int64, 0x03 float32, 0x04
    /// float64, 0x05 bool, 0x06 UTF-8 string with uint32 length, 0x07 ndarray (rank, int32 dims,
    /// dtype code 1 to 7, byte count, raw data), 0x08 tuple, 0x09 int32 list, 0x0A bytes, 0x0D and
    /// 0x0E float32 and float64 lists, 0x0B, 0x0F and 0x10 lists of int32, float32 and float64
    /// rows, and in replies only 0x0C with type name and str(). A reply is a success byte, then the
    /// value or the error text; None goes out as an empty string.
    /// </summary>
    public static readonly string Content = $@"#!/usr/bin/env python3
import importlib.util
import struct
import sys
import mmap
import os
import socket
import ctypes

try:
    import numpy as np
except Exception:
    np = None

FLAG_RETURNS_NDARRAY = 0x01
FLAG_RETURNS_TUPLE = 0x02
FLAG_RETURNS_VOID = 0x04
FLAG_ACCEPTS_NDARRAY = 0x08

MESSAGE_REGISTER = 0xFF
SLOT_COUNT = {X.conf.PYInvokeSlots}

dispatch_table = {{}}
profiling_enabled = False

CODE_TO_DTYPE = {{1: 'float32', 2: 'float64', 3: 'int32', 4: 'int64', 5: 'uint8', 6: 'int8', 7: 'bool'}}
if np is not None:
    DTYPE_TO_CODE = {{
        np.dtype('float32'): 1,
        np.float32: 1,
        np.dtype('float64'): 2,
        np.float64: 2,
        np.dtype('int32'): 3,
        np.int32: 3,
        np.dtype('int64'): 4,
        np.int64: 4,
        np.dtype('uint8'): 5,
        np.uint8: 5,
        np.dtype('int8'): 6,
        np.int8: 6,
        np.dtype('bool'): 7,
        np.bool_: 7,
    }}
else:
    DTYPE_TO_CODE = {{}}


class MethodMeta:
    __slots__ = (""name"", ""flags"", ""param_count"", ""call"")

    def __init__(self, name, flags, param_count, call):
        self.name = name
        self.flags = flags
        self.param_count = param_count
        self.call = call


def open_mmap(path):
    size = os.path.getsize(path)
    f = open(path, 'r+b', buffering=0)
    mm = mmap.mmap(f.fileno(), size)
    return f, mm


def decode_value(buf, off):
    tag = buf[off]
    off += 1
    if tag == 0x01:
        v = struct.unpack_from('<i', buf, off)[0]; off += 4; return v, off
    if tag == 0x02:
        v = struct.unpack_from('<q', buf, off)[0]; off += 8; return v, off
    if tag == 0x03:
        v = struct.unpack_from('<f', buf, off)[0]; off += 4; return v, off
    if tag == 0x04:
        v = struct.unpack_from('<d', buf, off)[0]; off += 8; return v, off
    if tag == 0x05:
        v = buf[off] != 0; off += 1; return v, off
    if tag == 0x06:
        ln = struct.unpack_from('<I', buf, off)[0]; off += 4
        s = bytes(buf[off:off+ln]).decode('utf-8')
        off += ln
        return s, off
    if tag == 0x07:
        if np is None:
            raise RuntimeError('numpy not available in venv')
        ndim = struct.unpack_from('<I', buf, off)[0]; off += 4
        shape = [struct.unpack_from('<i', buf, off + i*4)[0] for i in range(ndim)]
        off += ndim * 4
        dtype_code = buf[off]; off += 1
        data_len = struct.unpack_from('<I', buf, off)[0]; off += 4
        data = buf[off:off+data_len]
        off += data_len
        dt = CODE_TO_DTYPE.get(dtype_code, 'float32')
        arr = np.frombuffer(data, dtype=dt).reshape(shape)
        return arr, off
    if tag == 0x08:
        n = struct.unpack_from('<I', buf, off)[0]; off += 4
        items = []
        for _ in range(n):
            v, off = decode_value(buf, off)
            items.append(v)
        return tuple(items), off
    if tag == 0x09:
        ln = struct.unpack_from('<I', buf, off)[0]; off += 4
        arr = [struct.unpack_from('<i', buf, off + i*4)[0] for i in range(ln)]
        off += ln * 4
        return arr, off
    if tag == 0x0A:
        ln = struct.unpack_from('<I', buf, off)[0]; off += 4
        data = bytes(buf[off:off+ln]); off += ln
        return data, off
    if tag == 0x0B:
        rows = struct.unpack_from('<I', buf, off)[0]; off += 4
        result = []
        for _ in range(rows):
            ln = struct.unpack_from('<I', buf, off)[0]; off += 4
            row = [struct.unpack_from('<i', buf, off + i*4)[0] for i in range(ln)]
            off += ln * 4
            result.append(row)
        return result, off
    if tag == 0x0D:
        ln = struct.unpack_from('<I', buf, off)[0]; off += 4
        arr = [struct.unpack_from('<f', buf, off + i*4)[0] for i in range(ln)]
        off += ln * 4
        return arr, off
    if tag == 0x0E:
        ln = struct.unpack_from('<I', buf, off)[0]; off += 4
        arr = [struct.unpack_from('<d', buf, off + i*8)[0] for i in range(ln)]
        off += ln * 8
        return arr, off
    if tag == 0x0F:
        rows = struct.unpack_from('<I', buf, off)[0]; off += 4
        result = []
        for _ in range(rows):
            ln = struct.unpack_from('<I', buf, off)[0]; off += 4
            row = [struct.unpack_from('<f', buf, off + i*4)[0] for i in range(ln)]
            off += ln * 4
            result.append(row)
        return result, off
    if tag == 0x10:
        rows = struct.unpack_from('<I', buf, off)[0]; off += 4
        result = []
        for _ in range(rows):
            ln = struct.unpack_from('<I', buf, off)[0]; off += 4
            row = [struct.unpack_from('<d', buf, off + i*8)[0] for i in range(ln)]
            off += ln * 8
            result.append(row)
        return result, off
    raise ValueError(f'Unknown type tag: {{tag}}')


def write_response(resp_mv, success, value, slot_offset=0):
    """"""Write response (success or error) to memoryview at slot offset""""""
    cursor = slot_offset + 8
    resp_mv[cursor] = 1 if success else 0
    cursor += 1
    if success:
        cursor = write_value(resp_mv, cursor, value)
    else:
        # Error message as string
        data = str(value).encode('utf-8')
        struct.pack_into('<I', resp_mv, cursor, len(data))
        cursor += 4
        resp_mv[cursor:cursor+len(data)] = data
        cursor += len(data)
    # Write length and status at slot offset
    total_len = cursor - (slot_offset + 8)
    struct.pack_into('<I', resp_mv, slot_offset + 4, total_len)
    struct.pack_into('<i', resp_mv, slot_offset, 2)


def write_value(mv, cursor, value):
    if value is None:
        mv[cursor] = 0x06; cursor += 1
        struct.pack_into('<I', mv, cursor, 0); cursor += 4
        return cursor
    if isinstance(value, bool):
        mv[cursor] = 0x05; cursor += 1
        mv[cursor] = 1 if value else 0; cursor += 1
        return cursor
    if isinstance(value, int):
        if -2147483648 <= value < 2147483648:
            mv[cursor] = 0x01; cursor += 1
            struct.pack_into('<i', mv, cursor, value); cursor += 4
        else:
            mv[cursor] = 0x02; cursor += 1
            struct.pack_into('<q', mv, cursor, value); cursor += 8
        return cursor
    if isinstance(value, float):
        mv[cursor] = 0x04; cursor += 1
        struct.pack_into('<d', mv, cursor, float(value)); cursor += 8
        return cursor
    if isinstance(value, str):
        data = value.encode('utf-8')
        mv[cursor] = 0x06; cursor += 1
        struct.pack_into('<I', mv, cursor, len(data)); cursor += 4
        mv[cursor:cursor+len(data)] = data
        cursor += len(data)
        return cursor
    if isinstance(value, (bytes, bytearray, memoryview)):
        data = bytes(value)
        mv[cursor] = 0x0A; cursor += 1
        struct.pack_into('<I', mv, cursor, len(data)); cursor += 4
        mv[cursor:cursor+len(data)] = data
        cursor += len(data)
        return cursor
    if np is not None and isinstance(value, np.ndarray):
        arr = np.ascontiguousarray(value)
        mv[cursor] = 0x07; cursor += 1
        struct.pack_into('<I', mv, cursor, arr.ndim); cursor += 4
        for d in arr.shape:
            struct.pack_into('<i', mv, cursor, int(d))
            cursor += 4
        # Inline dtype_to_code
        dtype = arr.dtype
        code = DTYPE_TO_CODE.get(dtype)
        if code is None:
            code = DTYPE_TO_CODE.get(np.dtype(dtype))
        if code is None:
            raise TypeError(f'Unsupported ndarray dtype {{dtype}}')
        mv[cursor] = code
        cursor += 1
        # Copy array data directly
        nbytes = arr.nbytes
        struct.pack_into('<I', mv, cursor, nbytes); cursor += 4
        if nbytes > 0:
            dest_ptr = ctypes.addressof(ctypes.c_char.from_buffer(mv, cursor))
            ctypes.memmove(dest_ptr, arr.__array_interface__['data'][0], nbytes)
            cursor += nbytes
        return cursor
    if isinstance(value, tuple):
        mv[cursor] = 0x08; cursor += 1
        struct.pack_into('<I', mv, cursor, len(value)); cursor += 4
        for item in value:
            cursor = write_value(mv, cursor, item)
        return cursor
    if isinstance(value, list):
        if all(isinstance(x, int) for x in value):
            mv[cursor] = 0x09; cursor += 1
            struct.pack_into('<I', mv, cursor, len(value)); cursor += 4
            for item in value:
                struct.pack_into('<i', mv, cursor, int(item))
                cursor += 4
            return cursor
        # float list -> encode as float64 array (uniform floats only)
        if all(isinstance(x, float) for x in value):
            mv[cursor] = 0x0E; cursor += 1
            struct.pack_into('<I', mv, cursor, len(value)); cursor += 4
            for item in value:
                struct.pack_into('<d', mv, cursor, float(item))
                cursor += 8
            return cursor
        if all(isinstance(row, list) and all(isinstance(x, int) for x in row) for row in value):
            mv[cursor] = 0x0B; cursor += 1
            struct.pack_into('<I', mv, cursor, len(value)); cursor += 4
            for row in value:
                struct.pack_into('<I', mv, cursor, len(row)); cursor += 4
                for item in row:
                    struct.pack_into('<i', mv, cursor, int(item))
                    cursor += 4
            return cursor
        if all(isinstance(row, list) and all(isinstance(x, float) for x in row) for row in value):
            mv[cursor] = 0x10; cursor += 1
            struct.pack_into('<I', mv, cursor, len(value)); cursor += 4
            for row in value:
                struct.pack_into('<I', mv, cursor, len(row)); cursor += 4
                for item in row:
                    struct.pack_into('<d', mv, cursor, float(item))
                    cursor += 8
            return cursor
    type_name = type(value).__module__ + '.' + type(value).__name__
    type_bytes = type_name.encode('utf-8')
    text = str(value).encode('utf-8')
    mv[cursor] = 0x0C; cursor += 1
    struct.pack_into('<I', mv, cursor, len(type_bytes)); cursor += 4
    mv[cursor:cursor+len(type_bytes)] = type_bytes
    cursor += len(type_bytes)
    struct.pack_into('<I', mv, cursor, len(text)); cursor += 4
    mv[cursor:cursor+len(text)] = text
    cursor += len(text)
    return cursor


def build_wrapper(name, flags):
    """"""Build a wrapper function for the Python method""""""
    func = getattr(mod, name, None)
    if func is None:
        raise AttributeError(f'Python module has no attribute {{name!r}}')
    if flags & FLAG_RETURNS_VOID:
        def call(args):
            func(*args)
            return None
        return call
    return lambda args: func(*args)


def handle_register_message(req_mv, req_len, resp_mv, slot_offset=0):
    """"""Handle interface registration message""""""
    global profiling_enabled
    off = slot_offset + 8  # Start after slot header
    if req_len < 4:
        raise ValueError('Malformed interface registration packet')
    profiling_enabled = req_mv[off + 2] == 1
    count = req_mv[off + 3]
    off += 4
    dispatch_table.clear()
    for _ in range(count):
        if off + 4 > slot_offset + 8 + req_len:
            raise ValueError('Malformed method descriptor payload')
        idx = req_mv[off]; off += 1
        flags = req_mv[off]; off += 1
        param_count = req_mv[off]; off += 1
        name_len = req_mv[off]; off += 1
        if off + name_len > slot_offset + 8 + req_len:
            raise ValueError('Malformed python name payload')
        name = bytes(req_mv[off:off+name_len]).decode('utf-8')
        off += name_len
        call = build_wrapper(name, flags)
        dispatch_table[idx] = MethodMeta(name, flags, param_count, call)
    write_response(resp_mv, True, None, slot_offset)


def handle_index_invoke(req_mv, req_len, resp_mv, slot_offset=0):
    """"""Handle method invocation message""""""
    off = slot_offset + 8  # Start after slot header
    if req_len < 4:
        raise ValueError('Invoke packet too short')
    idx = req_mv[off]
    argc = struct.unpack_from('<H', req_mv, off + 2)[0]
    meta = dispatch_table.get(idx)
    if meta is None:
        raise KeyError(f'Unknown method index {{idx}}')
    if argc != meta.param_count:
        raise ValueError(f'Argument mismatch for method {{meta.name}}: expected {{meta.param_count}}, received {{argc}}')
    off += 4
    args = []
    for _ in range(argc):
        v, off = decode_value(req_mv, off)
        args.append(v)
    try:
        result = meta.call(args)
        write_response(resp_mv, True, result, slot_offset)
    except Exception as e:
        # The function's own error is its reply, and the shim goes on serving.
        write_response(resp_mv, False, e, slot_offset)


def serve_loop(req_mm, resp_mm, listen_port):
    """"""Main serve loop using persistent memoryviews and slots""""""
    # Create persistent memoryviews for the entire lifecycle
    req_mv = memoryview(req_mm)
    resp_mv = memoryview(resp_mm)
    
    # Calculate slot size
    slot_size = len(req_mm) // SLOT_COUNT
    
    srv = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    srv.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    srv.bind(('127.0.0.1', listen_port))
    srv.listen(1)
    keepalive = os.environ.get('LESSPY_KEEPALIVE') == '1'
    conn = None
    
    try:
        while True:
            try:
                if conn is None:
                    conn, _ = srv.accept()
                # Read notification byte (slot number)
                try:
                    b = conn.recv(1)
                except Exception as e:
                    print(f""recv failed: {{type(e).__name__}}: {{e}}"")
                    b = None
                if not b:
                    if keepalive:
                        try:
                            conn.close()
                        except Exception:
                            pass
                        conn = None
                        continue
                    break
                
                # Get slot number from notification byte
                slot = b[0]
                slot_offset = slot * slot_size
                
                # Read request length and reset status from slot offset
                req_len = struct.unpack_from('<I', req_mv, slot_offset + 4)[0]
                struct.pack_into('<i', req_mv, slot_offset, 0)
                if req_len <= 0:
                    continue
                
                header = req_mv[slot_offset + 8]
                if header == MESSAGE_REGISTER:
                    handle_register_message(req_mv, req_len, resp_mv, slot_offset)
                else:
                    handle_index_invoke(req_mv, req_len, resp_mv, slot_offset)
                
                # Write notification byte (send back slot number)
                try:
                    conn.sendall(bytes([slot]))
                except Exception:
                    pass
            except Exception as e:
                # Write error to the current slot if available
                if 'slot_offset' in locals():
                    write_response(resp_mv, False, str(e), slot_offset)
                try:
                    conn.sendall(bytes([slot if 'slot' in locals() else 0]))
                except Exception:
                    pass
                if not keepalive:
                    break
    finally:
        # Release persistent memoryviews
        try:
            req_mv.release()
            resp_mv.release()
            if conn is not None:
                conn.close()
        except Exception:
            pass
        srv.close()

if __name__ == '__main__':
    if len(sys.argv) < 5:
        print('Usage: shim.py <exporting_module.py> <req_mmap> <resp_mmap> <port>', file=sys.stderr)
        sys.exit(2)
    module_path = sys.argv[1]
    spec = importlib.util.spec_from_file_location('lesspy_exporting', module_path)
    mod = importlib.util.module_from_spec(spec)
    spec.loader.exec_module(mod)  # type: ignore

    req_path = sys.argv[2]
    resp_path = sys.argv[3]
    listen_port = int(sys.argv[4])

    req_file, req_mm = open_mmap(req_path)
    resp_file, resp_mm = open_mmap(resp_path)

    serve_loop(req_mm, resp_mm, listen_port)
";
}
