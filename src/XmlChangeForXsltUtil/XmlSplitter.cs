/*
 * Splits the source into one file per element that starts a split, while also building the same
 * kind of summary document as NodeFiller. The base-class parser supplies summary elements, and a
 * second parser, KeepNodeInfoParser, tells which elements start a split; both see each element in
 * the same preorder walk. Each split is written to the output folder under its preorder index,
 * wrapped in a copy of the source root and optionally passed through a stylesheet loaded once.
 * SplitInfo must run before Save.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Xsl;
using System.Xml.XPath;

namespace XmlChangeForXsltUtil
{
    class XmlSplitter : NodeProcessBase
    {
        private XmlChangeForXsltUtil_v2.KeepNodeInfoParser m_KeepNodeInfoParser;
        private string m_xmlPath;
        private List<Process> m_xsltProcess;
        private XslCompiledTransform m_xsltTransformer;
        private XDocument m_srcDoc;

        public XmlSplitter(string fillNodeInfoPath, string xmlPath, string xsltPath) :
            base(new XmlChangeForXsltUtil_v2.FillNodeInfoParser(), fillNodeInfoPath)
        {
            // The folder path gets a trailing separator if it ends with neither separator, since
            // file names are appended to it directly; for example, out becomes out plus the
            // platform separator.
            m_xmlPath = xmlPath;
            // посмотрим, завершается ли адрес символом пути - если нет, добавим
            int lastPos = m_xmlPath.Length - 1;
            if (m_xmlPath.LastIndexOf(Path.DirectorySeparatorChar) != lastPos &&
                m_xmlPath.LastIndexOf(Path.AltDirectorySeparatorChar) != lastPos)
                m_xmlPath += Path.DirectorySeparatorChar;

            // Built from the same template folder as the base parser, which reads it a second
            // time.
            m_KeepNodeInfoParser = new XmlChangeForXsltUtil_v2.KeepNodeInfoParser();
            m_KeepNodeInfoParser.Init(fillNodeInfoPath);
            m_KeepNodeInfoParser.Parse();

            m_xsltProcess = new List<Process>();

            if (string.IsNullOrEmpty(xsltPath))
            {
                m_xsltTransformer = null;
                return;
            }
            m_xsltTransformer = new XslCompiledTransform();
            // Compiled once and reused for every split file, with document() and script enabled.
            m_xsltTransformer.Load(xsltPath, new XsltSettings(true, true), new XmlUrlResolver());
        }

        public void SplitInfo(string fromPath)
        {
            m_srcDoc = XDocument.Load(fromPath);

            m_doc = new XDocument();
            m_nodePos = 0;
            // The new document serves as both the split parent and the summary parent of the root.
            Split(m_doc, m_doc, m_srcDoc.Root, false);
        }

        private void Split(XContainer parentSplitElem, XContainer parentElem, XElement elem, bool selectedParent)
        {
            // Saved before the walk into children advances m_nodePos, because it names the output
            // file.
            int nodePos = m_nodePos;
            bool presentTransformInfo = m_KeepNodeInfoParser.PresentTransformInfo(elem);
            XElement newElem = CopyElem(elem);
            string rootName = string.Empty;
            XElement additionalData = m_nodeInfoParser.GetNewElement(elem, ref rootName);
            if (additionalData != null)
                additionalData.Add(new XAttribute("CredoElemPos", Convert.ToString(m_nodePos)));

            m_nodePos++;

            XContainer xc = additionalData ?? parentElem;
            // An element with split info starts a split only when it also yields summary data; an
            // element without split info follows its parent.
            bool transform = presentTransformInfo ? additionalData != null : selectedParent;
            foreach (XElement child in elem.Elements())
            {
                Split(newElem, xc, child, transform);
            }

            // if transform info is not exists - copy current element to resulting tree as before
            if (additionalData == null)
            {
                // Elements with summary data are never copied into their parent's split tree.
                // Others are copied when the parent is selected or when they hold copied
                // descendants.
                if (selectedParent || newElem.Elements().Count() > 0)
                {
                    parentSplitElem.Add(newElem);
                }
            }

            // Each parser's FinishNewElement runs once per element after its subtree: the keep
            // parser's before the summary is attached, the fill parser's after.
            m_KeepNodeInfoParser.FinishNewElement(elem);
            if (additionalData != null)
            {
                // Placement works as in NodeFiller: the summary goes under the current container,
                // or under its last child named rootName, which is created when missing.
                if (!string.IsNullOrEmpty(rootName))
                {
                    var parent = parentElem as XElement;
                    if (parent == null || !Helper.EqualNames(rootName, parent.Name.LocalName.ToString()))
                        parentElem = GetChildOrAddNew(parentElem, rootName);
                }
                parentElem.Add(additionalData);
            }
            m_nodeInfoParser.FinishNewElement(elem);

            // пора писать в файл
            if (transform && presentTransformInfo)
            {
                // The wrapper holds the source root's name and attributes, plus its text only if
                // the root has no child elements.
                XElement root = CopyElem(m_srcDoc.Root);
                root.Add(newElem);

                string outFilePath = m_xmlPath;
                // Example: an element at preorder index 7 is written to the folder as 7.xml.
                outFilePath += nodePos.ToString();
                outFilePath += ".xml";

                if (m_xsltTransformer != null)
                {
                    XDocument sourceData = new XDocument();
                    // gone to memory
                    using (XmlWriter xwr = sourceData.CreateWriter())
                        m_xsltTransformer.Transform(root.CreateReader(), null, xwr);

                    sourceData.Save(outFilePath, SaveOptions.DisableFormatting);
                }
                else
                {
                    root.Save(outFilePath, SaveOptions.DisableFormatting);
                }
            }
        }

        private static XElement CopyElem(XElement element)
        {
            XElement newElement = new XElement(element.Name);

            if (!element.HasElements)
                newElement.Value = element.Value;

            foreach (XAttribute attr in element.Attributes())
            {
                newElement.Add(new XAttribute(attr));
            }
            return newElement;
        }

        private static XContainer GetChildOrAddNew(XContainer parentElement, string rootName)
        {
            XElement found = parentElement.Elements().LastOrDefault(x => Helper.EqualNames(x.Name.LocalName.ToString(), rootName));
            if (found == null)
            {
                found = new XElement(rootName);
                parentElement.Add(found);
            }
            return found;
        }

        public override void Save(string resPath)
        {
            base.Save(resPath);
            foreach (Process proc in m_xsltProcess)
            {
                if (!proc.HasExited)
                    proc.WaitForExit(30 * 60 * 1000); // max 30 min
            }
        }
    }
}
