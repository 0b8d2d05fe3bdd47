namespace MelveVo.Plugin.Payments.Przelewy24Payment.Extentions;

using Microsoft.AspNetCore.Html;
using System;


public static class StringExtensions
{
    /// <summary>
    /// Converts a text with some EOLs and render it as IHtmlContent to the cshtml
    /// </summary>
    /// <param name="text"></param>
    /// <returns>IHtmlContent</returns>
    public static IHtmlContent ConvertToHtmlString(this string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return new HtmlString(string.Empty);

        text = text.Replace("\r\n", "<br />");

        return new HtmlString(text);
    }

    /// <summary>
    /// Fixes some UTF-u escaped chars in strings so to be OK in JavaScript
    /// </summary>
    /// <param name="text">The text to sanitize</param>
    /// <returns>Sanitized text</returns>
    public static string FixIllegalJavaScriptChars(this string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return text;

        // Line separator
        text = text.Replace("\u2028", "&#8232;");

        return text;
    }

}
