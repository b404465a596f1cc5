// Stands in for Codeuctivity.OpenXmlPowerTools' WmlToHtmlConverterSettings (package not served):
// only the constructor that 007 calls; the other settings keep their upstream defaults in WmlToHtmlConverter.
namespace Codeuctivity.OpenXmlPowerTools.OpenXMLWordprocessingMLToHtmlConverter;

/// <summary>Settings of the conversion: the title of the HTML page.</summary>
public sealed class WmlToHtmlConverterSettings(string pageTitle)
{
    public string PageTitle { get; } = pageTitle;
}
