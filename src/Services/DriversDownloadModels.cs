/*
 * Immutable records carry driver search results, paged result lists, driver details with specs and
 * download options, and resolved download links. Only DrvDirectLink has logic, deriving a file
 * name from its URL.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PrinterToolbox.Services;

internal sealed record DrvSearchResult(string Name, string Url, string Size, string Date, string Hits, string Category);

internal sealed record DrvSearchPage(int Page, int TotalPages, int TotalCount, IReadOnlyList<DrvSearchResult> Items);

internal sealed record DrvDownloadOption(string Label, string FileName, string PageUrl);

internal sealed record DrvDriverDetail(
    string Name,
    string Url,
    string Category,
    IReadOnlyList<KeyValuePair<string, string>> Specs,
    string HardwareIds,
    IReadOnlyList<DrvDownloadOption> Downloads,
    string Size,
    string Language,
    string Company,
    string DownloadCount);

internal sealed record DrvDirectLink(string Label, string Url, bool IsDirect)
{
    public string FileName
    {
        get
        {
            try
            {
                var name = Path.GetFileName(new Uri(Url, UriKind.Absolute).AbsolutePath);
                return string.IsNullOrWhiteSpace(name) ? Label : name;
            }
            catch
            {
                // A relative or malformed Url makes the Uri constructor throw, so Label is used
                // instead.
                return Label;
            }
        }
    }
}
