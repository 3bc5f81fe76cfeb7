/*
 * String helpers for views: CRLF breaks become HTML breaks, and single quotes are
 * backslash-escaped for JavaScript strings.
 */
using Microsoft.AspNetCore.Html;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Extentions;

public static class StringExtensions
{
    public static IHtmlContent ConvertToHtmlString(this string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return new HtmlString(string.Empty);
        // Only \r\n pairs are replaced, so a lone \n stays unchanged.
        text = text.Replace("\r\n", "<br />");
        return new HtmlString(text);
    }
    public static string FixIllegalJavaScriptChars(this string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return text;
        text = text.Replace("'", "\\'");
        return text;
    }
}
