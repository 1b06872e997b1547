namespace LabWebPortalCore.Managers
{
    public static class ExcelHelper
    {
        /// <summary>
        /// The sheet's line (1-based) of the first data row: line 1 holds the field names the
        /// columns are read by, line 2 their captions.
        /// </summary>
        public static int FirstDataRowNumber => 3;
    }
}
