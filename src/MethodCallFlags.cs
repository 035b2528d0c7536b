/*
 * Per-method bit flags; values equal the shim script's FLAG_ constants.
 */
using System;

namespace FundamentalLib2.LessPythonInvoke;

[Flags]
internal enum MethodCallFlags : byte
{
    None = 0,
    ReturnsNdArray = 0x01,
    ReturnsTuple = 0x02,
    ReturnsVoid = 0x04,
    AcceptsNdArray = 0x08,
}
