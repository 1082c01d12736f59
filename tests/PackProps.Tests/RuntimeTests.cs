/*
 * Tests two pieces of runtime support. The first is the XSLT context's epdm:string-compare-ext
 * function, which mvFindProperty uses to match property names without regard to case. The second
 * is ModuleRuntime's singleton uninitializer, whose handlers are expected to run newest first and
 * to stop at the first throw. The last test checks that ModuleLoadExceptionHandlerException prints
 * and keeps both its primary and nested exceptions, including through a round trip by
 * serialization.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.XPath;
using ModuleRuntime;
using Xunit;

public class XPathTests
{
  [Fact]
  public void StringCompareExtGivesTheSignAndOnlyItIsResolved()
  {
    XPathNavigator navigator = new XmlDocument().CreateNavigator();
    XsltExtensionsContext context = new XsltExtensionsContext(new NameTable());
    // The expression is compiled with the context so that the epdm prefix resolves, and the result
    // is converted to double because XPath numbers are doubles.
    Func<string, double> evaluate = xpath => Convert.ToDouble(navigator.Evaluate(XPathExpression.Compile(xpath, context)));
    // With true() case is ignored, so "Name" and "NAME" compare as 0; this is how a request for
    // "client" finds "Client".
    Assert.Equal(0, evaluate("epdm:string-compare-ext('Name', 'NAME', true())"));
    // Only the sign is compared with string.Compare, because the magnitude is not defined.
    Assert.Equal(Math.Sign(string.Compare("Name", "NAME", false)), Math.Sign(evaluate("epdm:string-compare-ext('Name', 'NAME', false())")));
    Assert.True(evaluate("epdm:string-compare-ext('apple', 'Pear', true())") < 0);
    // A wrong function name, or a wrong prefix, fails to resolve and throws an XPathException.
    Assert.Throws<XPathException>(() => evaluate("epdm:string-compare('a', 'b', true())"));
    Assert.Throws<XPathException>(() => evaluate("other:string-compare-ext('a', 'b', true())"));
  }
}

public class ModuleRuntimeTests
{
  [Fact]
  public void HandlersRunNewestFirstAndAThrowStopsTheRest()
  {
    // The singleton is shared by the whole process, which is why the finally block clears it.
    ModuleUninitializer uninitializer = ModuleUninitializer._ModuleUninitializer;
    // Reflection reaches the private unload handler so the handlers run without unloading
    // anything.
    MethodInfo unload = typeof(ModuleUninitializer).GetMethod("SingletonDomainUnload", BindingFlags.NonPublic | BindingFlags.Instance);
    List<string> ran = new List<string>();
    try
    {
      uninitializer.AddHandler((source, e) => ran.Add("first"));
      uninitializer.AddHandler((source, e) => ran.Add("second"));
      unload.Invoke(uninitializer, new object[] { null, EventArgs.Empty });
      // The handler added last runs first.
      Assert.Equal(new[] { "second", "first" }, ran);
      ran.Clear();
      // This handler is the newest, so it runs first, and its throw keeps both earlier handlers
      // from running; Invoke wraps the throw in a TargetInvocationException.
      uninitializer.AddHandler((source, e) => { throw new InvalidOperationException(); });
      Exception thrown = Assert.Throws<TargetInvocationException>(() => unload.Invoke(uninitializer, new object[] { null, EventArgs.Empty }));
      Assert.IsType<InvalidOperationException>(thrown.InnerException);
      Assert.Empty(ran);
    }
    finally
    {
      // The handlers would otherwise run again when the test host exits.
      uninitializer.Clear();
    }
  }

#pragma warning disable SYSLIB0051
  /// <summary>
  /// SYSLIB0051 is disabled around this test because it calls the obsolete serialization members.
  /// </summary>
  [Fact]
  public void HandlerExceptionShowsAndKeepsBothExceptions()
  {
    ModuleLoadExceptionHandlerException exception = new ModuleLoadExceptionHandlerException("load failed", new InvalidOperationException("primary"), new ArgumentException("nested"));
    string text = exception.ToString();
    // The text opens with a newline and uses "\n" for its line breaks.
    Assert.StartsWith("\nModuleRuntime.ModuleLoadExceptionHandlerException: load failed\n", text);
    Assert.Contains("--- Start of primary exception ---\nSystem.InvalidOperationException: primary\n--- End of primary exception ---", text);
    Assert.Contains("--- Start of nested exception ---\nSystem.ArgumentException: nested\n--- End of nested exception ---", text);
    // Null exceptions leave each Start and End marker pair with an empty line between them.
    Assert.Contains("--- Start of primary exception ---\n\n--- End of primary exception ---\n\n--- Start of nested exception ---\n\n--- End",
      new ModuleLoadExceptionHandlerException("load failed", null, null).ToString());

    // GetObjectData fills the info, and the non-public (info, context) constructor builds a copy
    // from it.
    SerializationInfo info = new SerializationInfo(typeof(ModuleLoadExceptionHandlerException), new FormatterConverter());
    exception.GetObjectData(info, new StreamingContext());
    ModuleLoadExceptionHandlerException copy = (ModuleLoadExceptionHandlerException)Activator.CreateInstance(typeof(ModuleLoadExceptionHandlerException),
      BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { info, new StreamingContext() }, null);
    Assert.Equal("nested", copy.NestedException.Message);
    Assert.Equal("primary", copy.InnerException.Message);
  }
#pragma warning restore SYSLIB0051
}
