/*
 * Fieldless value type whose sequential 16-byte size comes only from its StructLayout attribute.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 16)]
public struct _GUID
{
}
