/*
 * Loads the configuration tree from SelectObject/FillNodes.txt and tracks where an XML walk
 * currently is within it. In the file, a line with "[name]" opens a block, and the lines up to the
 * next line with the same bracketed name form one XML document. That document becomes a tree of
 * NodeInfo stored under the lower-cased block name. During a walk, FindNode descends one level per
 * matching element and FinishNewElement climbs back when the current node's element ends, so
 * callers must pair the two in document order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Linq;

namespace XmlChangeForXsltUtil_v2
{
    class NodeInfoParser : XmlChangeForXsltUtil.INodeInfoParser
    {
        private Stack<NodeInfo> m_prevNodes = new Stack<NodeInfo>();
        /// <summary>
        /// Position in the current block's tree, or null when no block has been entered;
        /// m_prevNodes holds its ancestors.
        /// </summary>
        private NodeInfo m_curNode;
        private string m_fillNodesPath;
        /// <summary>
        /// Keyed by lower-cased block name; FindNode looks keys up by the lower-cased element name.
        /// </summary>
        protected Dictionary<string, NodeInfo> m_fillInfo = new Dictionary<string, NodeInfo>();
        public override void Init(string fillNodeInfoPath)
        {
            if(!Directory.Exists(fillNodeInfoPath))
                throw new InvalidDataException(string.Format("отсутствует директория {0}", fillNodeInfoPath));
            var fillNodeInfoPathLength = fillNodeInfoPath.Length;
            if(fillNodeInfoPath.LastIndexOf(Path.DirectorySeparatorChar) != fillNodeInfoPathLength - 1 && fillNodeInfoPath.LastIndexOf(Path.AltDirectorySeparatorChar) != fillNodeInfoPathLength - 1)
                fillNodeInfoPath += Path.DirectorySeparatorChar;
            fillNodeInfoPath += "SelectObject";
            foreach (var fileName in Directory.GetFiles(fillNodeInfoPath))
            {
                var fileInfo = new FileInfo(fileName);
                if (fileInfo.Name.ToLower() == "fillnodes.txt")
                { 
                    m_fillNodesPath = fileName;
                }
                else
                {
                    ProcessFileInfoOnInit(fileInfo, fileName);
                }
            }
        }
        public override void Parse()
        {
            if(String.IsNullOrEmpty(m_fillNodesPath))
                throw new InvalidDataException("отсутствует файл настроек FillNodes.txt");
            using (var fs = new FileStream(m_fillNodesPath, FileMode.Open, FileAccess.Read))
            {
                using (var sr = new StreamReader(fs))
                {
                    while (true)
                    {
                        var line = sr.ReadLine();
                        if (line == null) break;
                        // ParseLine may read further lines from the same reader, so the loop
                        // resumes after the block just consumed.
                        ParseLine(line, sr);
                    }
                }
            }
        }
        public override bool IsEmpty()
        {
            return m_fillInfo.Count == 0;
        }
        public override int GetMaxElemCount()
        {
            throw new NotImplementedException();
        }

        protected virtual void ProcessFileInfoOnInit(FileInfo fileInfo, string fileName)
        {
        }

        /// <summary>
        /// Returns the trimmed, lower-cased text between the first '[' and the next ']'. "[ab]"
        /// gives "ab" and "[a]" gives "a"; an empty name as in "[]" gives null.
        /// </summary>
        private string FindBlockName(string strLine)
        {
            var blockStart = strLine.IndexOf('[');
            if (blockStart == -1)
                return null;
            blockStart++;
            var blockEnd = strLine.IndexOf(']', blockStart);
            if (blockEnd == -1)
                return null;
            blockEnd--;
            if (blockEnd >= blockStart)
                return strLine.Substring(blockStart, blockEnd - blockStart + 1).Trim().ToLower();
            return null;
        }

        /// <summary>
        /// Example: the lines "[person]", "&lt;Person attr="Id"&gt;&lt;Address
        /// elem="City"/&gt;&lt;/Person&gt;" and "[person]" store key "person", holding Person with
        /// child Address. A block whose XML fails to parse or whose closing marker is missing is
        /// skipped. A repeated block name makes Add throw.
        /// </summary>
        private void ParseLine(string strLine, StreamReader streamReader)
        {
            var blockName = FindBlockName(strLine);
            if (String.IsNullOrEmpty(blockName))
                return;
            var nodeData = GetBlockData(streamReader, blockName);
            var node = BuildNodeInfo(nodeData);
            if (node != null)
                m_fillInfo.Add(blockName, node);
        }

        private NodeInfo BuildNodeInfo(string nodeData)
        {
            // Parse failures, including the null text returned for an unclosed block, are caught
            // so that the block is simply skipped.
            try
            {
                var xDoc = XDocument.Parse(nodeData);
                return BuildNodeInfo(xDoc.Root);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private NodeInfo BuildNodeInfo(XElement elem)
        {
            var nodeInfo = NodeInfo.Build(elem);
            foreach (var child in elem.Elements())
            {
                var childNodeInfo = BuildNodeInfo(child);
                if (childNodeInfo != null)
                {
                    nodeInfo.AddChild(childNodeInfo);
                }
            }
            return nodeInfo;
        }
        /// <summary>
        /// Consumes lines until one whose bracketed name equals blockName case-insensitively; that
        /// marker line itself is not kept. Returns null when the file ends first.
        /// </summary>
        private string GetBlockData(StreamReader streamReader, string blockName)
        {
            StringBuilder sb = new StringBuilder();
            while (true)
            {
                var line = streamReader.ReadLine();
                if (line == null) break;
                var blockNameStr = FindBlockName(line);
                if (!String.IsNullOrEmpty(blockNameStr) && Helper.EqualNames(blockNameStr, blockName))
                    return sb.ToString();
                sb.AppendLine(line);
            }
            return null;
        }

        public override bool PresentTransformInfo(XElement element)
        {
            throw new NotImplementedException();
        }

        public override XElement GetNewElement(XElement element, ref string rootName)
        {
            throw new NotImplementedException();
        }

        public override void FinishNewElement(XElement element)
        {
            EndElement(element.Name.LocalName.ToString());
        }

        /// <summary>
        /// Only the end of the element that matches the current node moves the position: back to
        /// the parent, or out of the block when no ancestor is left. Trace: Person is entered and
        /// Address descended into; ending Address returns to Person, and ending Person leaves the
        /// block.
        /// </summary>
        private void EndElement(string keyValue)
        {
            if (m_curNode == null)
                return;
            if (!Helper.EqualNames(keyValue, m_curNode.Name))
                return;
            if (m_prevNodes.Count == 0)
            {
                m_curNode = null;
                return;
            }
            m_curNode = m_prevNodes.Peek();
            m_prevNodes.Pop();
        }
        /// <summary>
        /// Inside a block, the current node's own name returns that node without moving, a child's
        /// name pushes and descends, and any other name returns null and changes nothing. Outside a
        /// block, a matching block is entered but null is returned, so the block's top element
        /// yields no node on that call.
        /// </summary>
        protected NodeInfo FindNode(string keyValue)
        {
            if (m_curNode != null)
            {
                if (Helper.EqualNames(keyValue, m_curNode.Name))
                    return m_curNode;
                var findedNode = m_curNode.FindChild(keyValue);
                if(findedNode == null)
                    return null;
                m_prevNodes.Push(m_curNode);
                m_curNode = findedNode;
                return m_curNode;
            }
            var keyName = keyValue.ToLower();
            if (m_fillInfo.ContainsKey(keyName))
                m_curNode = m_fillInfo[keyName];
            return null;
        }

        /// <summary>
        /// Returns the first direct child whose name matches case-insensitively; a null element
        /// gives null, so path walks can stop.
        /// </summary>
        protected XElement FindChild(string name, XElement element)
        {
            if(element == null)
                return null;
            foreach (var child in element.Elements())
            {
                if (Helper.EqualNames(name, child.Name.LocalName.ToString()))
                {
                    return child;
                }
            }
            return null;
        }

        /// <summary>
        /// Example: levels {"Addr","City"} return element/Addr/City, taking the first match at each
        /// level, or null if any level is missing.
        /// </summary>
        protected XElement FindChild(string[] levels, XElement element)
        {
            var curElem = element;
            foreach (var level in levels)
            {
                var childElem = FindChild(level, curElem);
                if (childElem == null)
                    return null;
                curElem = childElem;
            }
            return curElem;
        }
    }
}
