using System;
using System.IO;
using System.IO.Packaging;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using Xunit;

public class OpenTests
{
  [Fact]
  public void FileThatIsNotAPackageOpensAndPropertyCallsReturnOne()
  {
    // Both plain text and an empty file open; property calls then return 1, apart from the code
    // for nothing open.
    foreach (string text in new[] { "plain text", "" })
    {
      using (PackProps props = new PackProps())
      {
        object value;
        Assert.Equal(0, Caller.Open(props, Caller.NewFile("notes.docx", text), true));
        Assert.Equal(1, Caller.Get(props, "Core", "Title", out value));
        Assert.Equal(1, Caller.Set(props, "Core", "Title", "x"));
      }
    }
  }

  [Fact]
  public void MissingFileIsAnIoError()
  {
    using (PackProps props = new PackProps())
      Assert.Equal(-2147220981, Caller.Open(props, Caller.NewFile("missing.docx"), true));
  }

  [Fact]
  public void SamePathInAnyCaseKeepsTheOpenPackage()
  {
    string path = Caller.MakeDocx(false);
    using (PackProps props = new PackProps())
    {
      Assert.Equal(0, Caller.Open(props, path, false));
      // The same path in another case and the same mode keeps the open package; asking read-only
      // on it then fails.
      Assert.Equal(0, Caller.Open(props, path.ToUpperInvariant(), false));
      Assert.Equal("Report", Caller.Get(props, "Core", "Title"));
      Assert.Equal(-2147220981, Caller.Open(props, path.ToUpperInvariant(), true));
    }
  }

  [Fact]
  public void SignatureMustVerify()
  {
    string tampered = SignedDocx(true);
    using (PackProps props = new PackProps())
    {
      Assert.Equal(0, Caller.Open(props, SignedDocx(false), true));
      Assert.Equal("Report", Caller.Get(props, "Core", "Title"));
      object value;
      // A signature that fails verification refuses the open, and no package stays open, so Get
      // fails as with nothing open.
      Assert.Equal(262716, Caller.Open(props, tampered, true));
      Assert.Equal(-2147467259, Caller.Get(props, "Core", "Title", out value));
    }
    // Opening with FileShare.None throws if the refused open left the file held.
    using (File.Open(tampered, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
    {
    }
  }

  static string SignedDocx(bool tamper)
  {
    XmlDocument data = new XmlDocument();
    data.LoadXml("<Manifest>document.xml</Manifest>");
    // The signature covers an object inside itself, not package parts; renaming text in that
    // object after signing breaks its digest.
    SignedXml signed = new SignedXml(new XmlDocument());
    signed.SigningKey = RSA.Create();
    signed.AddObject(new DataObject("idPackageObject", null, null, data.DocumentElement));
    signed.AddReference(new Reference("#idPackageObject"));
    signed.KeyInfo = new KeyInfo();
    signed.KeyInfo.AddClause(new RSAKeyValue((RSA)signed.SigningKey));
    signed.ComputeSignature();
    string xml = signed.GetXml().OuterXml;
    if (tamper)
      xml = xml.Replace("document.xml", "other.xml");
    return Caller.MakeDocx(false, (package, main) =>
    {
      // The origin part is empty; the signature part is related only from it, not from the
      // package.
      PackagePart origin = Caller.AddPart(package, "/_xmlsignatures/origin.sigs", "application/vnd.openxmlformats-package.digital-signature-origin", "http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/origin", "");
      PackagePart signature = Caller.AddPart(package, "/_xmlsignatures/sig1.xml", "application/vnd.openxmlformats-package.digital-signature-xmlsignature+xml", null, xml);
      origin.CreateRelationship(signature.Uri, TargetMode.Internal, "http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/signature");
    });
  }
}

public class PropertyTests
{
  /// <summary>
  /// Flushed and reopened read-only, so later gets read the saved file, not memory.
  /// </summary>
  static PackProps Reopen(PackProps props, string path)
  {
    Assert.Equal(0, props.mhFlush());
    props.Dispose();
    props = new PackProps();
    Assert.Equal(0, Caller.Open(props, path, true));
    return props;
  }

  [Fact]
  public void CorePropertiesReadAndWrite()
  {
    string path = Caller.MakeDocx(false);
    PackProps props = new PackProps();
    Assert.Equal(0, Caller.Open(props, path, false));
    // Block and property names match without regard to case.
    Assert.Equal("Report", Caller.Get(props, "core", "TITLE"));
    Assert.Null(Caller.Get(props, "Core", "Subject"));
    Assert.Equal(0, Caller.Set(props, "Summary", "subject", "Sales"));
    // An Unspecified DateTime goes over as its wall-clock OLE date, is stored as that UTC time and
    // reads back unchanged.
    Assert.Equal(0, Caller.Set(props, "Core", "Created", new DateTime(2026, 1, 2, 3, 4, 5)));
    Assert.Equal(0, Caller.Set(props, "Core", "LastPrinted", "2026-03-04T15:40:00Z"));
    // A number is refused by both a string and a date core property.
    Assert.Equal(-2147467259, Caller.Set(props, "Core", "Title", 5));
    Assert.Equal(-2147467259, Caller.Set(props, "Core", "Modified", 5));
    props = Reopen(props, path);
    Assert.Equal("Sales", Caller.Get(props, "Summary", "Subject"));
    Assert.Equal("Report", Caller.Get(props, "Core", "Title"));
    Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), Caller.Get(props, "Core", "created"));
    Assert.Equal(new DateTime(2026, 3, 5), Caller.Get(props, "Core", "LastPrinted"));
    props.Dispose();
  }

