namespace DataSetLoading
{
    /// <summary>
    /// MIRA_LBV and MONOLITH_CFG_CLASSIC are not set by these readers.
    /// </summary>
    public enum DataSetType { MIRA_LBV, MIRALITE_MLC, MONOLITH_CFG_CLASSIC, MONOLITH_CFG_ADVANCED, INTROVISOR_SGR };  //типы исходных файлов
    public enum LoadingErrorEnum { OK, FileNotFound, NoReport, Unknown };   //ошибки, которые могут возникнуть при считывании файла
}
