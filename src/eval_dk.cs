using System.Runtime.InteropServices;

/// <summary>
/// The native std::string that a native caller hands in: opaque, of libstdc++'s size on 64-bit.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 32)]
internal struct eval_dk
{
}
