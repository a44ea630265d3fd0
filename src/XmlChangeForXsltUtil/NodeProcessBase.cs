/*
 * Shared base for the walkers: the constructor hands the template folder path to the parser and
 * parses it at once, and subclasses build m_doc and advance m_nodePos during their walk.
 */
using System.Xml.Linq;

namespace XmlChangeForXsltUtil
{
    /// <summary>
    /// Базовый класс для обработки исходного файла
    /// </summary>
    class NodeProcessBase
    {
        protected XDocument m_doc;
        protected INodeInfoParser m_nodeInfoParser;

        protected int m_nodePos;

        protected NodeProcessBase(INodeInfoParser nodeInfoParser, string fillNodeInfoPath)
        {
            m_nodeInfoParser = nodeInfoParser;
            m_nodeInfoParser.Init(fillNodeInfoPath);
            m_nodeInfoParser.Parse();
        }

        public bool CanProcess()
        {
            return !m_nodeInfoParser.IsEmpty();
        }

        public virtual void Save(string resPath)
        {
            // Nothing is written when no walk has built m_doc.
            if (m_doc != null)
                m_doc.Save(resPath, SaveOptions.DisableFormatting);
        }
    }
}
