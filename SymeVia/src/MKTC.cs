using System.ComponentModel;

namespace SymeVia
{
    /// <summary>
    /// Mean Kinetic Temperature, does not handle equipment starting up, shutting down!
    /// </summary>
    public class MKTC
    {
        /// <summary>
        /// Given in J/mol; Analysis passes the profile value times 1000.
        /// </summary>
        private double DH;      // Dh: Activation Energy, high value tends to reduce MKT

        public MKTC(double DH)
        {
            this.DH = DH;
        }

        public double Calculate(BindingList<RECORDING> data)
        {
            double[] buckets = new double[13];
            // Holds ΔH/R, not R itself. Example: 83144 J/mol gives 10000 K.
            double DHOverR = DH / 8.3144;  // 8.3144: Universal Gas Constant R
            double N = 0;

            int bucket;
            double sum = 0, mkt = double.NaN;

            try
            {
                for (int i = 0; i < buckets.Length; i++)
                    buckets[i] = 0;

                foreach (RECORDING r in data)
                {
                    if (double.IsNaN(r.Temperature))
                        continue;
                    // Buckets split by 10 °C: below -40 goes to 0, above 80 to 12, otherwise 4 +
                    // round(t/10), e.g. 23 °C -> 6. Only the total of the buckets is used.
                    if (r.Temperature < -40)
                        bucket = 0;
                    else
                    {
                        if (r.Temperature > 80)
                            bucket = 12;
                        else
                            bucket = 4 + (int)System.Math.Round(r.Temperature / 10);
                    }
                    // Arrhenius term exp(-ΔH/(R·T)) with T in kelvin.
                    buckets[bucket] += System.Math.Exp(-DHOverR / (r.Temperature + 273.15));
                    N++;
                }

                sum = 0;
                foreach (double d in buckets)
                    sum += d;

                // The average of the exponential values sum, calculates Mean Kinetic Temperature using Arrhenius equation.
                if (N > 0)
                    mkt = (DHOverR / (-System.Math.Log(sum / N)));
            }
            catch (System.Exception)
            {
            }
            // With no valid temperatures mkt stays NaN and so does the result; any exception
            // gives the same.
            return mkt - 273.15;
        }
    }
}
