namespace ExcelAddIn1
{
    /// <summary>
    /// The add-in's shared entry points: the running ThisAddIn (set in ThisAddIn.Initialize), the
    /// VSTO application factory (set in the ThisAddIn constructor) and the ribbon collection built
    /// from that factory. ExcelAgentRuntimeBridge finds ThisAddIn here by reflection.
    /// </summary>
    internal static partial class Globals
    {
        private static ThisAddIn _ThisAddIn;
        private static Microsoft.Office.Tools.Excel.ApplicationFactory _factory;
        private static ThisRibbonCollection _ThisRibbonCollection;

        internal static ThisAddIn ThisAddIn
        {
            get { return _ThisAddIn; }
            set { _ThisAddIn = value; }
        }

        internal static Microsoft.Office.Tools.Excel.ApplicationFactory Factory
        {
            get { return _factory; }
            set
            {
                // A new factory belongs to a new add-in instance, so its ribbons are built afresh.
                if (!ReferenceEquals(_factory, value))
                    _ThisRibbonCollection = null;
                _factory = value;
            }
        }

        /// <summary>Null until the factory is set.</summary>
        internal static ThisRibbonCollection Ribbons
        {
            get
            {
                if (_ThisRibbonCollection == null && _factory != null)
                    _ThisRibbonCollection = new ThisRibbonCollection(_factory.GetRibbonFactory());
                return _ThisRibbonCollection;
            }
        }
    }
}
