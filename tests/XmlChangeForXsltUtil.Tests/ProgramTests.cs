/*
 * Runs the program's command-line entry point end to end and checks both the exit code and the
 * files it writes. Each call passes a switch such as \SortNodes or \FillNodes followed by file
 * paths. Every test gets its own temporary directory, created when the instance is built and
 * deleted in Dispose. Helpers write inputs there, lay out the tpl/SelectObject/FillNodes.txt
 * template folder and wrap the sort and fill commands, so theories vary only keys, rows or
 * template attributes. A return of 0 means success, most failures are negative, and the fill cases
 * assert whatever value each case expects.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace XmlChangeForXsltUtil.Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// One template block runs from its [Doc] header to the matching closing line. FillNodes
        /// copies each name here into ParamName and copies the attribute named by attr. The Code
        /// value is looked up in codes.xsd.
        /// </summary>
        private const string PointsTemplate = "[Doc]\n<Doc><Points name=\"Точки\" attr=\"ver\"><Point name=\"Точка\" attr=\"Name\" elem=\"Code:codes.xsd\" level_child=\"1\"/></Points></Doc>\n[Doc]\n";
        /// <summary>
        /// Only A1 has a documentation label in CodesXsd, so p1 tests the label lookup and p2 tests
        /// falling back to the raw value.
        /// </summary>
        private const string PointsInput = "<Doc ver=\"1\"><Points ver=\"2\"><Point Name=\"p1\"><Code>A1</Code></Point><Point Name=\"p2\"><Code>C3</Code></Point></Points></Doc>";
        private const string CodesXsd = "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\"><xs:simpleType name=\"CodeType\"><xs:restriction base=\"xs:string\">"
            + "<xs:enumeration value=\"A1\"><xs:annotation><xs:documentation>Первый</xs:documentation></xs:annotation></xs:enumeration>"
            + "<xs:enumeration value=\"C3\"/></xs:restriction></xs:simpleType><xs:element name=\"Code\" type=\"CodeType\"/></xs:schema>";
        /// <summary>
        /// Outputs the number of Point elements, a colon, then the first Point's Name. On the whole
        /// input that gives "2:p1", and on a split file holding only p2 it gives "1:p2".
        /// </summary>
        private const string Stylesheet = "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\">"
            + "<xsl:template match=\"/\"><Out><xsl:value-of select=\"count(//Point)\"/>:<xsl:value-of select=\"//Point/@Name\"/></Out></xsl:template></xsl:stylesheet>";

        /// <summary>
        /// xUnit builds a new instance for each test, so this initializer gives every test a fresh
        /// directory.
        /// </summary>
        private readonly string m_dir = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(m_dir, true);
        }

        private static int Run(params string[] args)
        {
            // Main takes a string[] and returns int, so the array is wrapped as the single invoke
            // argument and the boxed result is cast back.
            return (int)typeof(XmlChanger).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        private string Write(string name, string text)
        {
            var path = Path.Combine(m_dir, name);
            // Creates any intermediate folders, so names such as tpl/SelectObject/codes.xsd can be
            // written directly.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        private string Template(string fillNodes)
        {
            Write("tpl/SelectObject/FillNodes.txt", fillNodes);
            // The program receives the tpl folder, not the file, and finds
            // SelectObject/FillNodes.txt under it. Deleting that file makes FindInfo return -1.
            return Path.Combine(m_dir, "tpl");
        }

        private XElement Fill(string fillNodes, string input, int resCode)
        {
            var output = Path.Combine(m_dir, "fill.xml");
            Assert.Equal(resCode, Run("\\FillNodes", Write("in.xml", input), output, Template(fillNodes)));
            return XDocument.Load(output).Root;
        }

        private string Sort(string keys, string rows)
        {
            // The compare file holds a leading 1, the element whose children are sorted, the key
            // count and one "path Type" line per key. For "@A String\n@B String" the split gives a
            // count of 2.
            var compare = Write("cmp.txt", "1\nList\n" + keys.Split('\n').Length + "\n" + keys + "\n");
            var output = Path.Combine(m_dir, "sorted.xml");
            Assert.Equal(0, Run("\\SortNodes", Write("in.xml", "<List>" + rows + "</List>"), output, compare));
            // Each row is identified by its first attribute, so a row without Num shows up by its
            // id, such as "empty".
            return string.Join(",", XDocument.Load(output).Root.Elements().Select(e => e.FirstAttribute.Value));
        }

        [Fact]
        public void SortNodes_SortsChildrenNumericallyAndKeepsProcessingInstruction()
        {
            var input = Write("in.xml", "<?xml-stylesheet type=\"text/xsl\" href=\"r.xsl\"?><Doc><Points><Point Num=\"10\">a</Point><Point Num=\"9\">b</Point><Point Num=\"100\">c</Point></Points></Doc>");
            var output = Path.Combine(m_dir, "out.xml");

            // A Number key orders 9, 10, 100, where a String key would give "10,100,9".
            Assert.Equal(0, Run("\\SortNodes", input, output, Write("cmp.txt", "1\nPoints\n1\n@Num Number\n")));

            var doc = XDocument.Load(output);
            // The xml-stylesheet processing instruction before the root must survive the rewrite.
            Assert.Equal("xml-stylesheet", Assert.IsType<XProcessingInstruction>(doc.FirstNode).Target);
            Assert.Equal(new[] { "9", "10", "100" }, doc.Root.Element("Points").Elements().Select(e => e.Attribute("Num").Value));
        }

        [Theory]
        [InlineData("@Num String", "<R Num=\"10\">x</R><R Num=\"9\">x</R><R Num=\"100\">x</R>", "10,100,9")]
        [InlineData("@Num Number", "<R id=\"empty\">x</R><R Num=\"2\">x</R><R Num=\"1\">x</R>", "1,2,empty")]
        [InlineData("@A String\n@B String", "<R A=\"b\" B=\"z\">x</R><R B=\"a\">x</R><R A=\"c\" B=\"y\">x</R>", "a,b,c")]
        [InlineData("Info/Code String", "<R id=\"2\"><Info><Code>b</Code></Info></R><R id=\"1\"><Info><Code>a</Code></Info></R>", "1,2")]
        [InlineData("@Num Number", "<Row Num=\"10\"/><Row Num=\"9\"/><Row Num=\"100\"/><Row Num=\"1\"/>", "1,9,10,100")]
        public void SortNodes_ComparesKeys(string keys, string rows, string expected)
        {
            // In the two-key case the row with no A comes first, then b and c. In the Number case
            // the row with no Num goes last, after 1 and 2.
            Assert.Equal(expected, Sort(keys, rows));
        }

        [Fact]
        public void FillNodes_WritesFillElementsWithXsdLabels()
        {
            // The schema sits beside FillNodes.txt, where the Code:codes.xsd reference in the
            // template is resolved in this test.
            Write("tpl/SelectObject/codes.xsd", CodesXsd);

            var points = Fill(PointsTemplate, PointsInput, 2);

            Assert.Equal("Points", points.Name.LocalName);
            Assert.Equal("Точки", points.Attribute("ParamName").Value);
            Assert.Equal("2", points.Attribute("ver").Value);
            // CredoElemPos counts elements in document order from Doc at 0. That gives Points 1,
            // p1 2, its Code 3 and p2 4, hence the 2 and 4 below.
            Assert.Equal("1", points.Attribute("CredoElemPos").Value);
            var filled = points.Elements("Point").ToList();
            Assert.Equal(new[] { "Точка", "Точка" }, filled.Select(e => e.Attribute("ParamName").Value));
            Assert.Equal(new[] { "p1", "p2" }, filled.Select(e => e.Attribute("Name").Value));
            // A1 is replaced by its xs:documentation text, and C3 has none, so it keeps its own
            // value.
            Assert.Equal(new[] { "Первый", "C3" }, filled.Select(e => e.Attribute("Code").Value));
            Assert.All(filled, e => Assert.NotNull(e.Attribute("IsChildLevel")));
            Assert.Equal(new[] { "2", "4" }, filled.Select(e => e.Attribute("CredoElemPos").Value));
        }

        [Fact]
        public void FindInfo_ReturnsZeroOnlyWhenANodeMatches()
        {
            var template = Template("[a]\n<a><b attr=\"n\"/></a>\n[a]\n");

            // Returns 0 when the root matches a block and b carries n. A root of c matches no
            // block, so the second call gets -99.
            Assert.Equal(0, Run("\\FindInfo", Write("a.xml", "<a><b n=\"1\"/></a>"), template));
            Assert.Equal(-99, Run("\\FindInfo", Write("c.xml", "<c><b n=\"1\"/></c>"), template));
        }

        [Fact]
        public void KeepNodes_KeepsCheckedNodesTheirUnlistedChildrenAndContainers()
        {
            var input = Write("in.xml", "<?xml-stylesheet type=\"text/xsl\" href=\"r.xsl\"?><Doc><A><A1/></A><B><B1 x=\"1\"/><B2/></B><C/></Doc>");
            // Each line pairs an element position with a flag, with Doc at 0, A 1, A1 2, B 3, B1
            // 4, B2 5 and C 6. The expected output below keeps A, A1, B and B1 and drops B2 and C.
            var keep = Write("keep.txt", "0 1\n1 0\n3 1\n4 0\n");
            var output = Path.Combine(m_dir, "out.xml");

            Assert.Equal(0, Run("\\KeepNodes", input, output, Template(PointsTemplate), keep));

            var doc = XDocument.Load(output);
            Assert.Equal("xml-stylesheet", Assert.IsType<XProcessingInstruction>(doc.FirstNode).Target);
            // Empty elements come back as open and close pairs rather than self-closed.
            Assert.Equal("<Doc><A><A1></A1></A><B><B1 x=\"1\"></B1></B></Doc>", doc.Root.ToString(SaveOptions.DisableFormatting));
        }

        [Fact]
        public void SplitXml_WritesAFilePerSelectedNodeAndOptionallyTransformsIt()
        {
            var input = Write("in.xml", PointsInput);
            var template = Template(PointsTemplate);
            var output = Path.Combine(m_dir, "out.xml");
            Directory.CreateDirectory(Path.Combine(m_dir, "plain"));
            Directory.CreateDirectory(Path.Combine(m_dir, "xslt"));

            // Writes one file per Point into the given folder, named by its element position
            // (2.xml, 4.xml). Each file keeps the Doc root and its attributes but not Points.
            Assert.Equal(0, Run("\\SplitXml", input, output, template, Path.Combine(m_dir, "plain")));

            Assert.Equal(new[] { "p1", "p2" }, XDocument.Load(output).Root.Elements("Point").Select(e => e.Attribute("Name").Value));
            // Splitting on "?>" drops the XML declaration before comparing.
            Assert.Equal("<Doc ver=\"1\"><Point Name=\"p1\"><Code>A1</Code></Point></Doc>", File.ReadAllText(Path.Combine(m_dir, "plain", "2.xml")).Split("?>")[1]);
            Assert.True(File.Exists(Path.Combine(m_dir, "plain", "4.xml")));

            // A sixth argument is a stylesheet applied to each split file.
            Assert.Equal(0, Run("\\SplitXml", input, output, template, Path.Combine(m_dir, "xslt"), Write("split.xsl", Stylesheet)));

            Assert.Equal("1:p2", XDocument.Load(Path.Combine(m_dir, "xslt", "4.xml")).Root.Value);
        }

        [Fact]
        public void Transform_WritesStylesheetOutputAndItsTime()
        {
            var output = Path.Combine(m_dir, "out.xml");
            var console = new StringWriter();
            var previous = Console.Out;
            // Console is process-wide, so it is restored in finally even if Run throws, keeping
            // other tests from writing into this StringWriter.
            Console.SetOut(console);
            try
            {
                Assert.Equal(0, Run("\\Transform", Write("in.xml", PointsInput), output, Write("t.xsl", Stylesheet)));
            }
            finally
            {
                Console.SetOut(previous);
            }

            Assert.Equal("2:p1", XDocument.Load(output).Root.Value);
            // Multiline lets ^ and $ match the timing line among any other console output.
            Assert.Matches(new Regex("^xsl transform res: \\d+ ms$", RegexOptions.Multiline), console.ToString());
        }

        [Fact]
        public void RemoveWhiteSpaces_LeavesNoWhitespaceBetweenTags()
        {
            var output = Path.Combine(m_dir, "out.xml");

            Assert.Equal(0, Run("\\RemoveWhiteSpaces", Write("in.xml", "<a>\n  <b> x </b>\n  <c/>\n</a>\n"), output));
            // Whitespace-only text between tags is removed, but " x " inside b stays, and c is
            // written as "<c />" after the declaration.
            Assert.EndsWith("?><a><b> x </b><c /></a>", File.ReadAllText(output));

            // A missing input file yields -99, the same code FindInfo uses when nothing matches.
            Assert.Equal(-99, Run("\\RemoveWhiteSpaces", Path.Combine(m_dir, "missing.xml"), output));
        }

        [Theory]
        [InlineData(-100)]
        [InlineData(-98, "SortNodes", "a", "b", "c")]
        [InlineData(-97, "\\SortNodes", "a", "b")]
        [InlineData(-96, "\\SortNodes", "", "b", "c")]
        [InlineData(-95, "\\FillNodes", "a", "", "c")]
        [InlineData(-94, "\\SortNodes", "a", "b", "")]
        [InlineData(-93, "\\KeepNodes", "a", "b", "c", "")]
        [InlineData(-1, "\\FillNodes", "a", "b", "missing-folder")]
        public void Arguments_AreCheckedBeforeAnyWork(int resCode, params string[] args)
        {
            // Codes by case: no arguments -100, a switch without a backslash -98, too few paths
            // -97, and empty first, second, third or fourth path -96, -95, -94 and -93. A template
            // folder that does not exist gives -1.
            Assert.Equal(resCode, Run(args));
        }

        [Fact]
        public void TemplateParser_ReadsBlocksBetweenHeaderAndClosingLine()
        {
            // Bad holds malformed XML, so it never matches. Doc spans several lines and is closed
            // by [DOC], so a closing line in a different case still ends it. Open has no closing
            // line, so its block is not used.
            var template = Template("[Bad]\n<Bad><b attr=\"n\"></Bad>\n[Bad]\n[Doc]\n<Doc>\n<b attr=\"n\"/>\n</Doc>\n[DOC]\n[Open]\n<Open><b attr=\"n\"/></Open>\n");

            Assert.Equal(0, Run("\\FindInfo", Write("doc.xml", "<Doc><b n=\"1\"/></Doc>"), template));
            Assert.Equal(-99, Run("\\FindInfo", Write("bad.xml", "<Bad><b n=\"1\"/></Bad>"), template));
            Assert.Equal(-99, Run("\\FindInfo", Write("open.xml", "<Open><b n=\"1\"/></Open>"), template));

            File.Delete(Path.Combine(template, "SelectObject", "FillNodes.txt"));
            Assert.Equal(-1, Run("\\FindInfo", Path.Combine(m_dir, "doc.xml"), template));
        }

        [Theory]
        [InlineData("elem=\"Info\\Code\"", 1, "deep")]
        [InlineData("elem_attr=\"id\" elem_elem=\"Code\"", 2, "in")]
        [InlineData("elem_elem=\"Code\" elem_attr=\"id\"", 2, "out")]
        [InlineData("elem_attr=\"id\" attr=\"n\" elem_elem=\"Code\"", 3, "out")]
        public void FillNodes_FindsElementValuesFromTheirAnchor(string fillAttributes, int resCode, string code)
        {
            // Code appears three times: inside Sub with id, directly under b, and under Info.
            var input = "<Doc><b n=\"1\"><Sub id=\"1\"><Code>in</Code></Sub><Code>out</Code><Info><Code>deep</Code></Info></b></Doc>";

            // The attribute order matters. With elem_attr before elem_elem, Code is read inside
            // the element carrying id ("in"). Reversed, Code is read directly under b ("out"). A
            // backslash path reaches Info's Code.
            var filled = Fill("[Doc]\n<Doc><b " + fillAttributes + "/></Doc>\n[Doc]\n", input, resCode);

            Assert.Equal(code, filled.Attribute("Code").Value);
        }
    }
}
