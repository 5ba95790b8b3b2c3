/*
 * Holds immutable event-argument types, each carrying one value (a selected index, search text, a
 * page number or a snip auto-move direction) from the code raising an event to its handlers; the
 * constructor sets that value once behind a get-only property.
 */
using System;

namespace ExcelAddIn1
{
    public class DocumentChangedEventArgs : EventArgs
    {
        public int SelectedIndex { get; }
        public DocumentChangedEventArgs(int selectedIndex)
        {
            SelectedIndex = selectedIndex; 
        }
    }

    public class SearchTextChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Stored as passed, with no null or empty check.
        /// </summary>
        public string SearchText { get; }
        public SearchTextChangedEventArgs(string searchText)
        {
            this.SearchText = searchText;
        }
    }

    public class PageRequestedEventArgs : EventArgs
    {
        public int PageNumber { get; }

        public PageRequestedEventArgs(int pageNumber)
        {
            PageNumber = pageNumber;
        }
    }

    public class SnipAutoMoveDirectionChangedEventArgs : System.EventArgs
    {
        public SnipAutoMoveDirectionChangedEventArgs(SnipAutoMoveDirection direction)
        {
            Direction = direction;
        }

        public SnipAutoMoveDirection Direction { get; }
    }

}
