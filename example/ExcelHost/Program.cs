// The host's part, as Excel does it: creates the Excel stand-in, opens the workbook named on the
// command line (or a new one), loads the CysaFen add-in with its ribbon, shows the host window and,
// once the window has closed the workbooks, unloads the add-in.
using System;
using ExcelAddIn1;
using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Excel;
using Excel = Microsoft.Office.Interop.Excel;

public static class ExcelHostProgram
{
    [STAThread]
    public static void Main(string[] args)
    {
        var app = new Excel.Application();
        if (args.Length > 0)
            app.Workbooks.Open(args[0]);
        else
            app.Workbooks.Add();
        ThisAddIn addIn = LoadAddIn(app);
        // As Office does, an add-in callback that throws leaves the host running.
        System.Windows.Forms.Application.ThreadException += (s, e) => Console.Error.WriteLine(e.Exception);
        try
        {
            System.Windows.Forms.Application.Run(new Excel.HostWindow(addIn));
        }
        finally
        {
            AddInBase.Stop(addIn);
        }
    }

    /// <summary>Loads the add-in as Excel does: ThisAddIn through the VSTO application factory,
    /// then its ribbon (made from the factory the add-in's constructor hands on), then startup.</summary>
    public static ThisAddIn LoadAddIn(Excel.Application app)
    {
        var addIn = new ThisAddIn(new ApplicationFactory(app), null);
        AddInBase.Start(addIn, new Ribbon1());
        return addIn;
    }
}
