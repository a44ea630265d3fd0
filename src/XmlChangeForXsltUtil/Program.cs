/*
 * Command-line entry point that picks an operation from the first argument and returns its result
 * as the process exit code. Each mode checks its argument count and that the needed arguments are
 * non-empty, throwing XsltOperationException with a matching code. Main catches every exception,
 * prints its message and the inner one, and returns the exception's code or -1. Modes build the
 * walker they need, test CanProcess, run it and save, logging elapsed times.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Xsl;

namespace XmlChangeForXsltUtil
{
    internal class Program
    {
		/// <summary>
		/// Входной файл для обработки
		/// <arg=0>Режим обработки</arg>
		/// SortNodes - режим сортировки
		/// <arg=1>Имя входного файла</arg>
		/// <arg=2>Имя выходного файла</arg>
		/// <arg=3>Имя файла сравнения</arg>
		/// FillNodes - режим наполнения
		/// <arg=1>Имя входного файла</arg>
		/// <arg=2>Имя выходного файла</arg>
		/// <arg=3>Папка с файлами шаблонами</arg>
		/// FindInfo - поиск информации в файле
		/// <arg=1>Имя входного файла</arg>
		/// <arg=2>Папка с файлами шаблонами</arg>
		/// KeepNodes - оставить только выбранные узлы
		/// <arg=1>Имя входного файла</arg>
		/// <arg=2>Имя выходного файла</arg>
		/// <arg=3>Папка с файлами шаблонами</arg>
		/// <arg=4>Файл с узлами для дальнейшей обработки</arg>
		/// SplitXml - разбить xml по маске
		/// <arg=1>Имя входного файла</arg>
		/// <arg=2>Имя выходного файла</arg>
		/// <arg=3>Папка с файлами шаблонами</arg>
		/// <arg=4>xml папка, куда складывать файлы</arg>
		/// <arg=5>xslt, который необходимо применить к каждому итоговому xml файлу</arg>
		/// Transform - трансформировать с помощью xlst
		/// <arg=1>Имя входного файла</arg>
		/// <arg=2>Имя выходного файла</arg>
        /// <arg=3>Имя входного xslt файла</arg>
		/// RemoveWhiteSpaces - удалить пробелы в тегах
		/// <arg=1>Имя входного файла</arg>
		/// <arg=2>Имя выходного файла</arg>
        /// </summary>
		private static int Main(string[] args)
		{
			try
			{
			    if (args.Length == 0 || string.IsNullOrEmpty(args[0]))
			        throw new XsltOperationException("Не заданы входные параметры", EResCode.AbsentParams);

			    // Mode names carry a leading backslash, such as \SortNodes, and are matched
			    // case-sensitively.
			    switch (args[0])
				{
					case "\\SortNodes":
						return SortNodes(args);
					case "\\FillNodes":
						return FillNodes(args);
					case "\\FindInfo":
						return FindInfo(args);
					case "\\KeepNodes":
						return KeepNodes(args);
					case "\\SplitXml":
						return SplitXml(args);
                    case "\\Transform":
                        return TransformXslt(args);
                    case "\\RemoveWhiteSpaces":
                        return RemoveWhiteSpaces(args);
                    default:
                        throw new XsltOperationException("Неизвестный параметр - " + args[0], EResCode.UnknownParams);
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
                if (e.InnerException != null)
                    Console.WriteLine(e.InnerException.Message);
                // Only XsltOperationException carries a code; any other failure, such as
                // unreadable XML, exits with -1.
                if (e is XsltOperationException)
                    return ((XsltOperationException)e).GetResCode();
				return -1;
			}
		}

		private static int SortNodes(string[] args)
		{
            if (args.Length != 4)
                throw new XsltOperationException("Не заданы параметры сортировки", EResCode.InvalidCountParams);
			if (string.IsNullOrEmpty(args[1]))
                throw new XsltOperationException("Не задано имя входного файла", EResCode.InvalidParams1);
			if (string.IsNullOrEmpty(args[2]))
                throw new XsltOperationException("Не задано имя выходного файла", EResCode.InvalidParams2);
			if (string.IsNullOrEmpty(args[3]))
                throw new XsltOperationException("Не задано имя файла сравнения", EResCode.InvalidParams3);

			// The input file and the comparison file go to XmlChanger; the output path is used
			// only when saving.
			XmlChanger xmlChanger = new XmlChanger(args[1], args[3]);
			xmlChanger.Start();
			xmlChanger.Save(args[2]);
			return 0;
		}

        private static int RemoveWhiteSpaces(string[] args)
        {
            if (args.Length != 3)
                throw new XsltOperationException("Не заданы параметры наполнения", EResCode.InvalidCountParams);
            if (string.IsNullOrEmpty(args[1]))
                throw new XsltOperationException("Не задано имя входного файла", EResCode.InvalidParams1);
            if (string.IsNullOrEmpty(args[2]))
                throw new XsltOperationException("Не задано имя выходного файла", EResCode.InvalidParams2);

			try
			{
				// XDocument.Load drops whitespace-only text between elements by default, and
				// saving without formatting adds none, so the copy loses that whitespace.
				XDocument doc = XDocument.Load(args[1]);
				doc.Save(args[2], SaveOptions.DisableFormatting);
			}
			catch (Exception)
			{
				// Load or save failures return -99 here instead of reaching Main's handler, so no
				// message is printed.
				return -99;
			}
			return 0;
		}
		
        private static int TransformXslt(string[] args)
        {
            if (args.Length != 4)
                throw new XsltOperationException("Не заданы параметры наполнения", EResCode.InvalidCountParams);
            if (string.IsNullOrEmpty(args[1]))
                throw new XsltOperationException("Не задано имя входного файла", EResCode.InvalidParams1);
            if (string.IsNullOrEmpty(args[2]))
                throw new XsltOperationException("Не задано имя выходного файла", EResCode.InvalidParams2);
            if (string.IsNullOrEmpty(args[3]))
                throw new XsltOperationException("Не задано имя xsl файла", EResCode.InvalidParams3);
            TimeLogger logger = new TimeLogger();
            XslCompiledTransform transformer = new XslCompiledTransform();
            XmlReaderSettings readerSettings = new XmlReaderSettings();
            // DTDs in the stylesheet are parsed instead of rejected.
            readerSettings.DtdProcessing = DtdProcessing.Parse;
            using (XmlReader read = XmlReader.Create(args[3], readerSettings))
            {
                // XsltSettings(true, true) enables the document() function and embedded script,
                // and XmlUrlResolver resolves xsl:include, xsl:import and document() targets.
                transformer.Load(read, new XsltSettings(true, true), new XmlUrlResolver());
                // Reads the input by path and writes the result to the output path.
                transformer.Transform(args[1], args[2]);
            }
            logger.ShowInfo("xsl transform res");
            return 0;
        }

		private static int SplitXml(string[] args)
		{
            // The sixth argument, the stylesheet applied to each split file, is optional.
            if (args.Length != 5 && args.Length != 6)
                throw new XsltOperationException("Не заданы параметры наполнения", EResCode.InvalidCountParams);
            if (string.IsNullOrEmpty(args[1]))
                throw new XsltOperationException("Не задано имя входного файла", EResCode.InvalidParams1);
            if (string.IsNullOrEmpty(args[2]))
                throw new XsltOperationException("Не задано имя выходного файла", EResCode.InvalidParams2);
            if (string.IsNullOrEmpty(args[3]))
                throw new XsltOperationException("Не задана папка с файлами", EResCode.InvalidParams3);
            if (string.IsNullOrEmpty(args[4]))
                throw new XsltOperationException("Не задана папка с файлами для xml", EResCode.InvalidParams4);

            // An absent or empty sixth argument means split files are saved without
            // transformation.
            var xsltPath = (args.Length < 6 || string.IsNullOrEmpty(args[5])) ? string.Empty : args[5];

            TimeLogger logger = new TimeLogger();
			XmlSplitter xmlSplitter = new XmlSplitter(args[3], args[4], xsltPath);
			logger.ShowInfo("split data");
			// With no fill descriptions nothing is split or saved, and the exit code is still 0.
			if (xmlSplitter.CanProcess())
			{
				logger.Reset();
				xmlSplitter.SplitInfo(args[1]);
				logger.ShowInfo("fill data");
				xmlSplitter.Save(args[2]);
				logger.ShowInfo("save");
			}
			return 0;
		}

		private static int FindInfo(string[] args)
		{
            if (args.Length != 3)
                throw new XsltOperationException("Не заданы параметры наполнения", EResCode.InvalidCountParams);
            if (string.IsNullOrEmpty(args[1]))
                throw new XsltOperationException("Не задано имя входного файла", EResCode.InvalidParams1);
            if (string.IsNullOrEmpty(args[2]))
                throw new XsltOperationException("Не задана папка с файлами", EResCode.InvalidParams2);

			NodeFiller nodeFiller = new NodeFiller(args[2]);
			if (nodeFiller.CanProcess())
			{
				// Returns 0 when any element of the input yields fill data, and -99 when none does
				// or there are no descriptions.
				if (nodeFiller.IsPresentInfo(args[1]))
					return 0;
			}
			return -99;
		}

		private static int FillNodes(string[] args)
		{
            if (args.Length != 4)
                throw new XsltOperationException("Не заданы параметры наполнения", EResCode.InvalidCountParams);
            if (string.IsNullOrEmpty(args[1]))
                throw new XsltOperationException("Не задано имя входного файла", EResCode.InvalidParams1);
            if (string.IsNullOrEmpty(args[2]))
                throw new XsltOperationException("Не задано имя выходного файла", EResCode.InvalidParams2);
            if (string.IsNullOrEmpty(args[3]))
                throw new XsltOperationException("Не задана папка с файлами", EResCode.InvalidParams3);

			TimeLogger logger = new TimeLogger();
			NodeFiller nodeFiller = new NodeFiller(args[3]);
			logger.ShowInfo("parce format");
			if (nodeFiller.CanProcess())
			{
				// Restarted so the fill and save times exclude parsing; ShowInfo does not restart,
				// so the save figure includes the fill time.
				logger.Reset();
				nodeFiller.FillInfo(args[1]);
				logger.ShowInfo("fill data");
				nodeFiller.Save(args[2]);
				logger.ShowInfo("save");
				// The exit code is the largest number of values one description can add, so 0
				// comes back both for a zero count and for having no descriptions.
				return nodeFiller.GetMaxElemCount();
			}
			return 0;
		}

		private static int KeepNodes(string[] args)
		{
            if (args.Length != 5)
                throw new XsltOperationException("Не заданы параметры наполнения", EResCode.InvalidCountParams);
            if (string.IsNullOrEmpty(args[1]))
                throw new XsltOperationException("Не задано имя входного файла", EResCode.InvalidParams1);
            if (string.IsNullOrEmpty(args[2]))
                throw new XsltOperationException("Не задано имя выходного файла", EResCode.InvalidParams2);

            if (string.IsNullOrEmpty(args[3]))
                throw new XsltOperationException("Не задана папка с файлами", EResCode.InvalidParams3);
            if (string.IsNullOrEmpty(args[4]))
                throw new XsltOperationException("Не задано имя файла с данными, которые нужно оставить в исходном файле", EResCode.InvalidParams4);

			TimeLogger logger = new TimeLogger();
			NodeKeeper nodeKeeper = new NodeKeeper(args[3]);
			logger.ShowInfo("parce format");
			if (nodeKeeper.CanProcess())
			{
				logger.Reset();
				// The fourth argument is the positions file read by ParseKeepNodeFile.
				nodeKeeper.KeepInfo(args[1], args[4]);
				logger.ShowInfo("fill data");
				nodeKeeper.Save(args[2]);
				logger.ShowInfo("save");
			}
			return 0;
		}
	}
}
