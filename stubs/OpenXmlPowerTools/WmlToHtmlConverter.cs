// Stands in for Codeuctivity.OpenXmlPowerTools' WmlToHtmlConverter (package not served): the one member 007 calls,
// written from what 007's DocxHtmlConverter feeds it and reads back. The body is converted by HtmlWriter.
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;

namespace Codeuctivity.OpenXmlPowerTools.OpenXMLWordprocessingMLToHtmlConverter;

/// <summary>Converts the body of a Word document into an XHTML page (html, head with title and CSS, body).</summary>
public static class WmlToHtmlConverter
{
    private const string GeneralCss = "span{white-space:pre-wrap}p{margin:0}table{border-collapse:collapse}td{vertical-align:top;box-sizing:border-box}";
    private const string AdditionalCss = "body{margin:1cm auto;max-width:20cm;padding:0}";

    public static XElement ConvertToHtml(WordprocessingDocument wordDoc, WmlToHtmlConverterSettings htmlConverterSettings)
    {
        var x = HtmlWriter.X;
        var body = new XElement(x + "body");
        if (wordDoc.MainDocumentPart is { Document.Body: { } content } main)
            body.Add(new HtmlWriter(main).Blocks(content));
        // Read as HTML, <span /> would open an element: empty elements other than img and br get a closing tag.
        foreach (var empty in body.Descendants().Where(e => e.IsEmpty && e.Name.LocalName is not ("img" or "br")).ToList())
            empty.Value = string.Empty;
        return new XElement(x + "html",
            new XElement(x + "head",
                new XElement(x + "title", htmlConverterSettings.PageTitle),
                new XElement(x + "style", GeneralCss + AdditionalCss)),
            body);
    }
}
