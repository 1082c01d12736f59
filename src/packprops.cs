/*
 * Opens an Open Packaging Conventions file through System.IO.Packaging and reads or writes its
 * properties and external OLE object links, reporting integer codes instead of throwing. mhOpen
 * caches one Package, its path and its access mode in fields that every other method checks. A
 * package whose signatures fail verification is left unopened. A file the packaging API rejects as
 * malformed sets mbZeroLength, after which the property and link methods return early. mhClose,
 * mhFlush and Dispose release the package, so mhOpen is needed again after any of them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.IO.Packaging;
using System.Xml;


partial class PackProps : IDisposable
{
  private String moPath;
  /// <summary>
  /// mbOpen is set only after a successful open and signature check. mbOpenedReadOnly records the
  /// access mode used. mbZeroLength marks a file rejected as malformed.
  /// </summary>
  private bool mbOpen;
  private bool mbOpenedReadOnly;
  private bool mbZeroLength;
  private Package moPackage;

  public PackProps()
  {
    mbOpen = false;
    mbOpenedReadOnly = false;
    mbZeroLength = false;
    moPackage = null;
    moPath = null;
  }

  /// <summary>
  /// Used by Dispose; it closes through mhClose only when a package exists and ignores the returned
  /// code.
  /// </summary>
  private void mvReleasePackage()
  {
    if (moPackage != null)
    {
      mhClose();
    }
  }

  /// <summary>
  /// Returns 0 in three cases: the package is now open, it already was, or the file was rejected as
  /// malformed (mbZeroLength is then set). Returns 262716 when the package is signed but
  /// VerifySignatures(true) does not succeed. I/O and other system exceptions get their own codes.
  /// </summary>
  public unsafe int mhOpen(char* bsPath, bool bReadOnly)
  {
    try
    {
      String vsPath;
      FileAccess vFileAccess;
      FileShare vFileShare;

      vsPath = new string(bsPath);
      // The reopen is skipped only when a package is already open on the same path, compared
      // case-insensitively, with the same read-only flag. For example, "doc.docx" then "DOC.DOCX"
      // with the same flag returns 0 at once.
      if ((moPackage == null) ||
        (String.IsNullOrEmpty(moPath)) ||
        (String.Compare(vsPath, moPath, true) != 0) ||
        (mbOpenedReadOnly != bReadOnly) ||
        (!mbOpen))
      {
        Debug.Assert(vsPath != null);
        moPath = vsPath;
        // A previous package is closed if open and then disposed before the new one replaces it.
        // This also covers one left unopened by a failed signature check.
        if (moPackage != null)
        {
          if (mbOpen)
          {
            this.moPackage.Close();
            mbOpen = false;
            this.mbOpenedReadOnly = false;
            this.mbZeroLength = false;
          }
          ((IDisposable)moPackage).Dispose();
        }
        mbZeroLength = false;
        if (bReadOnly)
        {
          vFileShare = FileShare.Read;
          vFileAccess = FileAccess.Read;
        }
        else
        {
          vFileShare = FileShare.None;
          vFileAccess = FileAccess.ReadWrite;
        }
        Package vPackage;
        // FileMode.Open requires the file to exist. moPackage is assigned before the signature
        // check so that a later mhOpen or mhClose can still release it.
        vPackage = Package.Open(moPath, FileMode.Open, vFileAccess, vFileShare);
        moPackage = vPackage;
        PackageDigitalSignatureManager vReader;
        vReader = new PackageDigitalSignatureManager(vPackage);
        // On a failed check mbOpen stays false, so property calls report failure and the next
        // mhOpen reopens the file.
        if (vReader.IsSigned && (vReader.VerifySignatures(true) != VerifyResult.Success))
        {
          return 262716;
        }
        mbOpen = true;
        mbOpenedReadOnly = bReadOnly;
      }
    }
    catch (IOException ex)
    {
      // IOException is handled ahead of the broader SystemException handler, which would otherwise
      // catch it, so that it gets its own code.
      Debug.WriteLine(ex.Message);
      Debug.Indent();
      Debug.WriteLine(ex);
      Debug.Unindent();
      return -2147220981;
    }
    catch (SystemException ex) when ((ex is FileFormatException) || (ex is InvalidDataException))
    {
      // A malformed package is treated as empty rather than as an error: it is released,
      // mbZeroLength is set, and the method falls through to return 0.
      mbZeroLength = true;
      if (moPackage != null)
      {
        if (mbOpen)
        {
          this.moPackage.Close();
        }
        ((IDisposable)moPackage).Dispose();
      }
      mbOpen = false;
      mbOpenedReadOnly = false;
    }
    catch (SystemException ex)
    {
      Debug.WriteLine(ex.Message);
      Debug.Indent();
      Debug.WriteLine(ex);
      Debug.Unindent();
      return -2147467259;
    }
    return 0;
  }

  /// <summary>
  /// Package.Close saves pending changes before releasing the file. If it throws, moPackage and the
  /// flags keep their values; otherwise the flags are reset even when no package was held.
  /// </summary>
  public int mhClose()
  {
    try
    {
      if (moPackage != null)
      {
        moPackage.Close();
        moPackage = null;
      }
      mbOpen = false;
      mbOpenedReadOnly = false;
      this.mbZeroLength = false;
    }
    catch (IOException ex)
    {
      Debug.WriteLine(ex.Message);
      Debug.Indent();
      Debug.WriteLine(ex);
      Debug.Unindent();
      return -2147220981;
    }
    catch (SystemException ex)
    {
      Debug.WriteLine(ex.Message);
      Debug.Indent();
      Debug.WriteLine(ex);
      Debug.Unindent();
      return -2147467259;
    }
    return 0;
  }

  /// <summary>
  /// Writes pending changes and then closes the package, so a successful flush needs a new mhOpen
  /// before further property calls. With no package it does nothing and returns 0.
  /// </summary>
  public int mhFlush()
  {
    try
    {
      if (moPackage != null)
      {
        moPackage.Flush();
        mhClose();
      }
    }
    catch (IOException ex)
    {
      Debug.WriteLine(ex.Message);
      Debug.Indent();
      Debug.WriteLine(ex);
      Debug.Unindent();
      return -2147220981;
    }
    catch (SystemException ex)
    {
      Debug.WriteLine(ex.Message);
      Debug.Indent();
      Debug.WriteLine(ex);
      Debug.Unindent();
      return -2147467259;
    }
    return 0;
  }

  /// <summary>
  /// Routes by block name, compared case-insensitively. Summary and Core go to mhGetCorePropVal,
  /// CustomProperty goes to mhGetCustomOrAppPropVal with true, and DocSummary, Extended and App go
  /// to it with false. An unknown block returns 0 without touching poValue, and a malformed file
  /// returns 1.
  /// </summary>
  public unsafe int mhGetPropVal(char* bsBlockName, char* bsAttribName, tagVARIANT* poValue)
  {
    if (mbZeroLength)
      return 1;

    if ((moPackage != null) && mbOpen)
    {
      try
      {
        String vsBlockName;

        vsBlockName = new string(bsBlockName);
        if ((String.Compare(vsBlockName, "Summary", true) == 0) || (String.Compare(vsBlockName, "Core", true) == 0))
        {
          return mhGetCorePropVal(bsAttribName, poValue);
        }

        if (String.Compare(vsBlockName, "CustomProperty", true) == 0)
        {
          return mhGetCustomOrAppPropVal(bsAttribName, poValue, true);
        }

        if ((String.Compare(vsBlockName, "DocSummary", true) == 0) || (String.Compare(vsBlockName, "Extended", true) == 0) || (String.Compare(vsBlockName, "App", true) == 0))
        {
          return mhGetCustomOrAppPropVal(bsAttribName, poValue, false);
        }

        return 0;
      }
      catch (IOException ex)
      {
        Debug.WriteLine(ex.Message);
        Debug.Indent();
        Debug.WriteLine(ex);
        Debug.Unindent();
        return -2147220981;
      }
      catch (SystemException ex)
      {
        Debug.WriteLine(ex.Message);
        Debug.Indent();
        Debug.WriteLine(ex);
        Debug.Unindent();
        return -2147467259;
      }
    }

    // Reached when no package is open, including after a failed signature check or after mhFlush.
    return -2147467259;
  }

  /// <summary>
  /// Uses the same block routing and return codes as mhGetPropVal, passing the value to the
  /// matching setter.
  /// </summary>
  public unsafe int mhSetPropVal(char* bsBlockName, char* bsAttribName, tagVARIANT* roValue)
  {
    if (mbZeroLength)
      return 1;

    if ((moPackage != null) && mbOpen)
    {
      try
      {
        String vsBlockName;

        vsBlockName = new string(bsBlockName);
        if ((String.Compare(vsBlockName, "Summary", true) == 0) || (String.Compare(vsBlockName, "Core", true) == 0))
        {
          return mhSetCorePropVal(bsAttribName, roValue);
        }

        if ((String.Compare(vsBlockName, "DocSummary", true) == 0) || (String.Compare(vsBlockName, "Extended", true) == 0) || (String.Compare(vsBlockName, "App", true) == 0))
        {
          return mhSetCustomOrAppPropVal(bsAttribName, roValue, false);
        }

        if (String.Compare(vsBlockName, "CustomProperty", true) == 0)
        {
          return mhSetCustomOrAppPropVal(bsAttribName, roValue, true);
        }

        return 0;
      }
      catch (IOException ex)
      {
        Debug.WriteLine(ex.Message);
        Debug.Indent();
        Debug.WriteLine(ex);
        Debug.Unindent();
        return -2147220981;
      }
      catch (SystemException ex)
      {
        Debug.WriteLine(ex.Message);
        Debug.Indent();
        Debug.WriteLine(ex);
        Debug.Unindent();
        return -2147467259;
      }
    }

    return -2147467259;
  }

  /// <summary>
  /// Adds to roPaths and roIds in step, so index i of both describes the same link. Only the first
  /// officeDocument relationship at the package root is followed, with its target resolved against
  /// "/". Of that part's oleObject relationships, only external ones with an absolute file URI are
  /// kept, as their LocalPath.
  /// </summary>
  public int mhGetExternalOleObjectsPaths(StringCollection roPaths, StringCollection roIds)
  {
    if (mbZeroLength)
      return 0;

    try
    {
      IEnumerator<PackageRelationship> vEnumerator;
      PackageRelationship vRel;
      Uri vUri;
      string vsFilterRelOfficeDocument;
      PackageRelationshipCollection vPackageRelationshipCollection;
      PackagePart vDocumentPart;

      vsFilterRelOfficeDocument = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument";
      vPackageRelationshipCollection = moPackage.GetRelationshipsByType(vsFilterRelOfficeDocument);
      vDocumentPart = null;
      vUri = new Uri("/", UriKind.Relative);
      using (vEnumerator = vPackageRelationshipCollection.GetEnumerator())
      {
        if (vEnumerator.MoveNext())
        {
          vRel = vEnumerator.Current;
          vUri = PackUriHelper.ResolvePartUri(vUri, vRel.TargetUri);
          vDocumentPart = moPackage.GetPart(vUri);
        }
      }
      if (vDocumentPart == null)
      {
        return -2147467259;
      }

      string vsFilterRelOleObject = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/oleObject";
      PackageRelationshipCollection vPackageRelationshipCollectionDoc = vDocumentPart.GetRelationshipsByType(vsFilterRelOleObject);
      using (vEnumerator = vPackageRelationshipCollectionDoc.GetEnumerator())
      {
        while (vEnumerator.MoveNext())
        {
          vRel = vEnumerator.Current;
          if ((vRel.TargetMode == TargetMode.External) && (vRel.TargetUri.IsAbsoluteUri) && (vRel.TargetUri.IsFile))
          {
            roPaths.Add(vRel.TargetUri.LocalPath);
            roIds.Add(vRel.Id);
          }
        }
      }
    }
    catch (IOException ex)
    {
      Debug.WriteLine(ex.Message);
      Debug.Indent();
      Debug.WriteLine(ex);
      Debug.Unindent();
      return -2147220981;
    }
    catch (FormatException)
    {
      // FormatException, which includes the FileFormatException raised for bad package content,
      // returns 0; entries already added stay in the collections.
      return 0;
    }
    catch (SystemException ex)
    {
      Debug.WriteLine(ex.Message);
      Debug.Indent();
      Debug.WriteLine(ex);
      Debug.Unindent();
      return -2147467259;
    }
    return 0;
  }

  /// <summary>
  /// Sets the Target of each external file oleObject relationship whose Id matches an roIds entry,
  /// case-insensitively, to the roPaths entry at the same index. roIds needs at least as many
  /// entries as roPaths. The document part is found the same way as in
  /// mhGetExternalOleObjectsPaths.
  /// </summary>
  public int mhSetExternalOleObjectsPaths(StringCollection roPaths, StringCollection roIds)
  {
    if (mbZeroLength)
      return 1;
    try
    {
      IEnumerator<PackageRelationship> vDocumentEnumerator;
      IEnumerator<PackageRelationship> vOleObjectEnumerator;
      PackageRelationship vRel;
      Uri vUri;
      string vsFilterRelOfficeDocument;
      PackageRelationshipCollection vPackageRelationshipCollection;
      PackagePart vDocumentPart;
      vsFilterRelOfficeDocument = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument";
      string vsRelNamespace = "http://schemas.openxmlformats.org/package/2006/relationships";
      vPackageRelationshipCollection = moPackage.GetRelationshipsByType(vsFilterRelOfficeDocument);
      vDocumentPart = null;
      vUri = new Uri("/", UriKind.Relative);
      using (vDocumentEnumerator = vPackageRelationshipCollection.GetEnumerator())
      {
        if (vDocumentEnumerator.MoveNext())
        {
          vRel = vDocumentEnumerator.Current;
          vUri = PackUriHelper.ResolvePartUri(vUri, vRel.TargetUri);
          vDocumentPart = moPackage.GetPart(vUri);
        }
      }
      if (vDocumentPart == null)
      {
        return -2147467259;
      }
      XmlNamespaceManager vXmlNSManager;
      vXmlNSManager = new XmlNamespaceManager(new NameTable());
      // The relationships XML uses this namespace as its default, so XPath needs a bound prefix to
      // match its elements.
      vXmlNSManager.AddNamespace("r", vsRelNamespace);
      string vsFilterRelOleObject = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/oleObject";
      PackageRelationshipCollection vPackageRelationshipCollectionDoc = vDocumentPart.GetRelationshipsByType(vsFilterRelOleObject);
      {
        using (vOleObjectEnumerator = vPackageRelationshipCollectionDoc.GetEnumerator())
        {
          while (vOleObjectEnumerator.MoveNext())
          {
            vRel = vOleObjectEnumerator.Current;
            if ((vRel.TargetMode == TargetMode.External) && (vRel.TargetUri.IsAbsoluteUri) && (vRel.TargetUri.IsFile))
            {
              int vLoop = 0;
              int vCount = roPaths.Count;
              for (vLoop = 0; vLoop < vCount; vLoop++)
              {
                string vsPath;
                string vsId;
                vsPath = roPaths[vLoop];
                vsId = roIds[vLoop];
                if (String.Compare(vRel.Id, vsId, true) == 0)
                {
                  PackagePart vRelPart;
                  XmlDocument vDoc;
                  Uri vNewUri;
                  // The edit is made on the raw XML of the document part's relationships part. The
                  // matching Relationship element's Target is replaced, and the part is rewritten
                  // with FileMode.Create. Each match repeats this load and save.
                  vRelPart = moPackage.GetPart(PackUriHelper.GetRelationshipPartUri(vDocumentPart.Uri));

                  // A relative path throws UriFormatException, which lands in the SystemException
                  // handler.
                  vNewUri = new Uri(vsPath, UriKind.Absolute);

                  vDoc = new XmlDocument();
                  using (Stream vStream = vRelPart.GetStream(FileMode.Open, FileAccess.Read))
                  {
                    vDoc.Load(vStream);
                  }
                  ((XmlElement)vDoc.SelectSingleNode("/r:Relationships/r:Relationship[@Id='" + vRel.Id + "']", vXmlNSManager)).SetAttribute("Target", vNewUri.ToString());
                  using (Stream vStream = vRelPart.GetStream(FileMode.Create, FileAccess.Write))
                  {
                    vDoc.Save(vStream);
                  }
                }
              }
            }
          }
        }

        return 0;
      }
    }
    catch (IOException ex)
    {
      Debug.WriteLine(ex.Message);
      Debug.Indent();
      Debug.WriteLine(ex);
      Debug.Unindent();
      return -2147220981;
    }
    catch (SystemException ex)
    {
      Debug.WriteLine(ex.Message);
      Debug.Indent();
      Debug.WriteLine(ex);
      Debug.Unindent();
      return -2147467259;
    }
  }

  /// <summary>
  /// Parses the text, converts it to UTC and snaps it to midnight. An hour of 12 or later moves to
  /// the next day, an hour of 10 or earlier moves back to the same day, and hour 11 is left
  /// unchanged. For example, 13:45 becomes 00:00 of the next day and 09:30 becomes 00:00; seconds
  /// are not cleared. oDate changes only when parsing succeeds.
  /// </summary>
  private bool mvAdjustDate(string oStringVal, ref DateTime oDate)
  {
    DateTime vNewDate;
    bool vParseSuccess = DateTime.TryParse(oStringVal, out vNewDate);
    if (vParseSuccess)
    {
      vNewDate = vNewDate.ToUniversalTime();
      if (vNewDate.Hour >= 12)
      {
        vNewDate = vNewDate.AddHours(24 - vNewDate.Hour);
        vNewDate = vNewDate.AddMinutes(-vNewDate.Minute);
      }
      else if (vNewDate.Hour <= 10)
      {
        vNewDate = vNewDate.AddHours(-vNewDate.Hour);
        vNewDate = vNewDate.AddMinutes(-vNewDate.Minute);
      }
      oDate = vNewDate;
    }
    return vParseSuccess;
  }
  
  protected virtual void Dispose(bool bDisposing)
  {
    // Goes through mvReleasePackage, so disposing closes a held package via mhClose and resets all
    // flags.
    if (bDisposing)
      this.mvReleasePackage();
  }

  public void Dispose()
  {
    this.Dispose(true);
    GC.SuppressFinalize(this);
  }
}
