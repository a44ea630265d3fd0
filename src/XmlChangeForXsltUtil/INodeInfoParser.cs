/*
 * Reads a settings directory and turns each line of its FillNodes.txt into a named block of fill
 * entries, stored by block name in m_fillInfo for subclasses to query. Init must run first: it
 * finds FillNodes.txt in the SelectObject subfolder and passes every other file there to an
 * overridable hook. Parse then reads the file line by line. Each line is split into an optional
 * {root}, a block name and a bracketed list of (name, type[, file.xsd]) groups, and FillInfo.Build
 * turns each group into a typed entry. INodeInfoParser is the abstract contract implemented both
 * by this parser and by the parser in XmlChangeForXsltUtil_v2, and Helper supplies the
 * case-insensitive name test used throughout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace XmlChangeForXsltUtil
{
    static class Helper
    {
        /// <summary>
        /// Compares case-insensitively using the current culture; two nulls compare equal, and a
        /// null sorts before any string, so it never equals a non-null name.
        /// </summary>
        public static bool EqualNames(string left, string right)
        {
            return String.Compare(left, right, true) == 0;
        }
    }

    class FillInfo
    {
        public string ParamName { get; private set; }
        public EParamType ParamType { get; private set; }
        /// <summary>
        /// Lower-cased schema file name, or null when no third part was given or it did not look
        /// like an .xsd name.
        /// </summary>
        public string Xsd { get; private set; }
        public enum EParamType
        {
            AttrType,
            ElemType,
            ElemAttrType,
            ElemElemType,
        }
        /// <summary>
        /// Builds an entry from the comma-split parts of one "(...)" group. It returns null when
        /// there are fewer than two parts, the name or type is blank, or the type is not one of the
        /// four keywords, which are matched after trimming and lower-casing. Example: "Code, ATTR,
        /// Codes.XSD" gives ParamName "Code", AttrType and Xsd "codes.xsd". "Code,attr,x,y" still
        /// builds, but without Xsd, since the file part is read only when there are exactly three
        /// parts.
        /// </summary>
        public static FillInfo Build(string[] inParams)
        {
            if (inParams == null || inParams.Length < 2)
                return null;
            var paramName = inParams[0].Trim();
            if (String.IsNullOrEmpty(paramName))
                return null;
            var paramType = inParams[1].Trim().ToLower();
            if (String.IsNullOrEmpty(paramType))
                return null;
            EParamType eParamType;
            switch (paramType)
            {
                case "attr":
                    eParamType = EParamType.AttrType;
                    break;
                case "elem":
                    eParamType = EParamType.ElemType;
                    break;
                case "elem_attr":
                    eParamType = EParamType.ElemAttrType;
                    break;
                case "elem_elem":
                    eParamType = EParamType.ElemElemType;
                    break;
                default:
                    return null;
            }
            string xsd = null;
            if (inParams.Length == 3)
            {
                var xsdStr = inParams[2].Trim().ToLower();
                // A name of five or more characters that contains ".xsd" after its first character
                // is accepted, so "a.xsd" passes while ".xsd" alone does not.
                if (xsdStr.Length > 4 && xsdStr.LastIndexOf(".xsd") > 0)
                {
                    xsd = xsdStr;
                }
            }
            return new FillInfo
            {
                ParamName = paramName,
                ParamType = eParamType,
                Xsd = xsd
            };
        }
    }

    /// <summary>
    /// Parsed form of one FillNodes.txt line: RootName is the text inside {} or empty when the line
    /// has none, and FillInfoList holds at least one entry whenever ParseLine stores the block.
    /// </summary>
    class BlockFillInfo
    {
        public string RootName { get; set; }
        public List<FillInfo> FillInfoList { get; set; }
    }

    /// <summary>
    /// Contract shared by the parsers: Init must be called before Parse, because Parse reads the
    /// settings file path that Init finds.
    /// </summary>
    abstract class INodeInfoParser
    {
        public abstract void Init(string fillNodeInfoPath);
        public abstract void Parse();
        public abstract bool IsEmpty();
        public abstract int GetMaxElemCount();

        public abstract bool PresentTransformInfo(XElement element);
        public abstract XElement GetNewElement(XElement element, ref string rootName);
        public abstract void FinishNewElement(XElement element);
    }

    /// <summary>
    /// Keeps parsed blocks keyed by the block name exactly as written; the default comparer is
    /// case-sensitive, so a lookup by element name must match its case.
    /// </summary>
    class NodeInfoParser : INodeInfoParser 
    {
        private string m_fillNodesPath;
        protected Dictionary<string, BlockFillInfo> m_fillInfo = new Dictionary<string,BlockFillInfo>();
        /// <summary>
        /// Throws when the given directory is missing; the settings themselves are read from its
        /// SelectObject subfolder.
        /// </summary>
        public override void Init(string fillNodeInfoPath)
        {
            if(!Directory.Exists(fillNodeInfoPath))
                throw new InvalidDataException(string.Format("отсутствует директория {0}", fillNodeInfoPath));
            var fillNodeInfoPathLength = fillNodeInfoPath.Length;
            // Adds a separator only when the path does not already end in either separator form,
            // so "cfg" and "cfg/" both end in exactly one separator before "SelectObject" is
            // appended.
            if(fillNodeInfoPath.LastIndexOf(Path.DirectorySeparatorChar) != fillNodeInfoPathLength - 1 && fillNodeInfoPath.LastIndexOf(Path.AltDirectorySeparatorChar) != fillNodeInfoPathLength - 1)
                fillNodeInfoPath += Path.DirectorySeparatorChar;
            fillNodeInfoPath += "SelectObject";
            foreach (var fileName in Directory.GetFiles(fillNodeInfoPath))
            {
                var fileInfo = new FileInfo(fileName);
                // The settings file is recognized case-insensitively; any other file, such as a
                // schema, goes to ProcessFileInfoOnInit so a subclass can register it.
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
        /// <summary>
        /// Each line of FillNodes.txt is handed to ParseLine on its own; lines that do not describe
        /// a block are skipped there.
        /// </summary>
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
                        ParseLine(line);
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

        /// <summary>
        /// Hook called by Init for each file in SelectObject other than FillNodes.txt; it does
        /// nothing here.
        /// </summary>
        protected virtual void ProcessFileInfoOnInit(FileInfo fileInfo, string fileName)
        {
        } 

        /// <summary>
        /// Expected line form: an optional "{Root}", the block name, then "[...]" holding
        /// "(name,type[,file.xsd])" groups. Example: "{Doc} Person [(Id,attr)(Name,elem)]" stores
        /// block "Person" with RootName "Doc" and two entries. A line is ignored if it has no ']'
        /// after '[', no block name, or no valid group.
        /// </summary>
        private void ParseLine(string strLine)
        {
            //Ищем переход заполняемого блока транфсорфмации
            var blockStart = strLine.IndexOf('[');
            if (blockStart == -1)
                return;
            //Ищем конец названия блока
            var blockEnd = strLine.IndexOf(']', blockStart);
            if (blockEnd == -1)
                return;
            string fillBlockName = String.Empty;
            string fillBlockRootName = String.Empty;
            FindBlockRootName(strLine.Substring(0, blockStart).Trim(), ref fillBlockName, ref fillBlockRootName);
            if (String.IsNullOrEmpty(fillBlockName))
                return;

            var fillInfoList = GetFillInfo(strLine.Substring(blockStart + 1, blockEnd - blockStart - 1));
            if (fillInfoList != null && fillInfoList.Count > 0)
            {
                // Dictionary.Add throws ArgumentException if a second line uses the same block
                // name.
                m_fillInfo.Add(fillBlockName, new BlockFillInfo
                {
                    RootName = fillBlockRootName,
                    FillInfoList = fillInfoList,
                });
            }
        }

        /// <summary>
        /// Splits the text before '[' into root and block name. With "{...}", the root is the
        /// trimmed inside, the block name is the trimmed rest after '}', and anything before '{' is
        /// dropped. Without '{', or without a closing '}' after it, the whole text is the block
        /// name.
        /// </summary>
        private static void FindBlockRootName(string inStr, ref string blockName, ref string rootName)
        {
            var rootStr = inStr.IndexOf('{');
            if (rootStr >= 0)
            {
                var rootEnd = inStr.IndexOf('}', rootStr);
                if (rootEnd > rootStr)
                {
                    rootName = inStr.Substring(rootStr + 1, rootEnd - rootStr - 1).Trim();
                    blockName = inStr.Substring(rootEnd + 1, inStr.Length - rootEnd - 1).Trim();
                }
                else
                {
                    blockName = inStr;
                }
            }
            else
                blockName = inStr;
        }

        /// <summary>
        /// Получить информацию о том, какие параметры заполнять необходимо
        /// </summary>
        /// <param name="fillInfoStr">Строка содержащая информацию о переходе</param>
        private static List<FillInfo> GetFillInfo(string fillInfoStr)
        {
            //Ищем начало списка параметров
            var paramStart = fillInfoStr.IndexOf('(');
            if (paramStart < 0)
                return null;
            //Ищем конец списка параметров
            var paramEnd = fillInfoStr.IndexOf(')', paramStart);
            if (paramEnd < paramStart) return null;
            List<FillInfo> resList = null;
            // Walks the groups left to right. Trace for "(a,attr)(b,elem)": the first group spans
            // 0..7, the next '(' is at 8 with its ')' at 15, and after that no '(' remains, so the
            // loop stops. An unclosed final '(' makes IndexOf return -1, which also ends the loop.
            // Groups rejected by FillInfo.Build are skipped, and the result is null rather than
            // empty when none succeed.
            do
            {
                var fillInfo = FindFillInfo(fillInfoStr.Substring(paramStart + 1, paramEnd - paramStart - 1));
                if (fillInfo != null)
                {
                    if (resList == null)
                        resList = new List<FillInfo>();
                    resList.Add(fillInfo);
                }
                //Сохраняем стартовый параметр
                paramStart = fillInfoStr.IndexOf('(', paramEnd);
                if(paramStart < paramEnd)
                    break;
                paramEnd = fillInfoStr.IndexOf(')', paramStart);
            } while (paramEnd >= paramStart);
            return resList;
        }

        /// <summary>
        /// Определяем имя параметра копирования и тип заполяемого параметра 
        /// </summary>
        private static FillInfo FindFillInfo(string inStr)
        {
            // Commas separate name, type and optional schema file, so a name cannot itself contain
            // a comma.
            return FillInfo.Build(inStr.Split(','));
        }

        /// <summary>
        /// KeepNodeInfoParser overrides this with the actual lookup.
        /// </summary>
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
        }

    }
}
