using System.Globalization;
using System.Text;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers
{
    public static class PostFinanceAmountHelper
    {
        // Currency zero-decimal ISO codes commonly met.
        private static readonly string[] ZeroDecimalCurrencies = new string[]
        {
        "BIF","CLP","DJF","GNF","ISK","JPY","KMF","KRW","PYG",
        "RWF","UGX","VND","VUV","XAF","XOF","XPF"
        };

        // Currency three-decimal ISO codes commonly met.
        private static readonly string[] ThreeDecimalCurrencies = new string[]
        {
        "BHD","IQD","JOD","KWD","LYD","OMR","TND"
        };

        public static int GetDecimals(string currencyCode)
        {
            var cc = (currencyCode ?? "").Trim().ToUpperInvariant();
            if (ZeroDecimalCurrencies.Contains(cc)) return 0;
            if (ThreeDecimalCurrencies.Contains(cc)) return 3;
            return 2;
        }

        public static decimal SmallestUnit(string currencyCode)
        {
            decimal step = 1m;
            int dec = GetDecimals(currencyCode);
            for (int i = 0; i < dec; i++) step /= 10m;
            return step;
        }

        public static decimal Round(decimal amount, string currencyCode)
        {
            int dec = GetDecimals(currencyCode);
            return Math.Round(amount, dec, MidpointRounding.AwayFromZero);
        }

        public static decimal RoundDown(decimal amount, string currencyCode)
        {
            int dec = GetDecimals(currencyCode);
            return Math.Round(amount, dec, MidpointRounding.ToZero);
        }

        public static string Format(decimal amount, string currencyCode)
        {
            int dec = GetDecimals(currencyCode);
            return (Round(amount, currencyCode).ToString("F" + dec, CultureInfo.InvariantCulture) + " " + (currencyCode ?? "").Trim().ToUpperInvariant()).Trim();
        }

        public static bool AreEqual(decimal a, decimal b, string currencyCode)
        {
            decimal step = SmallestUnit(currencyCode);
            return Math.Abs(a - b) < step / 2m;
        }

        public static string ToInvariant(decimal value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        public static decimal? ParseInvariant(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            return decimal.TryParse(value.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var d)
                ? d : null;
        }

        /// <summary>
        /// Ограничивает строку ASCII-знаками и обрезает её до заданной длины
        /// Использовать для всех полей PostFinance LineItem attributes т.к API не
        /// поддерживает кириллицу и спец-символы в этих полях и жестко обрезал бы строки
        /// API Reference v4: https://checkout.postfinance.ch/doc/index.html
        /// </summary>
        /// <param name="value">исходная строка (может содержать кириллицу, HTML, спецсимволы)</param>
        /// <param name="maxLength">максимальная длина по API</param>
        public static string SanitizeAscii(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value)) return value;

            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (c == '\t' || (c >= ' ' && c <= '~'))
                    sb.Append(c);
                else
                    sb.Append('?');
            }

            return Truncate(sb.ToString(), maxLength);
        }

        /// <summary>
        /// Простая обрезка по длине
        /// </summary>
        /// <param name="value">исходная строка</param>
        /// <param name="maxLength">максимальная длина</param>
        public static string Truncate(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value)) return value;
            value = value.Trim();
            return value.Length <= maxLength ? value : value.Substring(0, maxLength).Trim();
        }
    }
}
