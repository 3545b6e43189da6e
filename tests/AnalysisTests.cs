/*
 * Stores one branch, one profile and ten fridges whose readings each break the profile in a
 * different way. It then checks the status, averages and MKT that Analysis gives each fridge. It
 * also checks the alarms, with their texts and values, that UpdateAlarm raises for the same data,
 * and for two later starts of the no-data window.
 */
using SymeVia;
using Xunit;

namespace Tests
{
    public class AnalysisTests
    {
        /// <summary>
        /// NaN stands for a channel with no value in a reading. As fridge A's first reading shows,
        /// such a value is left out of that channel's counts, averages and limit checks.
        /// </summary>
        const double N = double.NaN;

        // A fridge of the branch with the profile; its own datalogger and profile link unless told
        // otherwise, and the (T, H, P) readings stored a minute apart up to a minute ago.
        static FRIDGE Fridge(DatabaseMySql db, BRANCH b, PROFILE p, string name, bool hp, params (double t, double h, double p)[] points)
            => Fridge(db, b, p, name, hp, true, true, points);
        static FRIDGE Fridge(DatabaseMySql db, BRANCH b, PROFILE p, string name, bool hp, bool logger, bool link, params (double t, double h, double p)[] points)
        {
            DATALOGGER d = new DATALOGGER { Name = "DL" + name, BatteryValue = 3 };
            // The datalogger is stored only when logger is set; fridge H relies on this to have
            // none.
            if (logger) Assert.True(db.Insert(d));
            FRIDGE f = new FRIDGE { Name = name, BId = b.Id, PId = p.Id, DId = d.Id, Humidity = hp, DeltaPressure = hp };
            Assert.True(db.Insert(f));
            if (link) Assert.True(db.Insert(new FRIDGEPROFILE { FId = f.Id, PId = p.Id }));
            // i counts down from the number of points. With four points the readings are stored 4,
            // 3, 2 and 1 minutes before now, oldest first.
            int i = points.Length;
            foreach ((double t, double h, double dp) in points)
            {
                RECORDING r = new RECORDING { FId = f.Id, When = DateTime.Now.AddMinutes(-i--) };
                r.Temperature = t; r.Humidity = h; r.DeltaPressure = dp;
                Assert.True(db.Insert(r));
            }
            return f;
        }

