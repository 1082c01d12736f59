/*
 * Opens the package named by the first argument through PackProps, then lists or relinks its
 * external OLE links, or reads or writes one property chosen by block and name, printing a read
 * value according to its VARIANT type. Any call that returns nonzero prints the call and its code
 * to stderr and ends with exit code 1, bad usage gives 2, and success gives 0. Dispose runs in the
 * finally block on every return after the PackProps is built.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Runtime.InteropServices;

// Plays the native caller's part: char* strings, a VARIANT on the stack, and the return codes.
static class Program
{
  static unsafe int Main(string[] args)
  {
    // Two arguments are accepted only as FILE links, three as a read and four as a write or a
    // relink.
    if ((args.Length < 2) || (args.Length > 4) || ((args.Length == 2) && (args[1] != "links")))
    {
      Console.Error.WriteLine("usage: FILE BLOCK NAME | FILE BLOCK NAME VALUE | FILE links | FILE relink ID PATH");
      return 2;
    }
    PackProps props = new PackProps();
    try
    {
      // Links and reads open the package read-only, while writes and relinks open it writable so
      // that mhFlush can save.
      bool readOnly = (args.Length == 2) || (args.Length == 3);
      fixed (char* file = args[0])
      {
        if (Failed("mhOpen", props.mhOpen(file, readOnly)))
          return 1;
      }
      if (args.Length == 2)
      {
        StringCollection paths = new StringCollection();
        StringCollection ids = new StringCollection();
        if (Failed("mhGetExternalOleObjectsPaths", props.mhGetExternalOleObjectsPaths(paths, ids)))
          return 1;
        for (int i = 0; i < paths.Count; i++)
          Console.WriteLine(ids[i] + " " + paths[i]);
        return 0;
      }
      if (args[1] == "relink")
      {
        // The command line gives ID before PATH, but the call takes paths first and ids second, so
        // args[3] comes before args[2].
        if (Failed("mhSetExternalOleObjectsPaths", props.mhSetExternalOleObjectsPaths(new StringCollection { args[3] }, new StringCollection { args[2] })))
          return 1;
        return Failed("mhFlush", props.mhFlush()) ? 1 : 0;
      }
      // The zeroed VARIANT has vt 0, so a get that writes nothing (for example an unknown core
      // name) prints "(empty)".
      tagVARIANT value = new tagVARIANT();
      fixed (char* block = args[1], name = args[2])
      {
        if (args.Length == 4)
        {
          value.vt = 8;
          value.bstrVal = Marshal.StringToBSTR(args[3]);
          int rc = props.mhSetPropVal(block, name, &value);
          // The BSTR is freed before rc is checked, so it is released on failure too.
          Marshal.FreeBSTR(value.bstrVal);
          if (Failed("mhSetPropVal", rc))
            return 1;
          return Failed("mhFlush", props.mhFlush()) ? 1 : 0;
        }
        if (Failed("mhGetPropVal", props.mhGetPropVal(block, name, &value)))
          return 1;
      }
      switch (value.vt)
      {
        case 3: Console.WriteLine(value.lVal); break;
        // The invariant culture keeps '.' as the decimal point whatever the locale.
        case 5: Console.WriteLine(value.dblVal.ToString(CultureInfo.InvariantCulture)); break;
        case 7: Console.WriteLine(DateTime.FromOADate(value.date).ToString("yyyy-MM-dd HH:mm:ss")); break;
        // The BSTR that a get allocates belongs to the caller, so it is freed once it has been
        // printed.
        case 8: Console.WriteLine(Marshal.PtrToStringBSTR(value.bstrVal)); Marshal.FreeBSTR(value.bstrVal); break;
        // Any nonzero VARIANT_BOOL prints as true.
        case 11: Console.WriteLine(value.boolVal != 0 ? "true" : "false"); break;
        default: Console.WriteLine("(empty)"); break;
      }
      return 0;
    }
    finally
    {
      props.Dispose();
    }
  }

  static bool Failed(string call, int rc)
  {
    if (rc != 0)
      Console.Error.WriteLine(call + " returned " + rc);
    return rc != 0;
  }
}
