/*
 * Copies the source document while dropping elements the user unchecked. A positions file maps
 * preorder element indexes to checked or unchecked, and KeepElem numbers elements the same way as
 * CredoElemPos in NodeFiller, starting with the root at 0. An element listed in the file decides
 * for itself, an unlisted one follows its parent, and an element is also kept when any descendant
 * is kept. Top-level processing instructions are carried over, and KeepInfo must run before Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace XmlChangeForXsltUtil
{
    class NodeKeeper : NodeProcessBase
    {
        private enum ECheckState
        {
            Checked,
            UnChecked
        }

        /// <summary>
        /// Maps preorder position to state; it is rebuilt from the positions file on each KeepInfo.
        /// </summary>
        private Dictionary<int, ECheckState> m_keepInfo = new Dictionary<int, ECheckState>();

        public NodeKeeper(string fillNodeInfoPath)
            : base(new XmlChangeForXsltUtil_v2.KeepNodeInfoParser(), fillNodeInfoPath)
        {
        }

        public void KeepInfo(string fromPath, string keepNodesFilePath)
        {
            XDocument xDocFrom = XDocument.Load(fromPath);
            ParseKeepNodeFile(keepNodesFilePath);

            // Only processing instructions at document level are copied; comments and the document
            // type are not.
            IEnumerable<XNode> procInstrNodes = from node in xDocFrom.Nodes()
                                                   where node.NodeType == System.Xml.XmlNodeType.ProcessingInstruction
                                                   select node;

            m_doc = new XDocument(procInstrNodes);
            m_nodePos = 0;
            // The root starts selected, so an empty positions file keeps the whole tree.
            KeepElem(m_doc, xDocFrom.Root, true);
        }

        private void ParseKeepNodeFile(string filePath)
        {
            m_keepInfo.Clear();
            using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            using (StreamReader reader = new StreamReader(fileStream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // file from formatter, so there only spaces
                    string[] vals = line.Split(new char[] { ' ', '\t' });
                    if (vals.Length == 2)
                    {
                        // Non-numeric tokens make Convert.ToInt32 throw, and a repeated position
                        // makes Add throw.
                        int elemPos = Convert.ToInt32(vals[0]);
                        ECheckState state = Convert.ToInt32(vals[1]) == 0 ? ECheckState.Checked : ECheckState.UnChecked;
                        m_keepInfo.Add(elemPos, state);
                    }
                }
            }
        }

        private void KeepElem(XContainer parentElem, XElement elem, bool selectedParent)
        {
            // The copy is built before the decision because it must collect kept children even
            // when this element itself is not selected.
            XElement newElem = CopyElem(elem);
            ECheckState state;
            // Example: an unlisted root is kept. Position 1 listed with 1 is not selected, and its
            // unlisted child at 2 inherits that and is dropped. If its child at 3 is listed with
            // 0, that child is kept and pulls position 1 back in as its container.
            bool transform = m_keepInfo.TryGetValue(m_nodePos, out state) ? state == ECheckState.Checked : selectedParent;
            m_nodePos++;

            foreach (XElement child in elem.Elements())
            {
                KeepElem(newElem, child, transform);
            }

            // An unselected element survives only as an ancestor of something kept, and it still
            // carries its attributes.
            if (transform || newElem.Elements().Count() > 0)
            {
                parentElem.Add(newElem);
            }
        }

        /// <summary>
        /// Makes a shallow copy: name and attributes, plus text only for leaf elements. Text mixed
        /// between child elements is not copied, and the caller adds the children.
        /// </summary>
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
    }
}
