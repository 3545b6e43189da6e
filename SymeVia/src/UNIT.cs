/*
 * Describes how to show a measured quantity: a display name, a .NET numeric format string, a unit
 * symbol and a decimal count. Three shared presets cover temperature, humidity and delta pressure.
 * GetValue turns a number into text and returns empty text for NaN and for the two double
 * extremes.
 */
using System.Data.SqlClient;

namespace SymeVia
{
    public class UNIT
    {
        /// <summary>
        /// Each preset's decimal count matches its format: "##0.00" has two places with decimals 2,
        /// and "##0.0" has one place with decimals 1.
        /// </summary>
        public static UNIT TEMPERATURE = new UNIT("Temperature", "##0.00", "°C", 2);
        public static UNIT HUMIDITY = new UNIT("Humidity", "##0.0", "%RH", 1);
        public static UNIT DELTA_PRESSURE = new UNIT("Delta pressure", "##0.0", "Pascal", 1);

        #region Attributes

        string name;
        string format;
        string unit;
        int decimals;

        #endregion Attributes

        #region Private and Protected methods

        private void Init()
        {
            name = string.Empty;
            format = "0.0";
            unit = string.Empty;
            decimals = 1;
        }

        #endregion Private and Protected methods

        #region Public methods

        /// <summary>
        /// Stores the four values as given. Nothing checks that decimals agrees with format.
        /// </summary>
        public UNIT(string name, string format, string unit, int decimals)
        {
            this.name = name;
            this.format = format;
            this.unit = unit;
            this.decimals = decimals;
        }

        #endregion Public methods

        #region Properties

        public string Unit
        {
            get
            {
                return unit;
            }
        }

        public string Format
        {
            get
            {
                return format;
            }
        }

        public int Decimals
        {
            get
            {
                return decimals;
            }
        }

        #endregion Properties

        public string GetValue(double value)
        {
            // NaN, double.MaxValue and double.MinValue give an empty string. Any other value uses
            // format in the current culture, so TEMPERATURE turns 21.456 into "21.46" and 5 into
            // "5.00", with that culture's decimal separator.
            return (!double.IsNaN(value) && value != double.MaxValue && value != double.MinValue) ? value.ToString(format) : string.Empty;
        }

        public string GetValue(double value, System.Globalization.NumberFormatInfo nfi)
        {
            // Applies the same filter, but the separator and signs come from nfi, so a fixed
            // NumberFormatInfo gives output that does not depend on the machine's culture.
            return (!double.IsNaN(value) && value != double.MaxValue && value != double.MinValue) ? value.ToString(format, nfi) : string.Empty;
        }

        public override string ToString()
        {
            // TEMPERATURE gives "Temperature ##0.00 °C".
            return name + " " + format + " " + unit;
        }
    }
}
