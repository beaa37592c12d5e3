namespace CommissioningSequence.Tools
{
    /// <summary>Model that a fit stands for: none of the mechanics (current loop), one-, two- or three-mass system.</summary>
    public enum FitErgebnis
    {
        NON_MECHANIK,
        EMS,
        ZMS,
        DMS,
        All
    }

    /// <summary>
    /// Coefficients of the mechanics' resonance part N(s) / D(s), without the integrator 1 / (s Th):
    /// N(s) = 1 + B1 s + B2 s² + B3 s³ + B4 s⁴ (anti-resonances), D(s) = 1 + A1 s + ... + A4 s⁴ (resonances).
    /// D1, D2 are the damping ratios of the resonances, DF1, DF2 those of the anti-resonances.
    /// </summary>
    public struct Koeffizienten
    {
        public double A1, A2, A3, A4, B1, B2, B3, B4, D1, D2, DF1, DF2;
    }

    /// <summary>Resonance (max) and anti-resonance (min) frequencies in Hz, each pair in rising order; 0 where the model has none.</summary>
    public struct Resonanzen
    {
        public double Freq_max1, Freq_max2, Freq_min1, Freq_min2;
    }

    /// <summary>
    /// Zeros (N) and poles (P) of the resonance part in rad/s, NaN where the model has fewer; the plant is
    /// vorfaktor · Π(s - N) / (s · Π(s - P)).
    /// </summary>
    public struct Pol_Nullstellen
    {
        public double Re_N1, Re_N2, Re_N3, Re_N4, Im_N1, Im_N2, Im_N3, Im_N4;
        public double Re_P1, Re_P2, Re_P3, Re_P4, Im_P1, Im_P2, Im_P3, Im_P4;
        public double vorfaktor;
    }

    /// <summary>Count of poles near zero and of missing (NaN) poles, as the analysis of mechanics checks them.</summary>
    public struct PruefungPole
    {
        public int count_0;
        public int count_nan;
    }

    /// <summary>
    /// Result of a fit. Current loop: T1, T2 and the dead time Tsi in s. Mechanics: Th (total mechanical time
    /// constant in s), for two masses also TM (motor), TL (load, Th = TM + TL), TC (compliance) and D (damping).
    /// Summe_h is the sum of the squared residuals of the fit.
    /// </summary>
    public class FittingResult
    {
        public bool Converged { get; set; }
        public FitErgebnis Typ { get; set; }
        public double T1 { get; set; }
        public double T2 { get; set; }
        public double Tsi { get; set; }
        public double Th { get; set; }
        public double TM { get; set; }
        public double TL { get; set; }
        public double TC { get; set; }
        public double D { get; set; }
        public double Summe_h { get; set; }
        public bool Uncertain { get; set; }
        public Koeffizienten Koeffizient { get; set; }
        public Resonanzen Resonanz { get; set; }
        public Pol_Nullstellen PolNullstellen { get; set; }
    }
}