        [Fact]
        public void StoredReadingsGiveTheAnalysisAndTheAlarmsTheyBreak()
        {
            using DatabaseMySql db = DatabaseInstallTests.Install();
            DateTime from = DateTime.Now.AddHours(-1);
            BRANCH b = new BRANCH { Name = "North" };
            // Temperature has a Min/Max pair used for MKT and a wider AbsoluteMin/AbsoluteMax pair
            // used for single readings. Humidity and pressure have one pair each, which their
            // statuses report as absolute.
            PROFILE p = new PROFILE { Name = "P", Min = 2, Max = 8, AbsoluteMin = 1, AbsoluteMax = 10, HMin = 10, HMax = 90, PMin = -5, PMax = 5 };
            Assert.True(db.Insert(b) && db.Insert(p));
            FRIDGE a = Fridge(db, b, p, "A", true, (N, 50, 0), (2, 50, -6), (9.5, 95, 0), (5, 50, 0));
            Fridge(db, b, p, "B", true, (5, 5, 6), (11, 50, 0));
            Fridge(db, b, p, "C", true, (0, 5, -6), (5, 95, 6));
            Fridge(db, b, p, "D", false, (0, N, N), (11, N, N));
            Fridge(db, b, p, "E", false, (9, N, N), (9.5, N, N));
            Fridge(db, b, p, "F", false, (5, N, N));
            Fridge(db, b, p, "G", false);
            Fridge(db, b, p, "H", false, false, true, (20, N, N));  // no datalogger
            Fridge(db, b, p, "I", false, true, false, (20, N, N));  // no profile link: not checked
            Fridge(db, b, p, "J", true, (N, 50, 0), (N, 60, 0));  // humidity only: no MKT, no alarm

            string Analyse(string name, out Analysis an)
            {
                an = new Analysis(db, b, db.Fridges(b).Single(f => f.Name == name), from, DateTime.Now, null);
                // Every fridge is checked against A's profile, which is p for all of them.
                Assert.True(an.Calculate(db.Profile(a)));
                return an.Status;
            }
            Assert.Equal("OK", Analyse("A", out Analysis x));
            double k = 83000 / 8.3144; // profile activation energy 83 kJ/mol over R
            // MKT is k / -ln(mean of e^(-k/T)) in kelvin. It is taken over A's three valid
            // temperatures, 2, 9.5 and 5 °C (275.15, 282.65 and 278.15 K); the NaN reading is
            // skipped.
            double mkt = k / -Math.Log((Math.Exp(-k / 275.15) + Math.Exp(-k / 282.65) + Math.Exp(-k / 278.15)) / 3) - 273.15;
            Assert.Equal(mkt, x.MKT, 9);
            Assert.Equal(mkt, new MKTC(83000).Calculate(x.Points), 9);
            // Temperature figures use the three valid readings, so the average is (2+9.5+5)/3 =
            // 5.5. Humidity uses all four: (50+50+95+50)/4 = 61.25.
            Assert.Equal((5.5, 2, 9.5, 61.25), (x.Avg, x.Min.Temperature, x.Max.Temperature, x.HAvg));
            Assert.Equal((3, 4), (x.ChannelPointCount[RECORDING.CHANNEL_TEMPERATURE], x.ChannelPointCount[RECORDING.CHANNEL_HUMIDITY]));
            // 95 %RH is above HMax 90 and -6 Pa is below PMin -5. A's temperature of 9.5 is above
            // Max 8 but inside AbsoluteMax 10, and its MKT is in range, so A's own status stays
            // OK.
            Assert.Equal(("Sopra Soglia Max Assoluta", "Sotto Soglia Min Assoluta"), (x.HStatus, x.PStatus));
            // B reaches 11, above AbsoluteMax 10. C drops to 0, below AbsoluteMin 1, and its
            // humidity of 5 and 95 breaks both of its limits.
            Assert.Equal("Sopra Soglia Max Assoluta", Analyse("B", out _));
            Assert.Equal("Sotto Soglia Min Assoluta", Analyse("C", out x));
            Assert.Equal("Fuori dai limiti", x.HStatus);
            // D breaks both absolute limits, at 0 and 11. E stays inside them at 9 and 9.5, but
            // its MKT is above Max 8. F's single reading is not enough for an analysis, and G has
            // no readings at all.
            Assert.Equal("Fuori dai limiti", Analyse("D", out _));
            Assert.Equal("MKT Fuori Limite", Analyse("E", out Analysis e));
            Assert.Equal("Dati Insufficienti Per L'Analisi", Analyse("F", out _));
            Assert.Equal("Nessun Controllo Eseguito", Analyse("G", out _));
            Assert.Equal("OK", Analyse("J", out x));
            Assert.True(double.IsNaN(x.MKT));

            // Null ResourceManager: the built-in texts, with the value that broke the limit.
            List<Alarm> alarms = db.UpdateAlarm(null, from, DateTime.MinValue);
            // Alarms come newest first.
            Assert.Equal(alarms.OrderByDescending(l => l.When), alarms);
            Assert.Equal(new[] {
                "A SENSOR_H_ABOVE_MAX Umidità Sopra La Soglia Massima 95.0%RH",
                "A SENSOR_P_BELOW_MIN Pressione Differenziale Sotto La Soglia Minima -6.0Pascal",
                "B SENSOR_H_BELOW_MIN Umidità Sotto La Soglia Minima 5.0%RH",
                "B SENSOR_P_ABOVE_MAX Pressione Differenziale Sopra La Soglia Massima 6.0Pascal",
                "B SENSOR_T_ABOVE_MAX Temperatura Sopra La Soglia Massima 11.00°C",
                "C SENSOR_H_OUT_OF_RANGE Umidità Fuori Dalle Soglie",
                "C SENSOR_P_OUT_OF_RANGE Pressione Differenziale Fuori Dalle Soglie",
                "C SENSOR_T_BELOW_MIN Temperatura Sotto La Soglia Minima 0.00°C",
                "D SENSOR_T_OUT_OF_RANGE Temperature Fuori Dalle Soglie",
                "E OUTMKT MKT fuori soglie " + e.MKT.ToString("##0.00") + "°C",
                "H NODE_NO_DATA Nessun Dato Presente" },
                alarms.Select(l => $"{l.F.Name} {l.Type} {l.Text}").Order());

            // No data since NoDataFrom: only G (no readings) after its start, every checked fridge after now.
            Assert.Equal(new[] { "G", "H" }, db.UpdateAlarm(null, from, DateTime.Now.AddSeconds(-90))
                .Where(l => l.Type >= Alarm.TYPE.RECEIVER_NO_DATA && l.Type <= Alarm.TYPE.NODE_NO_DATA).Select(l => l.F.Name).Order());
            // With now as the start, even the readings from a minute ago are too old. Every linked
            // fridge that has a datalogger, A to G and J, gets this text. H, which has no
            // datalogger, and I, which has no profile link, are not among them.
            Assert.Equal("ABCDEFGJ", string.Concat(db.UpdateAlarm(null, from, DateTime.Now)
                .Where(l => l.Type == Alarm.TYPE.RECEIVER_NO_DATA && l.Text == "Nessun Dato Entro Il Tempo Previsto").Select(l => l.F.Name).Order()));
        }
    }
}
