/*
 * Exposes a string comparison to XPath. The constructor stores the argument counts and types that
 * XsltExtensionsContext supplies, the properties hand them back to the XPath engine, and Invoke
 * converts the arguments and compares them.
 */
using System;
using System.Xml.Xsl;
using System.Xml.XPath;
class XPathStringCompareExtFunction : IXsltContextFunction
{
  private int miMinArgs;
  private int miMaxArgs;
  private XPathResultType miReturnType;
  private XPathResultType[] moArgTypes;
  private string moFunctionName;

  public XPathStringCompareExtFunction(string poName, int iMinArgs, int iMaxArgs, XPathResultType[] paArgTypes, XPathResultType iReturnType)
  {
    moFunctionName = poName;
    miMinArgs = iMinArgs;
    miMaxArgs = iMaxArgs;
    moArgTypes = paArgTypes;
    miReturnType = iReturnType;
  }

  /// <summary>
  /// Reads the first two arguments through ToString and the third through Convert.ToBoolean, then
  /// returns the int from string.Compare; for example ("abc", "ABC", true) gives 0. It indexes
  /// poArgs[2], so Minargs must stay at 3 or more.
  /// </summary>
  public virtual object Invoke(XsltContext poXsltContext, object[] poArgs, XPathNavigator poDocContext)
  {
    string vsNewVal;
    vsNewVal = poArgs[0].ToString();
    string vsOldVal; 
    vsOldVal = poArgs[1].ToString();
    bool vbIgnoreCase; 
    vbIgnoreCase = Convert.ToBoolean(poArgs[2]);
    return string.Compare(vsNewVal, vsOldVal, vbIgnoreCase);
  }

  public virtual int Minargs
  {
    get
    {
      return miMinArgs;
    }
  }

  public virtual int Maxargs
  {
    get
    {
      return miMaxArgs;
    }
  }

  public virtual XPathResultType ReturnType
  {
    get
    {
      return miReturnType;
    }
  }

  public virtual XPathResultType[] ArgTypes
  {
    get
    {
      return moArgTypes;
    }
  }
}
