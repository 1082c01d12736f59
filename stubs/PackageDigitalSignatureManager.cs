// Stand-in for WindowsBase's PackageDigitalSignatureManager and VerifyResult, which the
// System.IO.Packaging package does not carry: only the members PackProps.mhOpen calls. It finds the
// signature parts through the package's digital-signature origin and checks each with SignedXml.
using System.Collections.Generic;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace System.IO.Packaging
{
  enum VerifyResult
  {
    Success,
    InvalidSignature
  }

  class PackageDigitalSignatureManager
  {
    private List<PackagePart> moSignatureParts;

    public PackageDigitalSignatureManager(Package poPackage)
    {
      PackagePart vOriginPart;

      moSignatureParts = new List<PackagePart>();
      foreach (PackageRelationship vOriginRel in poPackage.GetRelationshipsByType("http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/origin"))
      {
        vOriginPart = poPackage.GetPart(PackUriHelper.ResolvePartUri(new Uri("/", UriKind.Relative), vOriginRel.TargetUri));
        foreach (PackageRelationship vRel in vOriginPart.GetRelationshipsByType("http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/signature"))
        {
          moSignatureParts.Add(poPackage.GetPart(PackUriHelper.ResolvePartUri(vOriginPart.Uri, vRel.TargetUri)));
        }
      }
    }

    public bool IsSigned
    {
      get
      {
        return moSignatureParts.Count > 0;
      }
    }

    public VerifyResult VerifySignatures(bool bExitOnFailure)
    {
      VerifyResult vResult;
      XmlDocument vDoc;
      SignedXml vSignedXml;

      // With no signature parts this stub returns Success, unlike WindowsBase, whose
      // VerifySignatures returns NotSigned, a member this enum lacks.
      vResult = VerifyResult.Success;
      foreach (PackagePart vPart in moSignatureParts)
      {
        vDoc = new XmlDocument();
        vDoc.PreserveWhitespace = true;
        using (Stream vStream = vPart.GetStream(FileMode.Open, FileAccess.Read))
        {
          vDoc.Load(vStream);
        }
        vSignedXml = new SignedXml(vDoc);
        vSignedXml.LoadXml(vDoc.DocumentElement);
        if (!vSignedXml.CheckSignature())
        {
          vResult = VerifyResult.InvalidSignature;
          if (bExitOnFailure)
            return vResult;
        }
      }
      return vResult;
    }
  }
}
