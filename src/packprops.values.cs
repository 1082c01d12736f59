using System;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml;


partial class PackProps
{
  private const ushort VT_EMPTY = 0;
  private const ushort VT_I4 = 3;
  private const ushort VT_R8 = 5;
  private const ushort VT_DATE = 7;
  private const ushort VT_BSTR = 8;
  private const ushort VT_BOOL = 11;
  private const String msCustomNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/custom-properties";
  private const String msAppNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/extended-properties";

  /// <summary>
  /// The name is one of the members of PackageProperties, matched without regard to case; an
  /// unknown name returns 0 with no value written.
  /// </summary>
  private unsafe int mhGetCorePropVal(char* bsAttribName, tagVARIANT* poValue)
  {
    PropertyInfo vProperty;

    vProperty = typeof(PackageProperties).GetProperty(new string(bsAttribName), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
    if (vProperty != null)
    {
      mvToVariant(vProperty.GetValue(moPackage.PackageProperties), poValue);
    }
    return 0;
  }

  /// <summary>
  /// Strings take VT_BSTR; dates take VT_DATE, or VT_BSTR text that mvAdjustDate parses.
  /// </summary>
  private unsafe int mhSetCorePropVal(char* bsAttribName, tagVARIANT* roValue)
  {
    PropertyInfo vProperty;
    String vsText;
    DateTime vDate;
    Object vValue;

    vProperty = typeof(PackageProperties).GetProperty(new string(bsAttribName), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
    if (vProperty == null)
    {
      return 0;
    }
    vsText = null;
    vDate = new DateTime();
    mvGetVariantText(roValue, ref vsText);
    if ((vProperty.PropertyType == typeof(String)) && (roValue->vt == VT_BSTR))
    {
      vValue = vsText;
    }
    else if ((vProperty.PropertyType != typeof(String)) && (roValue->vt == VT_DATE))
    {
      vValue = DateTime.SpecifyKind(DateTime.FromOADate(roValue->date), DateTimeKind.Utc);
    }
    else if ((vProperty.PropertyType != typeof(String)) && (roValue->vt == VT_BSTR) && mvAdjustDate(vsText, ref vDate))
    {
      vValue = vDate;
    }
    else
    {
      return -2147467259;
    }
    // Without DoNotWrapExceptions the read-only package's IOException would arrive wrapped in a
    // TargetInvocationException, which the callers' catch blocks do not take.
    vProperty.SetValue(moPackage.PackageProperties, vValue, BindingFlags.DoNotWrapExceptions, null, null, null);
    return 0;
  }

  /// <summary>
  /// bCustom chooses docProps/custom.xml, where the value's vt: element gives its type, over
  /// docProps/app.xml, whose values are read as text. A name the part does not hold, or a package
  /// without the part, gives VT_EMPTY.
  /// </summary>
  private unsafe int mhGetCustomOrAppPropVal(char* bsAttribName, tagVARIANT* poValue, bool bCustom)
  {
    PackagePart vPart;
    XmlDocument vDoc;
    XmlElement vProperty;
    XmlElement vValue;
    DateTime vDate;

    poValue->vt = VT_EMPTY;
    vPart = null;
    vDoc = mvLoadProperties(bCustom, false, ref vPart);
    if (vDoc == null)
    {
      return 0;
    }
    vProperty = mvFindProperty(vDoc, new string(bsAttribName), bCustom);
    if (vProperty == null)
    {
      return 0;
    }
    if (!bCustom)
    {
      mvToVariant(vProperty.InnerText, poValue);
      return 0;
    }
    vValue = (XmlElement)vProperty.FirstChild;
    vDate = new DateTime();
    switch (vValue.LocalName)
    {
      case "i4":
        mvToVariant(XmlConvert.ToInt32(vValue.InnerText), poValue);
        break;
      case "r8":
        mvToVariant(XmlConvert.ToDouble(vValue.InnerText), poValue);
        break;
      case "bool":
        mvToVariant(XmlConvert.ToBoolean(vValue.InnerText), poValue);
        break;
      case "filetime":
        if (mvAdjustDate(vValue.InnerText, ref vDate))
        {
          mvToVariant(vDate, poValue);
        }
        break;
      default:
        mvToVariant(vValue.InnerText, poValue);
        break;
    }
    return 0;
  }

  /// <summary>
  /// Replaces the value of the property that matches the name, or adds the property, and the part
  /// with its relationship where the package has none. app.xml takes no VT_DATE.
  /// </summary>
  private unsafe int mhSetCustomOrAppPropVal(char* bsAttribName, tagVARIANT* roValue, bool bCustom)
  {
    String vsName;
    String vsText;
    String vsType;
    PackagePart vPart;
    XmlDocument vDoc;
    XmlElement vProperty;
    int vPid;

    vsText = null;
    vsType = mvGetVariantText(roValue, ref vsText);
    if ((vsType == null) || (!bCustom && (roValue->vt == VT_DATE)))
    {
      return -2147467259;
    }
    vsName = new string(bsAttribName);
    vPart = null;
    vDoc = mvLoadProperties(bCustom, true, ref vPart);
    vProperty = mvFindProperty(vDoc, vsName, bCustom);
    if (!bCustom)
    {
      if (vProperty == null)
      {
        vProperty = (XmlElement)vDoc.DocumentElement.AppendChild(vDoc.CreateElement(vsName, msAppNamespace));
      }
      vProperty.InnerText = vsText;
    }
    else
    {
      if (vProperty == null)
      {
        // Office numbers custom properties from 2 upwards.
        vPid = 1;
        foreach (XmlElement vOther in vDoc.GetElementsByTagName("property", msCustomNamespace))
        {
          vPid = Math.Max(vPid, XmlConvert.ToInt32(vOther.GetAttribute("pid")));
        }
        vProperty = (XmlElement)vDoc.DocumentElement.AppendChild(vDoc.CreateElement("property", msCustomNamespace));
        vProperty.SetAttribute("fmtid", "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}");
        vProperty.SetAttribute("pid", XmlConvert.ToString(vPid + 1));
        vProperty.SetAttribute("name", vsName);
      }
      vProperty.IsEmpty = true;
      vProperty.AppendChild(vDoc.CreateElement("vt", vsType, "http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes")).InnerText = vsText;
    }
    using (Stream vStream = vPart.GetStream(FileMode.Create, FileAccess.Write))
    {
      vDoc.Save(vStream);
    }
    return 0;
  }

  /// <summary>
  /// Loads the XML of the custom or the app properties part; when the package has none, returns
  /// null, or with bCreate creates the part, its relationship and an empty Properties element.
  /// </summary>
  private XmlDocument mvLoadProperties(bool bCustom, bool bCreate, ref PackagePart roPart)
  {
    String vsRelType;
    XmlDocument vDoc;

    vsRelType = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/" + (bCustom ? "custom-properties" : "extended-properties");
    vDoc = new XmlDocument();
    foreach (PackageRelationship vRel in moPackage.GetRelationshipsByType(vsRelType))
    {
      roPart = moPackage.GetPart(PackUriHelper.ResolvePartUri(new Uri("/", UriKind.Relative), vRel.TargetUri));
      using (Stream vStream = roPart.GetStream(FileMode.Open, FileAccess.Read))
      {
        vDoc.Load(vStream);
      }
      return vDoc;
    }
    if (!bCreate)
    {
      return null;
    }
    roPart = moPackage.CreatePart(new Uri(bCustom ? "/docProps/custom.xml" : "/docProps/app.xml", UriKind.Relative), "application/vnd.openxmlformats-officedocument." + (bCustom ? "custom" : "extended") + "-properties+xml");
    moPackage.CreateRelationship(roPart.Uri, TargetMode.Internal, vsRelType);
    vDoc.AppendChild(vDoc.CreateElement("Properties", bCustom ? msCustomNamespace : msAppNamespace));
    return vDoc;
  }

  /// <summary>
  /// Finds the custom property by its name attribute, or the app element by its local name, without
  /// regard to case.
  /// </summary>
  private XmlElement mvFindProperty(XmlDocument poDoc, String poName, bool bCustom)
  {
    XsltExtensionsContext vContext;
    String vsQuote;

    vContext = new XsltExtensionsContext(new NameTable());
    vContext.AddNamespace("p", bCustom ? msCustomNamespace : msAppNamespace);
    vsQuote = poName.Contains("'") ? "\"" : "'";
    return (XmlElement)poDoc.SelectSingleNode("/p:Properties/" + (bCustom ? "p:property" : "*") + "[epdm:string-compare-ext(string(" + (bCustom ? "@name" : "local-name()") + "), " + vsQuote + poName + vsQuote + ", true()) = 0]", vContext);
  }

  /// <summary>
  /// Writes a string as a BSTR that the caller frees, a date as UTC, and null as VT_EMPTY.
  /// </summary>
  private unsafe void mvToVariant(Object poValue, tagVARIANT* roValue)
  {
    if (poValue is String)
    {
      roValue->vt = VT_BSTR;
      roValue->bstrVal = Marshal.StringToBSTR((String)poValue);
    }
    else if (poValue is DateTime)
    {
      roValue->vt = VT_DATE;
      roValue->date = ((DateTime)poValue).ToUniversalTime().ToOADate();
    }
    else if (poValue is int)
    {
      roValue->vt = VT_I4;
      roValue->lVal = (int)poValue;
    }
    else if (poValue is double)
    {
      roValue->vt = VT_R8;
      roValue->dblVal = (double)poValue;
    }
    else if (poValue is bool)
    {
      roValue->vt = VT_BOOL;
      roValue->boolVal = (short)((bool)poValue ? -1 : 0);
    }
    else
    {
      roValue->vt = VT_EMPTY;
    }
  }

  /// <summary>
  /// Returns the vt: element name for the VARIANT's type, with its value as XML text (a date as UTC
  /// ending in Z), or null for a type the properties do not hold.
  /// </summary>
  private unsafe String mvGetVariantText(tagVARIANT* roValue, ref String rsText)
  {
    switch (roValue->vt)
    {
      case VT_BSTR:
        rsText = Marshal.PtrToStringBSTR(roValue->bstrVal);
        return "lpwstr";
      case VT_I4:
        rsText = XmlConvert.ToString(roValue->lVal);
        return "i4";
      case VT_R8:
        rsText = XmlConvert.ToString(roValue->dblVal);
        return "r8";
      case VT_BOOL:
        rsText = XmlConvert.ToString(roValue->boolVal != 0);
        return "bool";
      case VT_DATE:
        rsText = DateTime.FromOADate(roValue->date).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        return "filetime";
    }
    return null;
  }
}