  [Fact]
  public void CustomPropertiesReadAndWriteEachType()
  {
    string path = Caller.MakeDocx(true);
    PackProps props = new PackProps();
    Assert.Equal(0, Caller.Open(props, path, false));
    // The vt: elements give the types back: lpwstr, i4, r8, bool and filetime.
    Assert.Equal("Acme", Caller.Get(props, "CustomProperty", "client"));
    Assert.Equal(7, Caller.Get(props, "customproperty", "COPIES"));
    Assert.Equal(2.5, Caller.Get(props, "CustomProperty", "Rate"));
    Assert.Equal(true, Caller.Get(props, "CustomProperty", "Final"));
    Assert.Equal(new DateTime(2026, 3, 5), Caller.Get(props, "CustomProperty", "Due"));
    Assert.Null(Caller.Get(props, "CustomProperty", "Nothing"));
    // An int on an existing text property replaces both its value and its type.
    Assert.Equal(0, Caller.Set(props, "CustomProperty", "CLIENT", 12));
    Assert.Equal(0, Caller.Set(props, "CustomProperty", "Owner's", "Ann"));
    Assert.Equal(0, Caller.Set(props, "CustomProperty", "Ratio", 0.25));
    Assert.Equal(0, Caller.Set(props, "CustomProperty", "Draft", false));
    Assert.Equal(0, Caller.Set(props, "CustomProperty", "Sent", new DateTime(2026, 5, 6, 7, 8, 9)));
    props = Reopen(props, path);
    Assert.Equal(12, Caller.Get(props, "CustomProperty", "Client"));
    Assert.Equal("Ann", Caller.Get(props, "CustomProperty", "owner's"));
    Assert.Equal(0.25, Caller.Get(props, "CustomProperty", "Ratio"));
    Assert.Equal(false, Caller.Get(props, "CustomProperty", "Draft"));
    Assert.Equal(new DateTime(2026, 5, 6, 0, 0, 9), Caller.Get(props, "CustomProperty", "Sent"));
    props.Dispose();
  }

