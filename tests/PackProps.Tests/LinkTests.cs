/*
 * Tests that listing and relinking external OLE links work on a .docx whose main part holds four
 * oleObject relationships. The listing is expected to give only the two external file links, as
 * "id path" pairs, and relinking is expected to match ids without regard to case and change only
 * the matched link. A package whose main part has no relationship is expected to fail both calls
 * with the same negative code. A plain text file is expected to open, list with 0 and relink with
 * 1.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using Xunit;

public class LinkTests
{
  const string OleObject = Caller.Rels + "oleObject";

  static string LinkedDocx()
  {
    // These are an external file link, an internal target, an external http link and a second
    // external file link, so only rId5 and rId8 should be listed.
    return Caller.MakeDocx(false, (package, main) =>
    {
      main.CreateRelationship(new Uri("file:///data/old.xlsx"), TargetMode.External, OleObject, "rId5");
      main.CreateRelationship(new Uri("/word/embeddings/sheet.bin", UriKind.Relative), TargetMode.Internal, OleObject, "rId6");
      main.CreateRelationship(new Uri("http://localhost/sheet.xlsx"), TargetMode.External, OleObject, "rId7");
      main.CreateRelationship(new Uri("file:///data/keep.xlsx"), TargetMode.External, OleObject, "rId8");
    });
  }

  static string[] Links(PackProps props)
  {
    StringCollection paths = new StringCollection();
    StringCollection ids = new StringCollection();
    Assert.Equal(0, props.mhGetExternalOleObjectsPaths(paths, ids));
    // Zip pairs ids with paths by position, so the assertion also checks that the two collections
    // stay in step.
    return paths.Cast<string>().Zip(ids.Cast<string>(), (path, id) => id + " " + path).ToArray();
  }

  [Fact]
  public void ListsExternalFileLinksInStep()
  {
    using (PackProps props = new PackProps())
    {
      Assert.Equal(0, Caller.Open(props, LinkedDocx(), true));
      Assert.Equal(new[] { "rId5 /data/old.xlsx", "rId8 /data/keep.xlsx" }, Links(props));
    }
  }

  [Fact]
  public void RelinksMatchingIdsOnly()
  {
    string path = LinkedDocx();
    using (PackProps props = new PackProps())
    {
      Assert.Equal(0, Caller.Open(props, path, false));
      // "RID5" is expected to match rId5 even though the case differs.
      Assert.Equal(0, props.mhSetExternalOleObjectsPaths(new StringCollection { "/data/new.xlsx" }, new StringCollection { "RID5" }));
      Assert.Equal(0, props.mhFlush());
      // Reopening read-only after mhFlush reads back what was saved to the file.
      Assert.Equal(0, Caller.Open(props, path, true));
      Assert.Equal(new[] { "rId5 /data/new.xlsx", "rId8 /data/keep.xlsx" }, Links(props));
    }
    using (Package package = Package.Open(path, FileMode.Open, FileAccess.Read))
      Assert.Equal(3, package.GetPart(new Uri("/word/document.xml", UriKind.Relative)).GetRelationshipsByType(OleObject).Count(rel => rel.Id != "rId5"));
  }

  [Fact]
  public void NoMainPartFailsAndNoPackageIsNotValid()
  {
    string path = Caller.NewFile("empty.docx");
    using (Package package = Package.Open(path, FileMode.Create))
      Caller.AddPart(package, "/word/document.xml", "application/xml", null, "<document/>");
    using (PackProps props = new PackProps())
    {
      Assert.Equal(0, Caller.Open(props, path, false));
      Assert.Equal(-2147467259, props.mhGetExternalOleObjectsPaths(new StringCollection(), new StringCollection()));
      Assert.Equal(-2147467259, props.mhSetExternalOleObjectsPaths(new StringCollection(), new StringCollection()));
      // A file that is not a package still opens with 0; the calls after it are expected to return
      // 0 and 1.
      Assert.Equal(0, Caller.Open(props, Caller.NewFile("notes.docx", "text"), false));
      Assert.Equal(0, props.mhGetExternalOleObjectsPaths(new StringCollection(), new StringCollection()));
      Assert.Equal(1, props.mhSetExternalOleObjectsPaths(new StringCollection(), new StringCollection()));
    }
  }
}
