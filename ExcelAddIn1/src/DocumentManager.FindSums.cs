using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ExcelAddIn1
{
    public partial class DocumentManager
    {
        /// <summary>
        /// Looks for sums in each given document's OCR data (only in the options' document unless
        /// all documents are chosen), with the options' page filter and target value, off the UI
        /// thread. Documents are searched in the order given, and a document without sums still
        /// gets an (empty) entry.
        /// </summary>
        public async Task<FindSumsResults> FindSums(IEnumerable<DocumentEntry> documents, FindSumsOptions options)
        {
            var targets = (documents ?? Enumerable.Empty<DocumentEntry>())
                .Where(d => d != null && (options.AllDocuments || d.StableKey == options.DocumentKey)).Distinct().ToList();
            var finder = new FindSums();
            var results = new FindSumsResults();
            foreach (var document in targets)
            {
                var sums = await Task.Run(() => finder.FindAllSums(document, options)).ConfigureAwait(true);
                results.Add(new FindSumsDocumentResults { Document = document, Sums = sums });
            }

            return results;
        }
    }

    /// <summary>The outcome of one Find sums run: the sums found per document.</summary>
    public sealed class FindSumsResults : List<FindSumsDocumentResults>
    {
        public int TotalSums => this.Sum(d => d?.Sums?.Count ?? 0);

        public bool HasResults => TotalSums > 0;
    }
}
