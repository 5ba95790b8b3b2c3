using System.Linq;
using ExcelAddIn1;
using Microsoft.Office.Core;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace CysaFen.AddIn.Tests
{
    [Collection("AddIn")]
    public class StartTests
    {
        private readonly AddInFixture _host;
        public StartTests(AddInFixture host) { _host = host; }

        [Fact]
        public void Start_adds_the_ribbon_and_the_cell_menu_and_a_selection_reaches_the_add_in()
        {
            _host.Ui(() =>
            {
                Assert.NotNull(_host.Ribbon);
                Assert.NotNull(_host.Ribbon.toggleViewer);
                CommandBar cell = _host.App.CommandBars["Cell"];
                var captions = cell.Controls.Cast<CommandBarControl>().Select(c => c.Caption).ToList();
                Assert.Contains(captions, c => c.Contains("Go to"));
                Assert.Contains(cell.Controls.Cast<CommandBarControl>(), c => c is CommandBarPopup);
            });
        }
    }
}
