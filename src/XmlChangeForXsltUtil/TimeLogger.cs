namespace XmlChangeForXsltUtil
{
    class TimeLogger
    {
        public TimeLogger()
        {
            Reset();
        }

        /// <summary>
        /// Left empty, so timing calls do nothing.
        /// </summary>
        public void Reset()
        {
        }

        public void ShowInfo(string str)
        {
        }
    }
}