  [Fact]
  public void MissingPropertyPartsAreCreatedAndNumbered()
  {
    string path = Caller.MakeDocx(false);
    PackProps props = new PackProps();
    Assert.Equal(0, Caller.Open(props, path, false));
    Assert.Null(Caller.Get(props, "CustomProperty", "Client"));
    Assert.Null(Caller.Get(props, "App", "Company"));
    // vt 2 with no value is a type the properties do not hold, so it is refused.
    Assert.Equal(-2147467259, Caller.Set(props, "CustomProperty", "Client", null, 2));
    Assert.Equal(0, Caller.Set(props, "CustomProperty", "Client", "Acme"));
    Assert.Equal(0, Caller.Set(props, "CustomProperty", "Copies", 3));
    Assert.Equal(0, Caller.Set(props, "Extended", "Company", "Acme"));
    props = Reopen(props, path);
    Assert.Equal("Acme", Caller.Get(props, "CustomProperty", "Client"));
    Assert.Equal("Acme", Caller.Get(props, "App", "Company"));
    props.Dispose();
    using (Package package = Package.Open(path, FileMode.Open, FileAccess.Read))
    {
      XmlDocument custom = new XmlDocument();
      using (Stream stream = package.GetPart(new Uri("/docProps/custom.xml", UriKind.Relative)).GetStream())
        custom.Load(stream);
      XmlNodeList list = custom.DocumentElement.ChildNodes;
      // The part created for this package numbers its properties from 2.
      Assert.Equal(new[] { "2", "3" }, new[] { ((XmlElement)list[0]).GetAttribute("pid"), ((XmlElement)list[1]).GetAttribute("pid") });
    }
  }

  [Fact]
  public void AppPropertiesReadAndWriteAsText()
  {
    string path = Caller.MakeDocx(true);
    PackProps props = new PackProps();
    Assert.Equal(0, Caller.Open(props, path, false));
    Assert.Equal("Writer", Caller.Get(props, "DocSummary", "application"));
    Assert.Equal("3", Caller.Get(props, "App", "Pages"));
    // App values are stored as text, so 4 reads back as "4" and true as "true".
    Assert.Equal(0, Caller.Set(props, "App", "pages", 4));
    Assert.Equal(0, Caller.Set(props, "Extended", "Company", "Acme"));
    Assert.Equal(0, Caller.Set(props, "App", "SharedDoc", true));
    // App refuses dates even though the type is otherwise held.
    Assert.Equal(-2147467259, Caller.Set(props, "App", "Pages", DateTime.Today));
    props = Reopen(props, path);
    Assert.Equal("4", Caller.Get(props, "Extended", "Pages"));
    Assert.Equal("Acme", Caller.Get(props, "App", "company"));
    Assert.Equal("true", Caller.Get(props, "App", "SharedDoc"));
    props.Dispose();
  }

  [Fact]
  public void UnknownBlockOrNameWritesNothing()
  {
    using (PackProps props = new PackProps())
    {
      Assert.Equal(0, Caller.Open(props, Caller.MakeDocx(true), false));
      // An unknown block, or a name PackageProperties lacks, returns 0 and leaves the VARIANT as
      // it was; setting through an unknown block changes nothing.
      Assert.Equal("untouched", Caller.Get(props, "Other", "Title"));
      Assert.Equal("untouched", Caller.Get(props, "Core", "Pages"));
      Assert.Equal(0, Caller.Set(props, "Other", "Title", "x"));
      Assert.Equal("Report", Caller.Get(props, "Core", "Title"));
    }
  }

  [Fact]
  public void NothingOpenOrReadOnlyRefuses()
  {
    using (PackProps props = new PackProps())
    {
      object value;
      // Nothing open refuses both calls with the same failure code as a type mismatch.
      Assert.Equal(-2147467259, Caller.Get(props, "Core", "Title", out value));
      Assert.Equal(-2147467259, Caller.Set(props, "Core", "Title", "x"));
      Assert.Equal(0, Caller.Open(props, Caller.MakeDocx(true), true));
      // A read-only package refuses sets in each block; only a non-zero code is pinned.
      Assert.NotEqual(0, Caller.Set(props, "Core", "Title", "x"));
      Assert.NotEqual(0, Caller.Set(props, "CustomProperty", "Client", "x"));
      Assert.NotEqual(0, Caller.Set(props, "App", "Pages", "x"));
      Assert.Equal("Report", Caller.Get(props, "Core", "Title"));
    }
  }
}
