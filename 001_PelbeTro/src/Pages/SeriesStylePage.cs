/*
 * Page bound to one dataset, whose id is fixed at construction and read-only.
 */
using Microsoft.Maui.Controls;

namespace PelbeTro.Pages;

/// <summary>序列样式编辑页。</summary>
public class SeriesStylePage : Page
{
    public string DatasetId { get; }

    public SeriesStylePage(string datasetId)
    {
        DatasetId = datasetId;
    }
}
