/*
 * Describes the configuration tree used by the second parser. NodeInfo.Build reads one XML element
 * and turns its known attributes into typed fill entries, a child-level flag and an export name;
 * the parser then links the resulting nodes through their child lists. FillInfo here is built from
 * a "name" or "name:file.xsd" string rather than from a comma-separated group.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace XmlChangeForXsltUtil_v2
{
    static class Helper
    {
        public static bool EqualNames(string left, string right)
        {
            return String.Compare(left, right, true) == 0;
        }
    }

    class FillInfo
    {
        public string ParamName { get; private set; }
        public EParamType ParamType { get; private set; }
        public string Xsd { get; private set; }
        public enum EParamType
        {
            AttrType,
            ElemType,
            ElemAttrType,
            ElemElemType,
        }
        /// <summary>
        /// Example: "Code:Codes.xsd" gives ParamName "Code" and Xsd "codes.xsd", while "Code" gives
        /// no Xsd. An empty value, or one with two or more colons, gives null and is dropped.
        /// </summary>
        public static FillInfo Build(EParamType paramType, string value)
        {
            if(String.IsNullOrEmpty(value))
                return null;
            var parts = value.Split(':');
            if(parts.Length == 1)//без xsd
            {
                return new FillInfo
                {
                    ParamType = paramType,
                    ParamName = value
                };
            }
            else if(parts.Length == 2)//c xsd
            {
                return new FillInfo
                {
                    ParamType = paramType,
                    ParamName = parts[0].Trim(),
                    Xsd = parts[1].Trim().ToLower()
                };
            }
            return null;
        }
    }

    class NodeInfo
    {
        public string Name { get; private set; }
        public bool IsChildLevel { get; private set; }
        public string ExportName { get; private set; }

        /// <summary>
        /// Null, not empty, when the node has no entries; callers check for this.
        /// </summary>
        public List<FillInfo> GetFillInfo()
        {
            return m_fillInfo;
        }

        List<NodeInfo> m_childs;//дочерние узлы
        public List<NodeInfo> Childs()
        {
            return m_childs;
        }

        /// <summary>
        /// Returns the first direct child whose name matches case-insensitively, or null when the
        /// node has no children.
        /// </summary>
        public NodeInfo FindChild(string keyValue)
        {
            if(m_childs != null)
            {
                foreach(var child in m_childs)
                {
                    if(Helper.EqualNames(child.Name, keyValue))
                        return child;
                }
            }
            return null;
        }

        public void AddChild(NodeInfo child)
        {
            if(m_childs == null)
                m_childs = new List<NodeInfo>();
            m_childs.Add(child);
        }

        /// <summary>
        /// Attribute names are matched case-sensitively, and unknown ones are ignored. Entries keep
        /// attribute order, then comma order within a value; this matters because GetNewElement
        /// carries its search context from one entry to the next. Example: &lt;Person attr="Id"
        /// elem_attr="Code:codes.xsd, Kind" level_child="" name="P"/&gt; gives entries Id, Code and
        /// Kind, IsChildLevel true and ExportName "P".
        /// </summary>
        public static NodeInfo Build(XElement elem)
        {
            var node = new NodeInfo
            {
                Name = elem.Name.LocalName.ToString(),
                IsChildLevel = false
            };
            
            foreach(XAttribute a in elem.Attributes())
            {
                switch(a.Name.LocalName.ToString())
                {
                    case "attr":
                        node.ParseFillInfo(FillInfo.EParamType.AttrType, a.Value.ToString());
                        break;
                    case "elem":
                        node.ParseFillInfo(FillInfo.EParamType.ElemType, a.Value.ToString());
                        break;
                    case "elem_attr":
                        node.ParseFillInfo(FillInfo.EParamType.ElemAttrType, a.Value.ToString());
                        break;
                    case "elem_elem":
                        node.ParseFillInfo(FillInfo.EParamType.ElemElemType, a.Value.ToString());
                        break;

                    case "level_child":
                        node.IsChildLevel = true;
                        break;
                    case "name":
                        node.ExportName = a.Value.ToString();
                        break;
                }
            }
            return node;
        }

        private void ParseFillInfo(FillInfo.EParamType paramType, string attValue)
        {
            foreach(var value in attValue.Split(','))
                AddFillInfo(FillInfo.Build(paramType, value.Trim()));
        }

        private void AddFillInfo(FillInfo fi)
        {
            if(fi == null)
                return;
            if(m_fillInfo == null)
                m_fillInfo = new List<FillInfo>();
            m_fillInfo.Add(fi);
        }

        private List<FillInfo> m_fillInfo;
    }
}
