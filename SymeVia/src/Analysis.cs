/*
 * Loads the recordings of one fridge between Begin and End and summarises them against a PROFILE
 * for the temperature, humidity and DeltaPressure channels. For each channel it finds the lowest
 * and highest reading, averages the readings that are not NaN and stores how many there were in
 * ChannelPointCount. For temperature it also computes a mean kinetic temperature through MKTC. The
 * constructor only stores its inputs; Calculate does all the work and must run before the result
 * fields mean anything, and each call starts again from Init. Each verdict is written as text into
 * Status, HStatus or PStatus, taken from the ResourceManager when one is given and from fixed
 * fallback texts otherwise.
 */
using System;
using System.ComponentModel;
using System.Resources;

namespace SymeVia
{
    /// <summary>
    /// Storage Analysis for a Branch and Fridge
    /// 
    /// This code should be shared between SymeVia and LOCAL to make sure we 
    /// calculate & recalculate results the same way, even Monthly reports should 
    /// agree
    /// </summary>
    /// <remarks>2022-01-30 Added RECORDING.CHANNEL* constants for Humidity and Pressure use.</remarks>
    public class Analysis
    {
        /// <summary>
        /// Source of the points: Calculate asks it for the recordings of F between Begin and End.
        /// </summary>
        private Database data;
        /// <summary>
        /// Optional; when null, every status falls back to the fixed texts written inline in
        /// Calculate.
        /// </summary>
        private ResourceManager locRM;

        public BRANCH B;
        public FRIDGE F;
        public DateTime Begin;
        public DateTime End;

        /// <summary> Storage data in time range </summary>
        public BindingList<RECORDING> Points;

        /// <summary> Control Limits </summary>
        public PROFILE P;

        /// <summary>
        /// Result of MKTC.Calculate, which subtracts 273.15 from its Kelvin value. It stays NaN
        /// when temperature is not monitored, when there are no points or when MKTC finds no usable
        /// reading.
        /// </summary>
        public double MKT;

        /// <summary> Lowest and Highest Temperatures Found </summary>
        public RECORDING Max, Min, HMax, HMin, PMax, PMin; 

        /// <summary>Average Temperature</summary>
        public double Avg;
        
        /// <summary> Available after Analyse() is called </summary>
        public string Status;

        /// <summary>Average Humidity</summary>
        public double HAvg;

        /// <summary> Available after Analyse() is called </summary>
        public string HStatus;

        /// <summary>Average Pressure</summary>
        public double PAvg;

        /// <summary> Available after Analyse() is called </summary>
        public string PStatus;

        /// <summary>
        /// Readings counted per channel, indexed by RECORDING.CHANNEL_TEMPERATURE, CHANNEL_HUMIDITY
        /// and CHANNEL_DELTAPRESSURE. Use these counts to tell whether a channel had data: after
        /// Calculate, a channel without readings has an average of 0 rather than NaN.
        /// </summary>
        public int[] ChannelPointCount;

        /// <summary>
        /// Resets every result to its empty state: NaN averages and MKT, blank RECORDING objects
        /// for the extremes, "---" statuses and no profile, so nothing from an earlier Calculate
        /// survives.
        /// </summary>
        private void Init()
        {
            Points = new BindingList<RECORDING>();
            // Ten slots, the same count as RECORDING.What, although Calculate fills only the three
            // channel indices.
            ChannelPointCount = new int[10];
            for (int i = 0; i < ChannelPointCount.Length; i++ )
                ChannelPointCount[i] = 0;
            Max = new RECORDING();
            Min = new RECORDING();
            Avg = double.NaN;
            MKT = double.NaN;
            this.Status = "---";
            HMax = new RECORDING();
            HMin = new RECORDING();
            HAvg = double.NaN;
            HStatus = "---";
            PMax = new RECORDING();
            PMin = new RECORDING();
            PAvg = double.NaN;
            PStatus = "---";
            P = null;
        }

        /// <summary>
        /// Stores the inputs only; no data is read until Calculate is called.
        /// </summary>
        public Analysis(Database data, BRANCH B, FRIDGE F, DateTime Begin, DateTime End, ResourceManager locRM)
        {
            Init();
            this.data = data;
            this.locRM = locRM;
            this.B = B;
            this.F = F;
            this.Begin = Begin;
            this.End = End;
        }

