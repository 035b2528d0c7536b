using System;

namespace FundamentalLib2.LessPythonInvoke;

/// <summary>
/// A NumPy array: Data holds the elements' raw bytes in C order.
/// </summary>
public sealed record NdArray(NpDtype Dtype, int[] Shape, byte[] Data);
