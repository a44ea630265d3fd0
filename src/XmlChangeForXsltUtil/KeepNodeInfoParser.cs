/*
 * Decides whether an element carries any of the values its block asks for. It looks up the block
 * whose name equals the element's local name and tests that block's entries in order until one is
 * found. The entry type only chooses where to look: the element's own attributes, the names of its
 * direct child elements, or the attributes of those children. Schema files are not consulted.
 */
using System.Xml.Linq;

namespace XmlChangeForXsltUtil
{
    class KeepNodeInfoParser : NodeInfoParser 
    {
        public override bool PresentTransformInfo(XElement element)
        {
            //Определяем отслеживаемый узел
            string keyValue = element.Name.LocalName.ToString();
            // Block names are matched with the element name's exact case, since m_fillInfo uses
            // the default comparer.
            if (!m_fillInfo.ContainsKey(keyValue))
                return false;
            foreach (var fi in m_fillInfo[keyValue].FillInfoList)
            {
                switch (fi.ParamType)
                {
                    case FillInfo.EParamType.AttrType:
                        //найдем искомый параметр
                        if (PresentInfo(fi.ParamName, element))
                            return true;
                        break;
                    case FillInfo.EParamType.ElemType:
                        // ElemType and ElemElemType run the same test here: whether a direct
                        // child's name matches, ignoring case.
                        foreach (XElement isElem in element.Elements())
                        {
                            if (Helper.EqualNames(fi.ParamName, isElem.Name.LocalName.ToString()))
                                return true;
                        }
                        break;
                    case FillInfo.EParamType.ElemAttrType:
                        //просматриваем дочерние элементы на предмет наличия параметра
                        foreach (XElement elemForSearch in element.Elements())
                        {
                            if (PresentInfo(fi.ParamName, elemForSearch))
                                return true;
                        }
                        break;
                    case FillInfo.EParamType.ElemElemType:
                        foreach (XElement elemForCopy in element.Elements())
                        {
                            if (Helper.EqualNames(fi.ParamName, elemForCopy.Name.LocalName.ToString()))
                            {
                                return true;
                            }
                        }
                        break;
                }
            }
            return false;
        }
        /// <summary>
        /// True when the element has an attribute whose local name matches case-insensitively;
        /// namespaces are ignored.
        /// </summary>
        private static bool PresentInfo(string paramName, XElement element)
        {
            foreach (XAttribute attr in element.Attributes())
            {
                if (Helper.EqualNames(paramName, attr.Name.LocalName.ToString()))
                    return true;
            }
            return false;
        }
    }
}
