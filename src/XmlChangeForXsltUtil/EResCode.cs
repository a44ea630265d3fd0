namespace XmlChangeForXsltUtil
{
    /// <summary>
    /// Result codes are negative, from -100 to -93, so they cannot be confused with zero or
    /// positive results.
    /// </summary>
    enum EResCode : int
    {
        AbsentParams = -100,
        // Используется в случае, если при обработке исключительной ситуации возникают новые
        // исключения.
        ReturnException = -99,
        UnknownParams = -98,
        // Количество введенных параметров отличается от требуемого для выполнения действия.
        InvalidCountParams = -97,
        InvalidParams1 = -96,
        InvalidParams2 = -95,
        InvalidParams3 = -94,
        InvalidParams4 = -93
    }
}
