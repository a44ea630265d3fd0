/*
 * For each element that the tracked configuration tree describes, builds a new flat element whose
 * attributes carry the requested values copied from the source element. Each value can optionally
 * be replaced by a label read from an XSD. Navigation through the tree goes through the base
 * class's FindNode, so calls must follow document order for child nodes to be found. Schema files
 * are registered by name during Init, and each is read and compiled on first use into a cached
 * value-to-label map. GetMaxElemCount reports the largest number of fill entries seen on any built
 * node so far.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using System.Xml;
using System.Xml.Schema;

namespace XmlChangeForXsltUtil_v2
{
    class FillNodeInfoParser : NodeInfoParser
    {
        /// <summary>
        /// Running maximum, starting at zero, of the fill-entry counts seen by GetNewElement.
        /// </summary>
        private int m_maxElemCount;
        /// <summary>
        /// Maps a lower-cased .xsd file name to its full path; filled during Init.
        /// </summary>
        private Dictionary<string, string> m_xsdData = new Dictionary<string, string>();
        /// <summary>
        /// Per schema name, the enumeration value-to-label map, built lazily by
        /// BuildXsdKeyValueData.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> m_xsdKeyValueData = new Dictionary<string, Dictionary<string, string>>();

        public override int GetMaxElemCount()
        {
            return m_maxElemCount;
        }
        /// <summary>
        /// Returns null when FindNode gives no node, which includes the first call for a block's
        /// top element, since FindNode then only enters the block. The new element keeps the
        /// source's local name without its namespace. It gets ParamName from the node's export
        /// name, one attribute per entry found, and an empty IsChildLevel attribute when the node
        /// is flagged. Two entries that yield the same attribute name make XElement.Add throw.
        /// </summary>
        public override XElement GetNewElement(XElement element, ref string rootName)
        {
            if (element.NodeType != XmlNodeType.Element)
                return null;
            var node = FindNode(element.Name.LocalName.ToString());
            if (node == null)
                return null;
            var res = new XElement(element.Name.LocalName);
            if(!String.IsNullOrEmpty(node.ExportName))
                res.Add(new XAttribute("ParamName", node.ExportName));

            var fillInfoList = node.GetFillInfo();
            if (fillInfoList == null)
                return res;

            if (fillInfoList.Count > m_maxElemCount)
                m_maxElemCount = fillInfoList.Count;

            // Search context for elem_attr and elem_elem entries: the first element in which one
            // of them matched. Attr and elem entries reset it, so the source element is used
            // again. Example with entries elem_attr "Code" then elem_elem "Name": Code is found on
            // child <Item>, so Name is then looked up under that <Item>, not under the source
            // element.
            XElement curElemForElemAttr = null;

            foreach (var fillInfo in fillInfoList)
            {
                switch (fillInfo.ParamType)
                {
                    case FillInfo.EParamType.AttrType:
                        curElemForElemAttr = null;
                        var xa = FindInfo(fillInfo, element);
                        if (xa != null)
                            res.Add(xa);
                        break;
                    case FillInfo.EParamType.ElemType:
                        curElemForElemAttr = null;
                        // A backslash path such as "Addr\City" walks child elements level by
                        // level; the attribute takes the last element's name and its text value.
                        var elemInfo = FindChild(fillInfo.ParamName.Split('\\'), element);
                        if (elemInfo != null)
                            res.Add(new XAttribute(elemInfo.Name.LocalName, ValueThroughXsd(fillInfo.Xsd, elemInfo.Value)));
                        break;
                    case FillInfo.EParamType.ElemAttrType:
                        var curElemForFindAttr = curElemForElemAttr == null ? element : curElemForElemAttr;
                        // Only direct children of the context are searched, and the first child
                        // carrying the attribute wins.
                        foreach (var elemForElemAttr in curElemForFindAttr.Elements())
                        {
                            var elemAttrInfo = FindInfo(fillInfo, elemForElemAttr);
                            if (elemAttrInfo != null)
                            {
                                res.Add(elemAttrInfo);
                                if (curElemForElemAttr == null)
                                    curElemForElemAttr = elemForElemAttr;
                                break;
                            }
                        }
                        break;
                    case FillInfo.EParamType.ElemElemType:
                        var curElement = curElemForElemAttr == null ? element : curElemForElemAttr;
                        var elemElemInfo = FindChild(fillInfo.ParamName.Split('\\'), curElement);
                        if (elemElemInfo != null)
                        {
                            res.Add(new XAttribute(elemElemInfo.Name.LocalName, ValueThroughXsd(fillInfo.Xsd, elemElemInfo.Value)));
                            if (curElemForElemAttr == null)
                                curElemForElemAttr = elemElemInfo;
                        }
                        break;
                }
            }
            if (node.IsChildLevel)
                res.Add(new XAttribute("IsChildLevel", ""));

            return res;
        }

        /// <summary>
        /// Registers every .xsd file by its lower-cased name, matching the lower-cased Xsd names
        /// that FillInfo.Build produces.
        /// </summary>
        protected override void ProcessFileInfoOnInit(FileInfo fileInfo, string fileName)
        {
            if (fileInfo.Extension.ToLower() == ".xsd")
                m_xsdData.Add(fileInfo.Name.ToLower(), fileName);
        }

        /// <summary>
        /// Passed to XmlSchema.Read so that schema reading problems are reported here instead of
        /// thrown; they are ignored.
        /// </summary>
        private static void ValidationCallback(object sender, ValidationEventArgs e)
        {
            
        }

        /// <summary>
        /// Walks schema items to collect enumeration labels. Simple types are read directly.
        /// Complex types are followed only when their compiled content is a sequence, and elements
        /// only when they name a global type in the compiled set, so elements with inline types are
        /// not followed.
        /// </summary>
        private void FillXsdKeyValueData(XmlSchemaSet set, XmlSchemaObject obj, ref Dictionary<string, string> res)
        {
            if (obj is XmlSchemaSimpleType)
            {
                var st = obj as XmlSchemaSimpleType;
                FillXsdData(st, ref res);
            }
            else if (obj is XmlSchemaComplexType)
            {
                var ct = obj as XmlSchemaComplexType;
                if(ct.ContentTypeParticle is XmlSchemaSequence)
                {
                    foreach (var item in (ct.ContentTypeParticle as XmlSchemaSequence).Items)
                    {
                        FillXsdKeyValueData(set, item, ref res);
                    }
                }
            }
            else if (obj is XmlSchemaElement)
            {
                var el = obj as XmlSchemaElement;
                if(set.GlobalTypes.Contains(el.SchemaTypeName))
                    FillXsdKeyValueData(set, set.GlobalTypes[el.SchemaTypeName], ref res);
            }
        }

        /// <summary>
        /// Uses only enumeration facets of a restriction that carry an annotation. Example: an
        /// enumeration with value "A" whose documentation holds the single text node "Alpha" maps
        /// "A" to "Alpha".
        /// </summary>
        private void FillXsdData(XmlSchemaSimpleType xsdSimpleType, ref Dictionary<string, string> res)
        {
            var xsdSimpleTypeRestriction = xsdSimpleType.Content as XmlSchemaSimpleTypeRestriction;
            if (xsdSimpleTypeRestriction == null)
                return;
            //просматриваем items
            foreach (var item in xsdSimpleTypeRestriction.Facets)
            {
                if (item is XmlSchemaEnumerationFacet)
                {
                    //полуаем enum
                    var facet = item as XmlSchemaEnumerationFacet;
                    if (facet.Annotation == null)
                        continue;
                    foreach (var annotationItem in facet.Annotation.Items)
                    {
                        //в котором ищем соответствие
                        if (annotationItem is XmlSchemaDocumentation)
                        {
                            var doc = annotationItem as XmlSchemaDocumentation;
                            // Only a documentation entry that holds a single markup node is used.
                            // A value met again, as when a type is reached twice, keeps its first label.
                            if (doc.Markup.Length == 1)
                            {
                                res.TryAdd(facet.Value, doc.Markup[0].InnerText);
                                break;
                            }
                        }
                    }
                }
            }
        }
        
        private void BuildXsdKeyValueData(string xsdName)
        {
            if (m_xsdKeyValueData.ContainsKey(xsdName))
                return;
            // Assumes xsdName was registered, which ValueThroughXsd checks before calling. The
            // reader has no resolver, so it loads no external resources.
            using var xsdReader = new XmlTextReader(m_xsdData[xsdName]) { XmlResolver = null };
            XmlSchema schema = XmlSchema.Read(xsdReader, ValidationCallback);
            XmlSchemaSet set = new XmlSchemaSet();
            set.Add(schema);
            // Compile must run before FillXsdKeyValueData, because GlobalTypes and
            // ContentTypeParticle are filled only by compilation.
            set.Compile();
            var res = new Dictionary<string, string>();
            foreach(var schemaItem in schema.Items)
            {
                FillXsdKeyValueData(set, schemaItem, ref res);
            }
            m_xsdKeyValueData.Add(xsdName, res);
        }

        /// <summary>
        /// Returns the value unchanged when no schema is named, when the schema file was not found
        /// in SelectObject, or when the value has no label.
        /// </summary>
        private string ValueThroughXsd(string xsdName, string value)
        {
            if (string.IsNullOrEmpty(xsdName) || !m_xsdData.ContainsKey(xsdName))
                return value;
            BuildXsdKeyValueData(xsdName);
            var res = m_xsdKeyValueData[xsdName];
            if (res.ContainsKey(value))
                return res[value];
            return value;
        }
        /// <summary>
        /// Поиск значения в элементе, с учетом идентификатора 
        /// </summary>
        private XAttribute FindInfo(FillInfo fillInfo, XElement element)
        {
            // Matches case-insensitively, but the new attribute keeps the source attribute's own
            // name.
            foreach (XAttribute attr in element.Attributes())
            {
                if (Helper.EqualNames(fillInfo.ParamName, attr.Name.LocalName.ToString()))
                    return new XAttribute(attr.Name.LocalName, ValueThroughXsd(fillInfo.Xsd, attr.Value));
            }
            return null;
        }
    }
}
