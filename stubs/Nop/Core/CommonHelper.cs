// Stand-in for nopCommerce: Nop.Core.CommonHelper (the helpers the plugin calls).
using System.Text.RegularExpressions;

namespace Nop.Core;

public partial class CommonHelper
{
    private const string EMAIL_EXPRESSION = @"^(?:[\w\!\#\$\%\&\'\*\+\-\/\=\?\^\`\{\|\}\~]+\.)*[\w\!\#\$\%\&\'\*\+\-\/\=\?\^\`\{\|\}\~]+@(?:(?:(?:[a-zA-Z0-9](?:[a-zA-Z0-9\-](?!\.)){0,61}[a-zA-Z0-9]?\.)+[a-zA-Z0-9](?:[a-zA-Z0-9\-](?!$)){0,61}[a-zA-Z0-9]?)|(?:\[(?:(?:[01]?\d{1,2}|2[0-4]\d|25[0-5])\.){3}(?:[01]?\d{1,2}|2[0-4]\d|25[0-5])\]))$";

    private static readonly Regex _emailRegex = new(EMAIL_EXPRESSION, RegexOptions.IgnoreCase);

    /// <summary>Verifies that a string is in valid e-mail format.</summary>
    public static bool IsValidEmail(string email)
    {
        if (string.IsNullOrEmpty(email))
            return false;

        email = email.Trim();

        return _emailRegex.IsMatch(email);
    }
}
