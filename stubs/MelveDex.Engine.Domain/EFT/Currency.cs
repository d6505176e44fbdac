// Replacement for the checkout engine's contract library: ISO 4217 currencies, letters as names
// and numbers as values; XXX (999) is "no currency".
using System;

namespace MelveDex.Engine.Domain.EFT
{
    public enum CurrencyCode
    {
        ARS = 32, AUD = 36, BGN = 975, BRL = 986, CAD = 124, CHF = 756, CLP = 152, CNY = 156,
        COP = 170, CZK = 203, DKK = 208, EGP = 818, EUR = 978, GBP = 826, HKD = 344, HUF = 348,
        IDR = 360, ILS = 376, INR = 356, ISK = 352, JPY = 392, KRW = 410, MXN = 484, MYR = 458,
        NOK = 578, NZD = 554, PHP = 608, PLN = 985, RON = 946, SAR = 682, SEK = 752, SGD = 702,
        THB = 764, TRY = 949, UAH = 980, USD = 840, VND = 704, ZAR = 710, AED = 784, XXX = 999
    }

    public class CurrencyCodeService
    {
        public static CurrencyCodeService Instance { get; } = new CurrencyCodeService();

        /// <summary>
        /// The currency of the given ISO letters; letters it does not know give XXX.
        /// </summary>
        public CurrencyCode GetCurrencyCode(string letters)
        {
            if (letters != null && letters.Length == 3 && Enum.TryParse(letters, true, out CurrencyCode code) && Enum.IsDefined(code))
                return code;
            return CurrencyCode.XXX;
        }
    }
}
