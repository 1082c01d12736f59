/*
 * Supplies the XsltContext for XPath evaluation with one extension function,
 * epdm:string-compare-ext. It resolves no variables and gives fixed answers for document order and
 * whitespace.
 */
using System;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;

class XsltExtensionsContext : XsltContext
{
  public XsltExtensionsContext(NameTable poTable)
    : base(poTable)
  {
  }

  public XsltExtensionsContext()
  {
  }

  public override IXsltContextFunction ResolveFunction(string poPrefix, string poName, XPathResultType[] paArgTypes)
  {
    // Prefix and name are matched with ordinal, case-sensitive equality. The returned function
    // declares string, string and boolean arguments with a Number result, so Minargs and Maxargs
    // are both 3.
    if ((string.Equals(poPrefix, "epdm")) && (string.Equals(poName, "string-compare-ext")))
    {
      XPathResultType[] vpArgTypes;
      vpArgTypes = new XPathResultType[3];
      vpArgTypes[0] = XPathResultType.String;
      vpArgTypes[1] = XPathResultType.String;
      vpArgTypes[2] = XPathResultType.Boolean;
      int vlen = vpArgTypes.Length;

      return new XPathStringCompareExtFunction(poName, vlen, vlen, vpArgTypes, XPathResultType.Number);
    }
    // Any other function name resolves to null.
    return null;
  }

  public override IXsltContextVariable ResolveVariable(string poPrefix, string poName)
  {
    return null;
  }

  public override int CompareDocument(string poBaseUri, string poNextbaseUri)
  {
    return 0;
  }

  public override bool PreserveWhitespace(XPathNavigator poNode)
  {
    return true;
  }

  public override bool Whitespace
  {
    get
    {
      return true;
    }
  }
}
