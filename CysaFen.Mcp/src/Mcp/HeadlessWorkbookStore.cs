using System.Text;
using System.Xml;
using System.Xml.Linq;
using DocumentFormat.OpenXml.CustomXmlDataProperties;
using DocumentFormat.OpenXml.Packaging;
using CysaFen.Core;

namespace CysaFen.Mcp;

/// <summary>
/// Reads and writes the CysaFen state of a closed .xlsx/.xlsm. The state is the Custom XML part
/// whose root is in the v2 namespace, the part the add-in keeps through Excel's CustomXMLParts. A
/// workbook without that part reads as an empty state.
/// </summary>
public sealed class HeadlessWorkbookStore
{
    public T Read<T>(string? path, Func<CysaFenWorkbookState, T> read)
    {
        using var document = SpreadsheetDocument.Open(RequireWorkbook(path), false);
        return read(LoadState(document.WorkbookPart, out _));
    }

    public HeadlessMutationResult Mutate(string? path, Action<CysaFenWorkbookState> mutate)
        => MutatePackage(path, (_, state) => mutate(state));

    /// <summary>
    /// The change is made on a copy beside the workbook, which replaces the workbook only after the
    /// action and the save succeed, so a failed change leaves the workbook as it was. When the
    /// workbook cannot be replaced, for example while another program holds it, the saved copy is
    /// kept and reported as the recovery copy.
    /// </summary>
    public HeadlessMutationResult MutatePackage(string? path, Action<SpreadsheetDocument, CysaFenWorkbookState> mutate)
    {
        var fullPath = RequireWorkbook(path);
        var copy = Path.Combine(Path.GetDirectoryName(fullPath)!,
            $"{Path.GetFileNameWithoutExtension(fullPath)}.cysafen-{Guid.NewGuid():N}{Path.GetExtension(fullPath)}");
        File.Copy(fullPath, copy);
        var keepCopy = false;
        try
        {
            using (var document = SpreadsheetDocument.Open(copy, true))
            {
                var workbookPart = document.WorkbookPart ?? throw new InvalidDataException("Workbook has no workbook part.");
                var state = LoadState(workbookPart, out var part);
                mutate(document, state);
                SaveState(workbookPart, part, state);
            }
            try
            {
                File.Move(copy, fullPath, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                keepCopy = true;
                return new HeadlessMutationResult { WorkbookPath = fullPath, RecoveryCopyPath = copy, Saved = false };
            }
            return new HeadlessMutationResult { WorkbookPath = fullPath, Saved = true };
        }
        finally
        {
            if (!keepCopy && File.Exists(copy)) File.Delete(copy);
        }
    }

    private static string RequireWorkbook(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("A workbook path is required.", nameof(path));
        var fullPath = Path.GetFullPath(path);
        return File.Exists(fullPath) ? fullPath : throw new FileNotFoundException("The workbook does not exist.", fullPath);
    }

    /// <summary>
    /// Like the add-in, the most recently updated part wins when several exist; the others are left
    /// untouched.
    /// </summary>
    private static CysaFenWorkbookState LoadState(WorkbookPart? workbookPart, out CustomXmlPart? statePart)
    {
        statePart = null;
        string? stateXml = null;
        string? newest = null;
        foreach (var part in workbookPart?.CustomXmlParts ?? [])
        {
            using var reader = new StreamReader(part.GetStream(FileMode.Open, FileAccess.Read));
            var xml = reader.ReadToEnd();
            XElement root;
            try { root = XElement.Parse(xml); }
            catch (XmlException) { continue; }
            if (root.Name.NamespaceName != CysaFenWorkbookState.XmlNamespace) continue;
            var updated = (string?)root.Attribute("updatedUtc") ?? string.Empty;
            if (statePart is not null && string.CompareOrdinal(updated, newest) <= 0) continue;
            (statePart, stateXml, newest) = (part, xml, updated);
        }
        return stateXml is null ? CysaFenWorkbookState.CreateEmpty() : CysaFenWorkbookState.Parse(stateXml);
    }

    private static void SaveState(WorkbookPart workbookPart, CustomXmlPart? part, CysaFenWorkbookState state)
    {
        var xml = state.ToXml();
        if (part is null)
        {
            // Excel lists each Custom XML part with a properties part naming its id and namespace.
            part = workbookPart.AddCustomXmlPart(CustomXmlPartType.CustomXml);
            var properties = part.AddNewPart<CustomXmlPropertiesPart>();
            properties.DataStoreItem = new DataStoreItem(new SchemaReferences(new SchemaReference { Uri = CysaFenWorkbookState.XmlNamespace }))
            {
                ItemId = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}"
            };
        }
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(xml));
        part.FeedData(stream);
    }
}
