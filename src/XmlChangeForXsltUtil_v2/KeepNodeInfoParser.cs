/*
 * Reports whether an element holds any value its configured node asks for. The lookup goes through
 * FindNode, so each call also moves the shared tree position, just as GetNewElement does.
 */
using System.Xml.Linq;

namespace XmlChangeForXsltUtil_v2
{
    class KeepNodeInfoParser : NodeInfoParser
    {
        public override bool PresentTransformInfo(XElement element)
        {
            var node = FindNode(element.Name.LocalName.ToString());
            if (node == null)
                return false;
            var fillInfo = node.GetFillInfo();
            // A node without entries never counts as present.
            if (fillInfo == null)
                return false;
            foreach (var fi in fillInfo)
            {
                switch (fi.ParamType)
                {
                    case FillInfo.EParamType.AttrType:
                        //найдем искомый параметр
                        if (PresentInfo(fi.ParamName, element))
                            return true;
                        break;
                    case FillInfo.EParamType.ElemType:
                        // Elem and elem_elem entries both test whether the backslash path of child
                        // elements exists under the element.
                        if (FindChild(fi.ParamName.Split('\\'), element) != null)
                           return true;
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
                        if (FindChild(fi.ParamName.Split('\\'), element) != null)
                            return true;
                        break;
                }
            }
            return false;
        }
        /// <summary>
        /// Case-insensitive attribute name test that ignores namespaces.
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
