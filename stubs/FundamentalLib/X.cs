// Stand-in for the maker's FundamentalLib settings, which no registry serves: it holds only the
// setting that this library reads.
namespace FundamentalLib;

public static class X
{
    public static readonly Settings conf = new();

    public sealed class Settings
    {
        /// <summary>
        /// Slots in each shared file. The slot number travels as one byte, so it stays at most 255.
        /// </summary>
        public int PYInvokeSlots { get; set; } = 4;
    }
}