        /// <summary>
        /// Perform Storage Analysis
        /// </summary>
        /// <returns>true if calculation performed, false if exception</returns>
        public bool Calculate(PROFILE LP)
        {
            // Because Calculate restarts from Init, an early return leaves the empty state. Both
            // false returns leave every status at "---", and after the second one P already holds
            // the profile.
            Init();

            if (LP == null)
                return false;
            P = LP;

            if (B == null || F == null)
                return false;

            Points = data.Recordings(F, Begin, End);
            // Status starts as the no-check text and is replaced by OK below only when temperature
            // is monitored. An unmonitored temperature channel keeps this text (or gets the
            // no-data text), while unmonitored humidity and pressure keep "---".
            if (locRM != null)
                this.Status = locRM.GetString("strStatusNoCheck");
            else
                this.Status = "Nessun Controllo Eseguito";
            // No recordings still counts as a successful run: true is returned with NaN averages
            // and the no-check status.
            if (Points.Count == 0) 
                return true;        // Nothing to calculate!

            Max = new RECORDING();
            Min = new RECORDING();

            HMax = new RECORDING();
            HMin = new RECORDING();

            PMax = new RECORDING();
            PMin = new RECORDING();

            MKT = double.NaN;
            // Each monitored channel starts as OK; the limit checks further down may replace it.
            if (F.Temperature)
            {
                if (locRM != null)
                    this.Status = locRM.GetString("strStatusOK");
                else
                    this.Status = "OK";
            }
            if (F.Humidity)
            {
                if (locRM != null)
                    HStatus = locRM.GetString("strStatusOK");
                else
                    HStatus = "OK";
            }
            if (F.DeltaPressure)
            {
                if (locRM != null)
                    PStatus = locRM.GetString("strStatusOK");
                else
                    PStatus = "OK";
            }

            if (Points.Count > 0)
            {
                // Each channel's extremes are seeded with its first reading that is not NaN,
                // because comparisons with NaN are always false and a NaN seed would never be
                // replaced. If a channel has no value at all, the seed stays Points[0]; its NaN
                // makes the limit checks below skip that channel.
                int i;
                // Find minimum temperatures with values
                Min = Points[0];
                for (i = 0; i < Points.Count; i++)
                    if (!double.IsNaN(Points[i].Temperature))
                    {
                        Min = Points[i];
                        break;
                    }
                Max = Min;

                HMin = Points[0];
                for (i = 0; i < Points.Count; i++)
                    if (!double.IsNaN(Points[i].Humidity))
                    {
                        HMin = Points[i];
                        break;
                    }
                HMax = HMin;

                PMin = Points[0];
                for (i = 0; i < Points.Count; i++)
                    if (!double.IsNaN(Points[i].DeltaPressure))
                    {
                        PMin = Points[i];
                        break;
                    }
                PMax = PMin;
            }

            Avg = 0;
            int Aec = 0;
            HAvg = 0;
            int HAec = 0;
            PAvg = 0;
            int PAec = 0;
            // One pass updates all three channels, and a NaN on one channel skips only that
            // channel for this point. Strict comparisons keep the earliest recording when equal
            // extremes repeat. Example: temperatures 4, NaN, 6 give Min 4, Max 6 and a sum of 10
            // with Aec 2, hence Avg 5.
            foreach (RECORDING r in Points)
            {
                if (!double.IsNaN(r.Temperature))
                {
                    if (r.Temperature > Max.Temperature)
                        Max = r;
                    if (r.Temperature < Min.Temperature)
                        Min = r;
                    Avg += r.Temperature;
                    Aec++;
                }
                if (!double.IsNaN(r.Humidity))
                {
                    if (r.Humidity > HMax.Humidity)
                        HMax = r;
                    if (r.Humidity < HMin.Humidity)
                        HMin = r;
                    HAvg += r.Humidity;
                    HAec++;
                }
                if (!double.IsNaN(r.DeltaPressure))
                {
                    if (r.DeltaPressure > PMax.DeltaPressure)
                        PMax = r;
                    if (r.DeltaPressure < PMin.DeltaPressure)
                        PMin = r;
                    PAvg += r.DeltaPressure;
                    PAec++;
                }
            }

            // Very few points
            if (Points.Count < 2)
            {
                // This overrides only the temperature status; humidity and pressure are untouched,
                // and a later MKT or limit verdict still replaces this text.
                if (locRM != null)
                    this.Status = locRM.GetString("strStatusNoData");
                else
                    this.Status = "Dati Insufficienti Per L'Analisi";
            }

            // Calculate averages
            if (Aec > 0)
                Avg /= Aec;
            // For any channel with no readings the division is skipped, so its average stays at 0.
            if (HAec > 0)
                HAvg /= HAec;
            if (PAec > 0)
                PAvg /= PAec;

            if (LP == null)
                return false;

            // The indices come from RECORDING's channel fields, so they must stay within the ten
            // slots created in Init.
            ChannelPointCount[RECORDING.CHANNEL_TEMPERATURE] = Aec;
            ChannelPointCount[RECORDING.CHANNEL_HUMIDITY] = HAec;
            ChannelPointCount[RECORDING.CHANNEL_DELTAPRESSURE] = PAec;


            // ActivationEnergy is multiplied by 1000 because MKTC divides its value by R = 8.3144,
            // a constant in J/(mol·K). A NaN result, as when no temperature is valid, skips the
            // MKT check.
            if (F.Temperature)
            {
                //calcular MKT
                MKT = new MKTC(LP.ActivationEnergy * 1000).Calculate(Points);
                // The limits are strict, so an MKT exactly equal to LP.Max or LP.Min passes.
                if (!double.IsNaN(MKT))
                    if (MKT > LP.Max || MKT < LP.Min)
                    {
                        if (locRM != null)
                            this.Status = locRM.GetString("strStatusMKT");  // MKT outside profile limits
                        else
                            this.Status = "MKT Fuori Limite";
                    }

                //Outside absolut limits
                if (!double.IsNaN(Min.Temperature) && !double.IsNaN(Max.Temperature))
                {
                    // Statuses are overwritten in order, so an absolute-limit breach replaces an
                    // MKT verdict. A breach on both sides gets the single out-of-limits text;
                    // otherwise at most one of the two inner checks can hold. Example: with
                    // AbsoluteMin 2 and AbsoluteMax 8, readings from 1.5 to 9 give out-of-limits,
                    // while readings from 3 to 9 give over-max.
                    if (Min.Temperature < LP.AbsoluteMin && Max.Temperature > LP.AbsoluteMax)
                    {
                        if (locRM != null)
                            this.Status = locRM.GetString("strStatusOutLimits");
                        else
                            this.Status = "Fuori dai limiti";
                    }
                    else
                    {
                        if (Min.Temperature < LP.AbsoluteMin)
                        {
                            if (locRM != null)
                                this.Status = locRM.GetString("strStatusBelowAbsMin");
                            else
                                this.Status = "Sotto Soglia Min Assoluta";
                        }
                        if (Max.Temperature > LP.AbsoluteMax)
                        {
                            if (locRM != null)
                                this.Status = locRM.GetString("strStatusOverAbsMax");
                            else
                                this.Status = "Sopra Soglia Max Assoluta";
                        }
                    }
                }
            }

            if (F.Humidity)
            {
                //Outside absolut limits
                if (!double.IsNaN(HMin.Humidity) && !double.IsNaN(HMax.Humidity))
                {
                    // Humidity is checked against LP.HMin and LP.HMax with the same
                    // both-sides-first rule as temperature; there is no MKT step for it.
                    if (HMin.Humidity < LP.HMin && HMax.Humidity > LP.HMax)
                    {
                        if (locRM != null)
                            HStatus = locRM.GetString("strStatusOutLimits");
                        else
                            HStatus = "Fuori dai limiti";
                    }
                    else
                    {
                        if (HMin.Humidity < LP.HMin)
                        {
                            if (locRM != null)
                                HStatus = locRM.GetString("strStatusBelowAbsMin");
                            else
                                HStatus = "Sotto Soglia Min Assoluta";
                        }
                        if (HMax.Humidity > LP.HMax)
                        {
                            if (locRM != null)
                                HStatus = locRM.GetString("strStatusOverAbsMax");
                            else
                                HStatus = "Sopra Soglia Max Assoluta";
                        }
                    }
                }
            }

            if (F.DeltaPressure)
            {
                //Outside absolut limits
                if (!double.IsNaN(PMin.DeltaPressure) && !double.IsNaN(PMax.DeltaPressure))
                {
                    // DeltaPressure follows the same pattern against LP.PMin and LP.PMax, with
                    // strict comparisons.
                    if (PMin.DeltaPressure < LP.PMin && PMax.DeltaPressure > LP.PMax)
                    {
                        if (locRM != null)
                            PStatus = locRM.GetString("strStatusOutLimits");
                        else
                            PStatus = "Fuori dai limiti";
                    }
                    else
                    {
                        if (PMin.DeltaPressure < LP.PMin)
                        {
                            if (locRM != null)
                                PStatus = locRM.GetString("strStatusBelowAbsMin");
                            else
                                PStatus = "Sotto Soglia Min Assoluta";
                        }
                        if (PMax.DeltaPressure > LP.PMax)
                        {
                            if (locRM != null)
                                PStatus = locRM.GetString("strStatusOverAbsMax");
                            else
                                PStatus = "Sopra Soglia Max Assoluta";
                        }
                    }
                }
            }

            // True means the analysis ran, not that the data met the profile; the outcome is only
            // in the status texts.
            return true;
        }
    }
}
