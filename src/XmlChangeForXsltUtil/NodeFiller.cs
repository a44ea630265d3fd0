/*
 * Builds a new document from the fill descriptions. A preorder walk over the source tree asks the
 * parser for a summary element per source element, stamps it with CredoElemPos (the element's
 * preorder index) and nests it under the summary of the nearest ancestor that had one. The
 * constructor reads the descriptions through the base class, and FillInfo must run before Save,
 * which otherwise writes nothing. IsPresentInfo runs the same parser check without building
 * anything.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace XmlChangeForXsltUtil
{
    class NodeFiller : NodeProcessBase
    {
        public NodeFiller(string fillNodeInfoPath)
            : base(new XmlChangeForXsltUtil_v2.FillNodeInfoParser(), fillNodeInfoPath)
        {
        }

        /// <summary>
        /// Passes through the parser's largest FillInfoList count; Program returns it as the exit
        /// code.
        /// </summary>
        public int GetMaxElemCount()
        {
            return m_nodeInfoParser.GetMaxElemCount();
        }

        public void FillInfo(string fromPath)
        {
            XDocument xDocFrom = XDocument.Load(fromPath);
            m_doc = new XDocument();
            // Positions restart at 0 for the source root, so repeated calls number elements the
            // same way.
            m_nodePos = 0;
            ParseElem(m_doc, xDocFrom.Root);
        }

        public bool IsPresentInfo(string fromPath)
        {
            XDocument xDocFrom = XDocument.Load(fromPath);
            return IsPresentInfo(xDocFrom.Root);
        }

        private XContainer GetChildOrAddNew(XContainer parentElement, string rootName)
        {
            // The last matching child is reused, so consecutive results sharing a rootName are
            // grouped into one container.
            XElement found = parentElement.Elements().LastOrDefault(x => Helper.EqualNames(x.Name.LocalName.ToString(), rootName));
            if (found == null)
            {
                found = new XElement(rootName);
                parentElement.Add(found);
            }
            return found;
        }

        private bool IsPresentInfo(XElement elem)
        {
            string rootName = string.Empty;
            // Stops at the first element, in preorder, for which the parser returns a summary.
            var addElem = m_nodeInfoParser.GetNewElement(elem, ref rootName);
            if (addElem != null)
                return true;
            
            foreach (XElement child in elem.Elements())
            {
                if (IsPresentInfo(child))
                    return true;
            }
            return false;
        }

        private void ParseElem(XContainer parentElem, XElement elem)
        {
            string rootName = string.Empty;
            XElement addNode = m_nodeInfoParser.GetNewElement(elem, ref rootName);
            if (addNode != null)
                addNode.Add(new XAttribute("CredoElemPos", Convert.ToString(m_nodePos)));

            // Every element advances the counter, with or without a summary, so positions index
            // the source tree and not the output.
            m_nodePos++;

            // Descendants' summaries go into this element's summary, or else into the container
            // this element was given.
            XContainer childRoot = addNode != null ? addNode : parentElem;
            foreach (XElement child in elem.Elements())
            {
                ParseElem(childRoot, child);
            }

            // The summary is attached only after its children are processed. If rootName names a
            // different container, the summary goes into the last child of that name, created when
            // missing; if the current container already has that name, it is added directly.
            if (addNode != null)
            {
                if (!string.IsNullOrEmpty(rootName))
                {
                    var parent = parentElem as XElement;
                    if (parent == null || !Helper.EqualNames(rootName, parent.Name.LocalName.ToString()))
                        parentElem = GetChildOrAddNew(parentElem, rootName);
                }
                parentElem.Add(addNode);
            }
            // Called once per element after its subtree, whether or not a summary was made.
            m_nodeInfoParser.FinishNewElement(elem);
        }
    }
}
