/*
 * Checks whether an XML string parses as core workbook state. Any exception thrown by the parser
 * becomes a false result, with the exception message as the error.
 */
using System;

namespace ExcelAddIn1
{
    internal static class CysaFenCoreBridge
    {
        public static bool TryValidateCanonicalXml(string xml, out string error)
        {
            error = null;
            try
            {
                CysaFen.Core.CysaFenWorkbookState.Parse(xml);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }
}
