/*
 * Facade that forwards workbook state load, save and presence checks to a CysaFenWorkbookXmlStore.
 * The parameterless constructor creates its own store, and a null store is rejected.
 */
using Microsoft.Office.Interop.Excel;

namespace ExcelAddIn1
{
    public sealed class WorkBookStateStore
    {
        private readonly CysaFenWorkbookXmlStore _xmlStore;

        public WorkBookStateStore()
            : this(new CysaFenWorkbookXmlStore())
        {
        }

        public WorkBookStateStore(CysaFenWorkbookXmlStore xmlStore)
        {
            _xmlStore = xmlStore ?? throw new System.ArgumentNullException("xmlStore");
        }

        public CysaFenWorkbookState LoadState(Workbook workbook)
        {
            return _xmlStore.Load(workbook);
        }

        public bool SaveState(Workbook workbook, CysaFenWorkbookState state)
        {
            return _xmlStore.Save(workbook, state);
        }

        public bool HasXmlState(Workbook workbook)
        {
            return _xmlStore.HasCysaFenXml(workbook);
        }

        public void ClearState(Workbook workbook)
        {
            // Clears by saving a newly constructed state. SaveState's bool result is discarded, so
            // a refused save goes unreported.
            SaveState(workbook, new CysaFenWorkbookState());
        }
    }
}
