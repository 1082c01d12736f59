using System;
using System.Runtime.InteropServices;

/// <summary>
/// The OLE VARIANT that the native caller passes: the type in vt, the value at offset 8. Only the
/// members the property calls read and write are declared; a BSTR is allocated with
/// Marshal.StringToBSTR and freed by the caller.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
struct tagVARIANT
{
  [FieldOffset(0)]
  public ushort vt;
  [FieldOffset(8)]
  public IntPtr bstrVal;
  [FieldOffset(8)]
  public int lVal;
  [FieldOffset(8)]
  public double dblVal;
  [FieldOffset(8)]
  public double date;
  [FieldOffset(8)]
  public short boolVal;
}
