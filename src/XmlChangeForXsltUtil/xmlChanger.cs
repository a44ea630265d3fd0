/*
 * Reorders the child elements of chosen XML elements by rules read from a plain-text compare file,
 * and writes the result as a new document. The constructor parses the compare file into a map from
 * element local name to an ordered list of (path, comparison type) conditions. Start loads the
 * input, keeps its top-level processing instructions and rebuilds the root through ApplyTemplate.
 * ApplyTemplate recurses until it meets an element named in the map, then sorts that element's
 * children with CompareElement. The condition list of the element being sorted sits in a field
 * that CompareElement reads, and Save must follow Start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using System.Xml;

namespace XmlChangeForXsltUtil
{
    class XmlChanger
    {
        private XDocument document;
        private string m_inputFileName;
        /// <summary>
        /// Keys are local names without namespace; each list keeps the file's order, which is the
        /// priority order of the sort keys.
        /// </summary>
        private Dictionary<string, List<KeyValuePair<string, string>>> m_compareMap; //Имя элемента
        //По паре: имя (название)атрибута и тип сравнения (числоноевое или строковое)
        private List<KeyValuePair<string, string>> m_conditionsVector;

        public void Start()
        {

            // The source stays in a local; the field gets a fresh document with only the top-level
            // processing instructions plus the rebuilt root, so other top-level nodes such as
            // comments are dropped.
            XDocument document = XDocument.Load(m_inputFileName);
            IEnumerable<XNode> results = document.Nodes().Where(node => node.NodeType == XmlNodeType.ProcessingInstruction);
            this.document = new XDocument(results);
            this.document.Add(ApplyTemplate(document.Root));
        }

        public void Save(string outputFile)
        {
            // Called before Start, the document field is still null.
            document.Save(outputFile, SaveOptions.DisableFormatting);
        }

        public XmlChanger(string inputFile, string compareFile)
        {
            m_inputFileName = inputFile;

            m_compareMap = new Dictionary<string, List<KeyValuePair<string, string>>>();
            using StreamReader reader = new StreamReader(compareFile);
            // Expected layout: a component count, then for each component its name line, a
            // condition count line and that many "path type" lines; a repeated name makes
            // Dictionary.Add throw.
            int count = Convert.ToInt32(reader.ReadLine());
            for (int i = 0; i < count; ++i)
            {
                string componentName = reader.ReadLine(); //имя компонента

                var conditionsVector = new List<KeyValuePair<string, string>>(); //Вектор с условиями сравнения
                int conditionsCount = Convert.ToInt32(reader.ReadLine());
                for (int j = 0; j < conditionsCount; ++j)
                {
                    // A null separator array splits on any whitespace; token 0 is the path given
                    // to GetValue, token 1 the type given to Compare.
                    string[] results = reader.ReadLine().Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
                    conditionsVector.Add(new KeyValuePair<string, string>(results[0], results[1]));
                }
                m_compareMap.Add(componentName, conditionsVector);
            }
        }

        public XElement ApplyTemplate(XElement element)
        {
            XElement newElement;
            // Matching is by local name only, so the same name in any namespace selects the same
            // rules.
            if (m_compareMap.ContainsKey(element.Name.LocalName.ToString()))
            {
                //Все дочерние элементы попадают в вектор
                List<XElement> uberVector = new List<XElement>();
                // CompareElement takes its rules from m_conditionsVector, not a parameter, so that
                // field is assigned right before the sort.
                foreach (XElement el in element.Elements())
                {
                    uberVector.Add(el);

                }
                //Инициализируем вектор сравнения
                m_conditionsVector = m_compareMap[element.Name.LocalName.ToString()];

                //Сортируем вектор
                uberVector.Sort(CompareElement);

                newElement = new XElement(element.Name);
                foreach (XAttribute attribute in element.Attributes())
                {
                    newElement.Add(new XAttribute(attribute));
                }
                // Sorted children are attached unchanged, not passed through ApplyTemplate, so
                // nothing beneath them is sorted; this element's own text is not copied.
                foreach (XElement newchild in uberVector)
                {
                    newElement.Add(newchild);
                }

                return newElement;
            }

            // Unmatched elements keep their attributes, and each child element is rebuilt
            // recursively.
            newElement = new XElement(element.Name);
            foreach (XAttribute attribute in element.Attributes())
            {
                newElement.Add(new XAttribute(attribute));
            }
            bool hasAnyChildren = false;
            foreach (XElement child in element.Elements())
            {
                hasAnyChildren = true;
                newElement.Add(ApplyTemplate(child));
            }
            // Text is copied only for elements without child elements; text mixed with child
            // elements, and comments, are not copied.
            if ((!hasAnyChildren) && (element.Value != null) && (!string.IsNullOrEmpty(element.Value)))
                newElement.Value = element.Value;

            return newElement;
        }

        // Получить стоимость по полному имени data-item
        private string GetValue(XElement x, string valueName)
        { //По условию в xsd, текст элемента хранится в элементе который и содержит условия
            // Walks a slash-separated path from x: each segment names a child element, and a
            // segment starting with '@' ends the walk with that attribute's value, e.g.
            // "item/@id". A missing step or an empty segment, as in "a//b", yields "".
            XElement value = x;
            int start = 0;
            while (value != null)
            {
                // Re-read at every step, so each segment is looked up in the default namespace of
                // the element reached so far, in "{uri}" form.
                string name_space = value.GetDefaultNamespace().ToString();
                if (!string.IsNullOrEmpty(name_space))
                {
                    name_space = "{" + name_space + "}";
                }
                // After the last element segment start is past the end, so "a/b" returns b's text,
                // and an empty path returns x's own text.
                if (start >= valueName.Length)
                    return value.Value;
                
                int pos = valueName.IndexOf("/", start);
                if (pos == -1)
                    pos = valueName.Length;
                string finder = valueName.Substring(start, pos - start);

                start = pos + 1;

                if (string.IsNullOrEmpty(finder))
                    return "";
                //атрибут
                if (finder[0] == '@')
                {
                    finder = finder.Remove(0, 1);
                    if (value.Attribute(finder) != null)
                        return value.Attribute(finder).Value;
                    else
                        return "";
                }
                else value = value.Element(name_space + finder);

                if (value == null)
                    return "";
            }
            return "";
        }

        private string GetLongLong(string value)
        {
            // Keeps only digits, so "-12.5 kg" becomes "125"; sign and decimal point are ignored.
            int pos = 0;
            string explicitLongLong = "";
            while (pos < value.Length)
            {
                if (char.IsDigit(value[pos]))
                    explicitLongLong += value[pos].ToString();
                ++pos;
            }
            return explicitLongLong;
        }

        //сравнение длинных чисел по их символьной записи
        //x<y ret -1
        //x>y ret 1
        //x=y ret 0
        private int CompareLongLong(string first, string second)
        {
            // Leading zeros are dropped, so "007" is less than "50"; equal-length digit strings
            // then compare like numbers.
            first = first.TrimStart('0');
            second = second.TrimStart('0');
            // An all-zero value trims to "" and so sorts below any nonzero number.
            if (first.Length < second.Length)
                return -1; //first < second
            if (first.Length > second.Length)
                return 1; //first > second
            return String.Compare(first, second);
        }

        //1 - пустая строка
        //-1 - вторая строка пустая
        private int Compare(string first, string second, string type)
        {
            // An empty first value gives 1 even when both are empty, so elements lacking the value
            // sort after those that have it.
            if (string.IsNullOrEmpty(first))
                return 1;
            if (string.IsNullOrEmpty(second))
                return -1;

            if (type == "String")
            {
                return String.Compare(first, second);
            }
            else
            {
                // Any type other than "String" or "Number" falls back to a string comparison.
                if (type == "Number")
                    return CompareLongLong(GetLongLong(first), GetLongLong(second));
                else
                    return String.Compare(first, second);
            }
        }

        public int CompareElement(XElement x, XElement y)
        {
            var vectorFirst = new List<string>();
            var vectorSecond = new List<string>();

            // One value per condition for each element; an empty condition list leaves the loops
            // idle and the elements compare equal.
            for (int i = 0; i < m_conditionsVector.Count; ++i)
            {
                vectorFirst.Add(GetValue(x, m_conditionsVector[i].Key));
                vectorSecond.Add(GetValue(y, m_conditionsVector[i].Key));
            }
            //Если пусто, то берем из предыдущего
            for (int i = m_conditionsVector.Count - 2; i >= 0; --i)
            {
                // Runs downward from the second-to-last condition, so an empty value takes the
                // nearest non-empty later one: ["", "", "7"] becomes ["7", "7", "7"].
                if (string.IsNullOrEmpty(vectorFirst[i]))
                    vectorFirst[i] = vectorFirst[i + 1];
                if (string.IsNullOrEmpty(vectorSecond[i]))
                    vectorSecond[i] = vectorSecond[i + 1];
            }

            //сначала найдем не равное значение по первому параметрц сравнения
            int pos = 0;
            while (pos < m_conditionsVector.Count && vectorFirst[pos] == vectorSecond[pos])
                ++pos;

            if (pos == m_conditionsVector.Count)
                return 0; //равные значения

            // Earlier conditions are equal here; an element whose previous value equals its own
            // last value, as back-fill produces, goes first. Example: x ["", "3"] becomes ["3",
            // "3"] against y ["3", "4"]; pos is 1, x[0] equals x[1], so -1.
            if (pos > 0 && pos == m_conditionsVector.Count - 1) //последний параметр
            { // Если предыдущий элемент равен, но последний различен, то одно из них может быть "пустым, а второе нет
                if (vectorFirst[pos - 1] == vectorFirst[pos])
                    return -1;
                if (vectorSecond[pos - 1] == vectorSecond[pos])
                    return 1;
                                
            }
            // Otherwise the first differing value is compared by its condition's type.
            return Compare(vectorFirst[pos], vectorSecond[pos], m_conditionsVector[pos].Value);
        }
    }
}
