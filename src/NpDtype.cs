/*
 * Public enum naming seven numpy element types, numbered from zero.
 */
using System;

namespace FundamentalLib2.LessPythonInvoke;

public enum NpDtype
{
    Float32 = 0,
    Float64 = 1,
    Int32 = 2,
    Int64 = 3,
    UInt8 = 4,
    Int8 = 5,
    Bool = 6,
}
