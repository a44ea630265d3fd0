/*
 * Turns a source element into a flat element whose attributes hold values picked from that
 * element, its attributes and its descendants, as described per element name in m_fillInfo. Each
 * picked value can be replaced by the label an XSD enumeration gives it. ProcessFileInfoOnInit
 * records each .xsd file met during initialisation, and the first lookup against a schema reads
 * it, compiles it, walks its types for enumeration labels and caches the code-to-label map.
 * GetNewElement returns null when nothing was found and passes back, through rootName, the
 * container name under which the caller should place the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;

namespace XmlChangeForXsltUtil
{
    /// <summary>
    /// Класс для хранения информации о добавляемых элементах
    /// </summary>
    internal class FillNodeInfoParser : NodeInfoParser
    {
        /// <summary>
        /// Maps the lowercased .xsd file name to the path handed to ProcessFileInfoOnInit; a second
        /// file with the same lowercased name makes Dictionary.Add throw.
        /// </summary>
        private Dictionary<string, string> m_xsdData = new Dictionary<string, string>();
        /// <summary>
        /// Caches, per schema name, the map from enumeration code to label; BuildXsdKeyValueData
        /// fills it lazily, so each schema is parsed at most once.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> m_xsdKeyValueData = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Максимальное количество элементов, добавляемых в один узел
        /// </summary>
        public override int GetMaxElemCount()
        {
            // Takes the largest FillInfoList count over all entries, or 0 when m_fillInfo is
            // empty; for lists of 2, 5 and 3 entries the result is 5.
            int maxAdd = 0;
            foreach (var fillInfo in m_fillInfo)
            {
                int infoSize = fillInfo.Value.FillInfoList.Count;
                if (infoSize > maxAdd)
                    maxAdd = infoSize;
            }
            return maxAdd;
        }

        /// <summary>
        /// Добавляем информацию в узел по его описанию
        /// </summary>
        /// <param name="element">Описание происходящего с узлом</param>
        /// <param name="rootName">Имя узла, куда складывать добавляемые атрибуты при обхходе</param>
        public override XElement GetNewElement(XElement element, ref string rootName)
        {
            string name = element.Name.LocalName.ToString();
            // Element names without a description yield null and leave rootName untouched.
            if (!m_fillInfo.ContainsKey(name))
                return null;

            // The result takes only the local name, so the source namespace is dropped.
            XElement newElement = new XElement(element.Name.LocalName);
            // Anchor for the nested kinds: the first ElemAttrType or ElemElemType match fixes it
            // to a direct child, and later nested entries then search that child's children.
            // AttrType and ElemType entries clear it, so each run of nested entries starts again
            // from the element's own children.
            XElement childElement = null;
            BlockFillInfo info = m_fillInfo[name];
            // запомним имя, куда добавлять новые атрибуты
            rootName = info.RootName;
            foreach (var fillInfo in info.FillInfoList)
            {
                switch (fillInfo.ParamType)
                {
                    case FillInfo.EParamType.AttrType:
                        childElement = null;
                        // Ищем атрибут с введенным именем
                        XAttribute attribute = FindInfo(fillInfo, element);
                        if (attribute != null)
                            newElement.Add(attribute);
                        break;
                    case FillInfo.EParamType.ElemType:
                        childElement = null;
                        // Ищем узел с введеным именем
                        foreach (XElement el in element.Elements())
                        {
                            // Only the first child with a matching name is used, and its whole
                            // text content becomes the attribute value.
                            if (Helper.EqualNames(fillInfo.ParamName, el.Name.LocalName.ToString()))
                            {
                                newElement.Add(new XAttribute(el.Name.LocalName, ValueThroughXsd(fillInfo.Xsd, el.Value)));
                                break;
                            }
                        }
                        break;
                    case FillInfo.EParamType.ElemAttrType:
                        // Searches the element's children, or the anchored child's children once
                        // one is set; the first child carrying the attribute wins.
                        foreach (XElement el in (childElement ?? element).Elements())
                        {
                            XAttribute attr = FindInfo(fillInfo, el);
                            if (attr != null)
                            {
                                newElement.Add(attr);
                                if (childElement == null)
                                    childElement = el;
                                break;
                            }
                        }
                        break;
                    case FillInfo.EParamType.ElemElemType:
                        foreach (XElement el in (childElement ?? element).Elements())
                        {
                            if (Helper.EqualNames(fillInfo.ParamName, el.Name.LocalName.ToString()))
                            {
                                newElement.Add(new XAttribute(el.Name.LocalName, ValueThroughXsd(fillInfo.Xsd, el.Value)));
                                if (childElement == null)
                                    childElement = el;
                                break;
                            }
                        }
                        break;
                }
            }

            // An element that contributes no attribute produces null, so callers add nothing for
            // it. Attribute names come from the source, so two entries resolving to the same name
            // make XElement.Add throw a duplicate-attribute error.
            return newElement.HasAttributes ? newElement : null;
        }

        /// <summary>
        /// Called during initialisation for each file found; only .xsd files are kept, keyed by
        /// lowercased file name with the given path as value.
        /// </summary>
        protected override void ProcessFileInfoOnInit(FileInfo fileInfo, string fileName)
        {
            // если файл является xsd, складываем его в спец. список
            if (fileInfo.Extension.ToLower() == ".xsd")
                m_xsdData.Add(fileInfo.Name.ToLower(), fileName);
        }

        private static void ValidationCallback(object sender, ValidationEventArgs e)
        {
        }

        /// <summary>
        /// Collects enumeration labels reachable from a schema object. Simple types are read
        /// directly, complex types only through a sequence content particle, and elements only
        /// through a named global type; other objects add nothing. ContentTypeParticle and
        /// GlobalTypes are filled only after the set is compiled, which BuildXsdKeyValueData does
        /// before calling this.
        /// </summary>
        private void FillXsdKeyValueData(XmlSchemaSet set, XmlSchemaObject obj, ref Dictionary<string, string> res)
        {
            if (obj is XmlSchemaSimpleType)
            {
                var simpleType = obj as XmlSchemaSimpleType;
                FillXsdData(simpleType, ref res);
            }
            else if (obj is XmlSchemaComplexType)
            {
                var complexType = obj as XmlSchemaComplexType;
                if (complexType.ContentTypeParticle is XmlSchemaSequence)
                {
                    var seq = complexType.ContentTypeParticle as XmlSchemaSequence;
                    foreach (var item in seq.Items)
                        FillXsdKeyValueData(set, item, ref res);
                }
            }
            else if (obj is XmlSchemaElement)
            {
                var element = obj as XmlSchemaElement;
                if (set.GlobalTypes.Contains(element.SchemaTypeName))
                    FillXsdKeyValueData(set, set.GlobalTypes[element.SchemaTypeName], ref res);
            }
        }

        private void FillXsdData(XmlSchemaSimpleType xsdSimpleType, ref Dictionary<string, string> res)
        {
            // Only restrictions carry enumeration facets, so list and union types are skipped.
            var restriction = xsdSimpleType.Content as XmlSchemaSimpleTypeRestriction;
            if (restriction == null)
                return;
            foreach (var facet in restriction.Facets)
            {
                if (facet is XmlSchemaEnumerationFacet)
                {
                    var enumFacet = facet as XmlSchemaEnumerationFacet;
                    // Each enumeration value maps to the text of its first documentation that has
                    // exactly one markup node; a value met again keeps its first label, and a value
                    // with no annotation keeps its code.
                    if (enumFacet.Annotation == null)
                        continue;
                    foreach (var item in enumFacet.Annotation.Items)
                    {
                        if (item is XmlSchemaDocumentation)
                        {
                            var doc = item as XmlSchemaDocumentation;
                            // Example: a facet with value 01 whose documentation text is Yes
                            // stores 01 -> Yes.
                            if (doc.Markup.Length == 1)
                            {
                                res.TryAdd(enumFacet.Value, doc.Markup[0].InnerText);
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Precondition: xsdName is a key of m_xsdData, otherwise the indexer below throws;
        /// ValueThroughXsd checks this first.
        /// </summary>
        private void BuildXsdKeyValueData(string xsdName)
        {
            if (m_xsdKeyValueData.ContainsKey(xsdName))
                return;

            using XmlTextReader xsdReader = new XmlTextReader(m_xsdData[xsdName]);
            // With no resolver, includes, imports and DTDs referenced by the schema are not
            // fetched.
            xsdReader.XmlResolver = null;
            // Problems reported while reading go to ValidationCallback instead of the default
            // handler.
            XmlSchema schema = XmlSchema.Read(xsdReader, ValidationCallback);

            XmlSchemaSet schemaSet = new XmlSchemaSet();
            schemaSet.Add(schema);
            // Compiling fills GlobalTypes and the content particles that FillXsdKeyValueData
            // walks.
            schemaSet.Compile();

            Dictionary<string, string> res = new Dictionary<string, string>();
            foreach (XmlSchemaObject obj in schema.Items)
                FillXsdKeyValueData(schemaSet, obj, ref res);
            // The map is stored even when empty, so a schema without enumerations is not read
            // again.
            m_xsdKeyValueData.Add(xsdName, res);
        }

        private string ValueThroughXsd(string xsdName, string value)
        {
            // Lookups match m_xsdData keys exactly, and those keys are lowercased, so an Xsd name
            // containing capitals is not found. An empty or unknown name returns the value as is.
            if (string.IsNullOrEmpty(xsdName) || !m_xsdData.ContainsKey(xsdName))
                return value;
            BuildXsdKeyValueData(xsdName);
            var values = m_xsdKeyValueData[xsdName];
            // Example: if the schema maps 1 to One, value 1 becomes One and value 2 stays 2.
            return values.ContainsKey(value) ? values[value] : value;
        }

        /// <summary>
        /// Returns a copy of the first attribute of element whose name matches the entry, with its
        /// namespace dropped and its value mapped through the entry's schema, or null.
        /// </summary>
        private XAttribute FindInfo(FillInfo fillInfo, XElement element)
        {
            // проверяем, если есть такой атрибут
            foreach (XAttribute attr in element.Attributes())
            {
                if (Helper.EqualNames(fillInfo.ParamName, attr.Name.LocalName.ToString()))
                    return new XAttribute(attr.Name.LocalName, ValueThroughXsd(fillInfo.Xsd, attr.Value));
            }
            return null;
        }
    }
}
