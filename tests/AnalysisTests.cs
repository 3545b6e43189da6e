using System.ComponentModel;
using SymeVia;
using Xunit;

namespace Tests
{
    public class AnalysisTests
    {
        // Serves the given points as the fridge's recordings.
        class POINTS : DatabaseMySql
        {
            public BindingList<RECORDING> Points = new BindingList<RECORDING>();
            public override BindingList<RECORDING> Recordings(int id, DateTime from, DateTime to) => Points;
        }

        static RECORDING R(double t, double h = double.NaN) { RECORDING r = new RECORDING(); r.Temperature = t; r.Humidity = h; return r; }

        static Analysis Run(FRIDGE fridge, params RECORDING[] points)
        {
            POINTS db = new POINTS();
            foreach (RECORDING r in points) db.Points.Add(r);
            Analysis a = new Analysis(db, new BRANCH(), fridge, DateTime.MinValue, DateTime.MaxValue, null);
            Assert.True(a.Calculate(new PROFILE { Min = 2, Max = 8, AbsoluteMin = 1, AbsoluteMax = 10, HMin = 10, HMax = 90 }));
            return a;
        }

        [Fact]
        public void AnalysisGivesMeanKineticTemperatureAverageAndExtremes()
        {
            Analysis a = Run(new FRIDGE(), R(double.NaN), R(2), R(9.5), R(5));
            double k = 83000 / 8.3144; // profile activation energy 83 kJ/mol over R
            double mkt = k / -Math.Log((Math.Exp(-k / 275.15) + Math.Exp(-k / 282.65) + Math.Exp(-k / 278.15)) / 3) - 273.15;
            Assert.Equal(mkt, a.MKT, 9);
            Assert.Equal(mkt, new MKTC(83000).Calculate(a.Points), 9);
            Assert.True(a.MKT > a.Avg);
            Assert.Equal(5.5, a.Avg, 9);
            Assert.Equal((2, 9.5), (a.Min.Temperature, a.Max.Temperature));
            Assert.Equal(3, a.ChannelPointCount[RECORDING.CHANNEL_TEMPERATURE]);
            Assert.Equal("OK", a.Status);
            Assert.Equal(-273.15, new MKTC(83000).Calculate(new BindingList<RECORDING> { R(double.NaN) }));
        }

        [Fact]
        public void AnalysisStatusNamesTheLimitBroken()
        {
            Assert.Equal("Nessun Controllo Eseguito", Run(new FRIDGE()).Status);
            Assert.Equal("Dati Insufficienti Per L'Analisi", Run(new FRIDGE(), R(5)).Status);
            Assert.Equal("MKT Fuori Limite", Run(new FRIDGE(), R(9), R(9.5)).Status);
            Assert.Equal("Sotto Soglia Min Assoluta", Run(new FRIDGE(), R(0), R(5)).Status);
            Assert.Equal("Sopra Soglia Max Assoluta", Run(new FRIDGE(), R(5), R(11)).Status);
            Assert.Equal("Fuori dai limiti", Run(new FRIDGE(), R(0), R(11)).Status);
            Analysis h = Run(new FRIDGE { Humidity = true }, R(5, 50), R(5, 95));
            Assert.Equal(("OK", "Sopra Soglia Max Assoluta", 72.5), (h.Status, h.HStatus, h.HAvg));
        }
    }
}
