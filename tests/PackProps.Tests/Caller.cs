/*
 * Test helpers that play the native caller. They build small packages in fresh temp folders with
 * System.IO.Packaging, open them through mhOpen with a pinned char*, and pass VARIANTs to
 * mhGetPropVal and mhSetPropVal. Get turns the VARIANT back into a .NET value and uses a sentinel
 * vt to tell apart a call that wrote nothing from one that wrote VT_EMPTY. Set builds the VARIANT
 * from the value's .NET type and frees any BSTR it allocated once the call returns.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

// Does the native caller's part for the tests: char* strings, VARIANTs, and small packages to open.
static class Caller
{
  /// <summary>
  /// Callers append the final segment, for example "officeDocument", "custom-properties" or
  /// "oleObject".
  /// </summary>
  public const string Rels = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";

  public static string NewFile(string name, string text = null)
  {
    // A GUID in "N" format gives a new folder for each call, so two files named "doc.docx" never
    // clash.
    string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(folder);
    string path = Path.Combine(folder, name);
    // With no text the file is left uncreated for Package.Open to make; with text it holds plain
    // text, such as the "notes.docx" that is not a package.
    if (text != null)
      File.WriteAllText(path, text);
    return path;
  }

  // A .docx with its main part and a core Title; withProps adds custom.xml and app.xml.
  public static string MakeDocx(bool withProps, Action<Package, PackagePart> more = null)
  {
    string path = NewFile("doc.docx");
    // Disposing the package at the end of the using block saves it before the path is returned;
    // more runs inside the block, so whatever it adds is saved too.
    using (Package package = Package.Open(path, FileMode.Create))
    {
      PackagePart main = AddPart(package, "/word/document.xml", "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml", Rels + "officeDocument",
        "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"/>");
      package.PackageProperties.Title = "Report";
      if (withProps)
      {
        // Holds one property of each vt type (lpwstr, i4, r8, bool, filetime) with pids 2 to 6, so
        // a newly added custom property would get pid 7.
        AddPart(package, "/docProps/custom.xml", "application/vnd.openxmlformats-officedocument.custom-properties+xml", Rels + "custom-properties",
          "<Properties xmlns=\"http://schemas.openxmlformats.org/officeDocument/2006/custom-properties\" xmlns:vt=\"http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes\">"
          + "<property fmtid=\"{D5CDD505-2E9C-101B-9397-08002B2CF9AE}\" pid=\"2\" name=\"Client\"><vt:lpwstr>Acme</vt:lpwstr></property>"
          + "<property fmtid=\"{D5CDD505-2E9C-101B-9397-08002B2CF9AE}\" pid=\"3\" name=\"Copies\"><vt:i4>7</vt:i4></property>"
          + "<property fmtid=\"{D5CDD505-2E9C-101B-9397-08002B2CF9AE}\" pid=\"4\" name=\"Rate\"><vt:r8>2.5</vt:r8></property>"
          + "<property fmtid=\"{D5CDD505-2E9C-101B-9397-08002B2CF9AE}\" pid=\"5\" name=\"Final\"><vt:bool>true</vt:bool></property>"
          + "<property fmtid=\"{D5CDD505-2E9C-101B-9397-08002B2CF9AE}\" pid=\"6\" name=\"Due\"><vt:filetime>2026-03-04T15:40:00Z</vt:filetime></property>"
          + "</Properties>");
        // app.xml values are plain text, so Pages is read back as the string "3".
        AddPart(package, "/docProps/app.xml", "application/vnd.openxmlformats-officedocument.extended-properties+xml", Rels + "extended-properties",
          "<Properties xmlns=\"http://schemas.openxmlformats.org/officeDocument/2006/extended-properties\"><Application>Writer</Application><Pages>3</Pages></Properties>");
      }
      if (more != null)
        more(package, main);
    }
    return path;
  }

  public static PackagePart AddPart(Package package, string uri, string contentType, string relType, string xml)
  {
    PackagePart part = package.CreatePart(new Uri(uri, UriKind.Relative), contentType);
    using (Stream stream = part.GetStream())
    {
      byte[] bytes = Encoding.UTF8.GetBytes(xml);
      stream.Write(bytes, 0, bytes.Length);
    }
    // A null relType leaves the part without a package relationship, which
    // NoMainPartFailsAndNoPackageIsNotValid relies on.
    if (relType != null)
      package.CreateRelationship(part.Uri, TargetMode.Internal, relType);
    return part;
  }

  public static unsafe int Open(PackProps props, string path, bool readOnly)
  {
    fixed (char* c = path)
      return props.mhOpen(c, readOnly);
  }

  // The value comes back as the caller would read the VARIANT; "untouched" when nothing was written.
  public static unsafe int Get(PackProps props, string block, string name, out object value)
  {
    tagVARIANT v = new tagVARIANT();
    // 0xFFFF matches none of the vt cases below, so "untouched" means the call wrote no vt, and 0
    // means it wrote VT_EMPTY.
    v.vt = 0xFFFF;
    int rc;
    fixed (char* b = block, n = name)
      rc = props.mhGetPropVal(b, n, &v);
    switch (v.vt)
    {
      case 0: value = null; break;
      case 3: value = v.lVal; break;
      case 5: value = v.dblVal; break;
      case 7: value = DateTime.FromOADate(v.date); break;
      case 8: value = Marshal.PtrToStringBSTR(v.bstrVal); Marshal.FreeBSTR(v.bstrVal); break;
      // Only -1 is taken as true, which is what mvToVariant writes for true.
      case 11: value = v.boolVal == -1; break;
      default: value = "untouched"; break;
    }
    return rc;
  }

  public static object Get(PackProps props, string block, string name)
  {
    object value;
    // Asserts a return code of 0, so tests can use the returned value directly.
    Assert.Equal(0, Get(props, block, name, out value));
    return value;
  }

  public static unsafe int Set(PackProps props, string block, string name, object value, ushort vt = 0)
  {
    tagVARIANT v = new tagVARIANT();
    // The vt argument is kept only when value matches none of the types below; a null value with
    // the default vt sends VT_EMPTY.
    v.vt = vt;
    if (value is string) { v.vt = 8; v.bstrVal = Marshal.StringToBSTR((string)value); }
    if (value is int) { v.vt = 3; v.lVal = (int)value; }
    if (value is double) { v.vt = 5; v.dblVal = (double)value; }
    if (value is bool) { v.vt = 11; v.boolVal = (short)((bool)value ? -1 : 0); }
    // The date is passed as it is; mhSetCorePropVal marks the converted value as UTC.
    if (value is DateTime) { v.vt = 7; v.date = ((DateTime)value).ToOADate(); }
    fixed (char* b = block, n = name)
    {
      int rc = props.mhSetPropVal(b, n, &v);
      // Only a string allocates a BSTR, so only vt 8 is freed, after the call has read it.
      if (v.vt == 8)
        Marshal.FreeBSTR(v.bstrVal);
      return rc;
    }
  }
}
