/*
 * Maps the export keys BB, CSV, JSON, XML, HTML and IGNITION to the strategy instances given to
 * the constructor. The same instance of each then serves every export request.
 */
using System.Diagnostics.CodeAnalysis;

namespace OBVERA.LocalTools.DataGridExport;

public class DataGridExportStrategyFactory
{
    private readonly Dictionary<string, ExportStrategy> _strategies;

    public DataGridExportStrategyFactory(
        BbCodeDataGridExport bbCodeGridExport,
        CsvDataGridExporter csvExport,
        JsonDataGridExport jsonExport,
        XmlDataGridExport xmlExport,
        HtmlDataGridExport htmlExport,
        IgnitionObveraExport ignitionObveraExport)
    {
        _strategies = new Dictionary<string, ExportStrategy>
        {
            ["BB"] = bbCodeGridExport,
            ["CSV"] = csvExport,
            ["JSON"] = jsonExport,
            ["XML"] = xmlExport,
            ["HTML"] = htmlExport,
            ["IGNITION"] = ignitionObveraExport
        };
    }

    /// <summary>
    /// The dictionary uses the default case-sensitive comparer, so "csv" is not found and throws
    /// NotSupportedException.
    /// </summary>
    public ExportStrategy GetStrategy(string type)
    {
        if (_strategies.TryGetValue(type, out var strategy))
        {
            return strategy;
        }

        throw new NotSupportedException($"Export type '{type}' is not supported.");
    }
}
