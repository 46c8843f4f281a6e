/*
 * Defines a fixed catalogue of electronics calculators, each entry a Calculator with a name,
 * category, optional formula and help text, default inputs, and a Compute delegate that turns the
 * input context into labelled CalcOutput rows. Compute lambdas read values through the context's
 * Num, NumOr, Choice, List and Str accessors, and format numbers through F, which forwards to
 * Eng.Format. Colour, multiplier, tolerance, E24 and EIA-96 tables are static fields that several
 * entries index by choice position. They are declared above All because static field initializers
 * run in textual order, so All must stay last or its lambdas' captured tables could still be null
 * when built.
 */
using System.Globalization;

namespace BBTT.Services;

public static class Calculators
{
    // ---------- formatting helpers ----------
    static string F(double v, string u, int sig = 4) => Eng.Format(v, u, sig);

    /// <summary>
    /// Index equals digit value 0–9. The colour-code entries index it by Choice position, and Value
    /// → color bands indexes it by digit character and by decimal exponent, so the order must not
    /// change.
    /// </summary>
    public static readonly string[] Colors = ["Black","Brown","Red","Orange","Yellow","Green","Blue","Violet","Grey","White"];
    /// <summary>
    /// Parallel to MultValues: the label at index i must describe the value at the same index, with
    /// Gold and Silver at 8 and 9 as the sub-unity multipliers.
    /// </summary>
    static readonly string[] MultColors = ["Black ×1","Brown ×10","Red ×100","Orange ×1k","Yellow ×10k","Green ×100k","Blue ×1M","Violet ×10M","Gold ×0.1","Silver ×0.01"];
    static readonly double[] MultValues = { 1, 10, 100, 1000, 10000, 100000, 1e6, 1e7, 0.1, 0.01 };
    /// <summary>
    /// Parallel to TolValues, nine entries each; a Choice index from this list is used directly as
    /// an index into TolValues.
    /// </summary>
    static readonly string[] TolColors = ["Brown ±1%","Red ±2%","Green ±0.5%","Blue ±0.25%","Violet ±0.1%","Grey ±0.05%","Gold ±5%","Silver ±10%","None ±20%"];
    static readonly double[] TolValues = { 1, 2, 0.5, 0.25, 0.1, 0.05, 5, 10, 20 };
    /// <summary>
    /// Only the selected label is echoed to the output; no numeric coefficient is derived from it.
    /// </summary>
    static readonly string[] TempcoColors = ["Black 250 ppm","Brown 100 ppm","Red 50 ppm","Orange 15 ppm","Yellow 25 ppm","Blue 10 ppm","Violet 5 ppm"];
    /// <summary>
    /// E24 mantissas in the decade [1, 10), in ascending order; NextE24 depends on that order to
    /// return the first value that is large enough.
    /// </summary>
    public static readonly double[] E24 = { 1.0,1.1,1.2,1.3,1.5,1.6,1.8,2,2.2,2.4,2.7,3.0,3.3,3.6,3.9,4.3,4.7,5.1,5.6,6.2,6.8,7.5,8.2,9.1 };
    /// <summary>
    /// Ninety-six EIA-96 three-digit values in ascending order; an SMD code index n (01–96) selects
    /// Eia96[n−1].
    /// </summary>
    static readonly double[] Eia96 = { 100,102,105,107,110,113,115,118,121,124,127,130,133,137,140,143,147,150,154,158,
        162,165,169,174,178,182,187,191,196,200,205,210,215,221,226,232,237,243,249,255,261,267,274,280,287,294,301,309,
        316,324,332,340,348,357,365,374,383,392,402,412,422,432,442,453,464,475,487,499,511,523,536,549,562,576,590,604,
        619,634,649,665,681,698,715,732,750,768,787,806,825,845,866,887,909,931,953,976 };

    /// <summary>
    /// Rounds r up to the nearest E24 value by scaling the mantissas into r's decade. Example: r =
    /// 155 gives decade 100, and the first mantissa with s·100 ≥ 154.98 is 1.6, so 160 is returned.
    /// </summary>
    public static double NextE24(double r)
    {
        double d = Math.Pow(10, Math.Floor(Math.Log10(r)));
        // The 0.9999 factor lets a value already on the series, slightly off through
        // floating-point error, return itself: 150 matches 1.5·100 instead of moving up to 160.
        foreach (double s in E24) if (s * d >= r * 0.9999) return s * d;
        // Above 9.1 in the decade the next value is the start of the next decade, so 950 returns
        // 1000.
        return 10 * d;
    }

    /// <summary>
    /// Sums reciprocals and inverts the sum: 1k, 1k and 2k give 1/(0.001 + 0.001 + 0.0005) = 400 Ω.
    /// An empty list sums to 0, and 1/0 yields infinity in double arithmetic.
    /// </summary>
    static string Par(IEnumerable<double> rs) => F(1 / rs.Sum(x => 1 / x), "Ω");

    // ---------- the calculator list ----------
    public static readonly List<Calculator> All = new()
    {
        // ============================== DC ==============================
        new() { Name = "Ohm's Law", Category = "DC circuits", Formula = "V = I × R",
            Inputs = [new("solve","Solve for","1",choices:["Voltage (V)","Current (I)","Resistance (R)"]),
                      new("V","Voltage","12","V"), new("I","Current","12m","A"), new("R","Resistance","1k","Ω")],
          Compute = c => c.Choice("solve") switch
            {
                0 => [new("Voltage", F(c.Num("I")*c.Num("R"),"V")), new("Power", F(c.Num("I")*c.Num("I")*c.Num("R"),"W"))],
                1 => [new("Current", F(c.Num("V")/c.Num("R"),"A")), new("Power", F(c.Num("V")*c.Num("V")/c.Num("R"),"W"))],
                _ => [new("Resistance", F(c.Num("V")/c.Num("I"),"Ω")), new("Power", F(c.Num("V")*c.Num("I"),"W"))],
            }},
        new() { Name = "Watt's Law (power)", Category = "DC circuits", Formula = "P = V × I = I²R = V²/R",
            Inputs = [new("known","Known values","0",choices:["Voltage & current","Current & resistance","Voltage & resistance"]),
                      new("V","Voltage","12","V"), new("I","Current","0.5","A"), new("R","Resistance","24","Ω")],
          Compute = c => c.Choice("known") switch
            {
                0 => [new("Power", F(c.Num("V")*c.Num("I"),"W")), new("Resistance", F(c.Num("V")/c.Num("I"),"Ω"))],
                1 => [new("Power", F(c.Num("I")*c.Num("I")*c.Num("R"),"W")), new("Voltage", F(c.Num("I")*c.Num("R"),"V"))],
                _ => [new("Power", F(c.Num("V")*c.Num("V")/c.Num("R"),"W")), new("Current", F(c.Num("V")/c.Num("R"),"A"))],
            }},
        new() { Name = "Series resistance", Category = "DC circuits", Formula = "R_T = R1 + R2 + …",
            Inputs = [new("list","Resistor values (comma separated)","1k, 2.2k, 330","Ω",isText:true)],
            Compute = c => [new("Total resistance", F(c.List("list").Sum(),"Ω"))] },
        new() { Name = "Parallel resistance", Category = "DC circuits", Formula = "1/R_T = 1/R1 + 1/R2 + …",
            Inputs = [new("list","Resistor values (comma separated)","1k, 1k, 2k","Ω",isText:true)],
            Compute = c => [new("Equivalent resistance", Par(c.List("list")))] },
        new() { Name = "Voltage divider", Category = "DC circuits", Formula = "Vout = Vin × R2 / (R1 + R2)",
            Help = "Leave the load blank (or 0) for an unloaded divider.",
            Inputs = [new("vin","Input voltage","12","V"), new("r1","R1 (top)","1k","Ω"), new("r2","R2 (bottom)","2k","Ω"),
                      new("rl","Load resistance (optional)","","Ω")],
            Compute = c => { double vin=c.Num("vin"), r1=c.Num("r1"), r2=c.Num("r2"), rl=c.NumOr("rl",0);
                // A load sits in parallel with R2, so the bottom leg becomes R2‖RL. Example: R2 =
                // 2k with RL = 2k gives 1k. NumOr's fallback of 0 selects plain R2.
                double rbot = rl>0 ? (r2*rl)/(r2+rl) : r2;
                // The same current flows through R1 and the bottom leg; with the defaults it is 12
                // V / 3 kΩ = 4 mA.
                double iDiv = vin/(r1+rbot);
                // The output is the drop across the bottom leg: 4 mA × 2k = 8 V with the defaults.
                // Total power is 12 V × 4 mA = 48 mW.
                var outs = new List<CalcOutput>{ new("Output voltage", F(iDiv*rbot,"V")), new("Divider current", F(iDiv,"A")),
                    new("Drop across R1", F(iDiv*r1,"V")), new("Total power", F(vin*iDiv,"W")) };
                // The unloaded figure is added only when a load is given, so the loading effect
                // can be compared.
                if (rl>0) outs.Add(new CalcOutput("Unloaded output (for comparison)", F(vin*r2/(r1+r2),"V")));
                return outs; } },
        new() { Name = "Current divider", Category = "DC circuits", Formula = "I_n = I_T × R_eq / R_n",
            Inputs = [new("it","Total current","10m","A"), new("list","Branch resistances","1k, 2k, 4k","Ω",isText:true)],
            Compute = c => { var rs=c.List("list"); double it=c.Num("it"); double req=1/rs.Sum(x=>1/x);
                // Each branch carries I_T·R_eq/R_n. With the defaults, 1/R_eq = 0.00175, so R_eq ≈
                // 571.4 Ω and the branches carry about 5.714, 2.857 and 1.429 mA, which sum to 10
                // mA. Labels are numbered from 1, and Prepend puts R_eq first.
                return rs.Select((r,k)=>new CalcOutput($"I through R{k+1} ({F(r,"Ω",3)})", F(it*req/r,"A")))
                    .Prepend(new CalcOutput("Equivalent resistance", F(req,"Ω"))); } },
        new() { Name = "LED series resistor", Category = "Components", Formula = "R = (Vs − Vf) / I_F",
            Inputs = [new("vs","Supply voltage","5","V"), new("vf","LED forward voltage","2.0","V"), new("if","LED current","20m","A")],
            Compute = c => { double rCalc=(c.Num("vs")-c.Num("vf"))/c.Num("if"); double e24=NextE24(rCalc);
                // The current is recomputed from the rounded-up E24 value, so it never exceeds the
                // requested current for a positive drop. Defaults: (5 − 2)/0.02 = 150 Ω, already
                // E24, so i = 20 mA and p = 0.0004 × 150 = 60 mW.
                double i=(c.Num("vs")-c.Num("vf"))/e24; double p=i*i*e24;
                // Picks the smallest common rating at least twice the dissipation, or 10 W if none
                // fits. Example: 2 × 0.06 = 0.12 W selects 0.125 W.
                double stdP = new[]{0.125,0.25,0.5,1,2,5}.FirstOrDefault(x=>x>=2*p,10);
                return [new("Calculated resistance", F(rCalc,"Ω")), new("Next standard (E24) value", F(e24,"Ω",3)),
                        new("Actual LED current", F(i,"A")), new("Resistor dissipation", F(p,"W")),
                        new("Suggested rating (2× margin)", $"{stdP} W")]; } },
        // ============================== color codes ==============================
        new() { Name = "Resistor color code (4-band)", Category = "Components",
            Inputs = [new("b1","Band 1 (digit)","1",choices:Colors),new("b2","Band 2 (digit)","0",choices:Colors),
                      new("m","Band 3 (multiplier)","2",choices:MultColors),new("t","Band 4 (tolerance)","6",choices:TolColors)],
            Compute = c => { double v=(c.Choice("b1")*10+c.Choice("b2"))*MultValues[c.Choice("m")]; double tol=TolValues[c.Choice("t")];
                // The value comes from two digit bands times the multiplier table entry. Defaults:
                // Brown, Black, Red, Gold give (1·10 + 0)·100 = 1 kΩ ±5%, with a range of 950 Ω to
                // 1.05 kΩ.
                return [new("Resistance", $"{F(v,"Ω")} ±{tol}%"),
                        new("Acceptable range", $"{F(v*(1-tol/100),"Ω")} to {F(v*(1+tol/100),"Ω")}")]; } },
        new() { Name = "Resistor color code (5/6-band)", Category = "Components",
            Inputs = [new("b1","Band 1 (digit)","1",choices:Colors),new("b2","Band 2 (digit)","0",choices:Colors),
                      new("b3","Band 3 (digit)","0",choices:Colors),new("m","Band 4 (multiplier)","1",choices:MultColors),
                      new("t","Band 5 (tolerance)","0",choices:TolColors),new("tc","Band 6 (temp. coefficient, optional)","1",choices:TempcoColors)],
            Compute = c => { double v=(c.Choice("b1")*100+c.Choice("b2")*10+c.Choice("b3"))*MultValues[c.Choice("m")];
                // Three digit bands form the significand. The defaults 1, 0, 0 give 100, times
                // Brown ×10, which is 1 kΩ at Brown ±1%.
                double tol=TolValues[c.Choice("t")];
                var outs = new List<CalcOutput>{ new("Resistance", $"{F(v,"Ω")} ±{tol}%"),
                    new("Acceptable range", $"{F(v*(1-tol/100),"Ω")} to {F(v*(1+tol/100),"Ω")}") };
                // Appended unconditionally, echoing whichever tempco label is selected.
                outs.Add(new CalcOutput("Temperature coefficient (6-band)", TempcoColors[c.Choice("tc")]));
                return outs; } },
        new() { Name = "Value → color bands", Category = "Components", Help = "Finds the 4-band and 5-band colors for a resistor value.",
            Inputs = [new("r","Resistance","4.7k","Ω")],
            Compute = c => { double r=c.Num("r"); string Bands(int digits) {
                    // The exponent is chosen so that r/10^exp has the requested number of digits.
                    // Example: r = 4700 with 2 digits gives floor(3.67) − 1 = 2 and mantissa 47,
                    // so the bands are Yellow – Violet – Red; with 3 digits they are 470 and
                    // Brown.
                    int exp = (int)Math.Floor(Math.Log10(r)) - (digits-1);
                    long mant = (long)Math.Round(r/Math.Pow(10,exp));
                    // Rounding can carry into an extra digit. Example: 9960 with 2 digits rounds
                    // 99.6 to 100, which is corrected to mantissa 10 with exponent 3, giving Brown
                    // – Black – Orange.
                    if (mant >= Math.Pow(10,digits)) { mant/=10; exp++; }
                    string digs = mant.ToString().PadLeft(digits,'0');
                    // Each character '0'–'9' becomes an index into Colors by subtracting '0'.
                    var dig = digs.Select(ch=>Colors[ch-'0']);
                    // Exponents 0–9 reuse the digit colours as the multiplier; −1 and −2 are Gold
                    // and Silver. Example: 4.7 with 3 digits gives exponent −2, so the bands read
                    // Yellow – Violet – Black – Silver. Any other exponent shows "?".
                    string mult = exp>=0 && exp<=9 ? Colors[exp] : exp==-1 ? "Gold" : exp==-2 ? "Silver" : "?";
                    return string.Join(" – ", dig.Append(mult)); }
                // The tolerance band is left as literal text because a bare value does not
                // determine it.
                return [new("4-band (2 digits + multiplier)", $"{Bands(2)} – tolerance"),
                        new("5-band (3 digits + multiplier)", $"{Bands(3)} – tolerance")]; } },
        new() { Name = "SMD resistor code", Category = "Components", Help = "Three-digit (472), four-digit (4702), R-notation (4R7) or EIA-96 (01C).",
            Inputs = [new("code","Marking","472",isText:true)],
            Compute = c => { string code=c.Str("code").Trim().ToUpperInvariant();
                // The branches run in order, so a three-character code of two digits plus any
                // letter is tried as EIA-96 first. A code such as 47R is therefore read as
                // Eia96[46] × 0.01, not through the R-notation branch. Upper-casing lets lowercase
                // letters match.
                double v;
                // Only indices 01–96 qualify. A code like 00A fails here and in the later
                // branches, so it ends in "Unrecognized code."
                if (code.Length==3 && char.IsLetter(code[2]) && int.TryParse(code[..2], out int idx) && idx is>=1 and <=96)
                { double mult = code[2] switch { 'Z'=>0.001,'R'or'Y'=>0.01,'S'or'X'=>0.1,'A'=>1, 'B'or'H'=>10,'C'=>100,'D'=>1000,'E'=>10000,'F'=>100000,
                        _=>throw new FormatException("Unknown EIA-96 multiplier letter.") };
                  // Example: 01C is Eia96[0] = 100 × 100 = 10 kΩ.
                  v = Eia96[idx-1]*mult; }
                // Otherwise R marks the decimal point, so 4R7 → 4.7 and R47 → 0.47. A malformed
                // string makes double.Parse throw.
                else if (code.Contains('R')) v = double.Parse(code.Replace('R','.'), CultureInfo.InvariantCulture);
                else if ((code.Length==3||code.Length==4) && code.All(char.IsDigit))
                    v = int.Parse(code[..(code.Length-1)])*Math.Pow(10,code[^1]-'0');
                else throw new FormatException("Unrecognized code.");
                // In every branch v is in ohms. For the digit forms the last digit is a power of
                // ten, so 472 → 47 × 10² = 4.7 kΩ and 4702 → 470 × 10² = 47 kΩ.
                return [new("Resistance", F(v,"Ω"))]; } },
        // ============================== capacitors ==============================
        new() { Name = "Capacitor code", Category = "Components", Help = "Three-digit code in picofarads, e.g. 104 = 10 × 10⁴ pF.",
            Inputs = [new("code","Marking","104",isText:true)],
            Compute = c => { string code=new(c.Str("code").Trim().TakeWhile(char.IsDigit).ToArray());
                // Only the leading digits are kept, so a tolerance suffix such as 104K reads as
                // 104. Non-digit input leaves fewer than two digits and is rejected here.
                if (code.Length<2) throw new FormatException("Enter a code such as 104 or 472.");
                // Three digits are read as two digits × 10^third, so 104 → 10 × 10⁴ = 100 000 pF =
                // 100 nF; a third digit 8 or 9 means × 0.01 or × 0.1. Two digits or more than three
                // are read as plain picofarads.
                double pf = code.Length==3 ? int.Parse(code[..2])*(code[2] switch { '8'=>0.01, '9'=>0.1, var d=>Math.Pow(10,d-'0') }) : int.Parse(code);
                // Example: 104 is 100 000 pF, shown as 100 nF and 0.1 µF; multiplying by 1e-12
                // converts to farads for F.
                return [new("Capacitance", F(pf*1e-12,"F")), new("In pF", $"{pf:#,0.##} pF"),
                        new("In nF", $"{pf/1000:#,0.###} nF"), new("In µF", $"{pf/1e6:0.######} µF")]; } },
        new() { Name = "Series / parallel capacitance", Category = "Components",
            Formula = "Parallel: C_T = C1 + C2 …   Series: 1/C_T = 1/C1 + 1/C2 …",
            Inputs = [new("list","Capacitor values","10u, 22u, 47u","F",isText:true)],
            Compute = c => { var cs=c.List("list"); return [new("Parallel total", F(cs.Sum(),"F")), new("Series total", F(1/cs.Sum(x=>1/x),"F"))]; } },
        new() { Name = "RC time constant", Category = "AC & timing", Formula = "τ = R × C",
            Inputs = [new("r","Resistance","10k","Ω"), new("c","Capacitance","100u","F"), new("v","Source voltage","12","V")],
            Compute = c => { double tau=c.Num("r")*c.Num("c"); double v=c.Num("v");
                // Defaults: τ = 10k × 100 µ = 1 s. The factors 0.632 and 0.368 are 1 − e⁻¹ and e⁻¹
                // of the source voltage, and the energy is ½·100 µ·12² = 7.2 mJ.
                return [new("Time constant τ", F(tau,"s")), new("Full charge ≈ 5τ", F(5*tau,"s")),
                        new("Voltage at 1τ (charging)", F(v*0.632,"V")), new("Voltage at 1τ (discharging)", F(v*0.368,"V")),
                        new("Stored energy at full charge", F(0.5*c.Num("c")*v*v,"J"))]; } },
        new() { Name = "RL time constant", Category = "AC & timing", Formula = "τ = L / R",
            Inputs = [new("l","Inductance","10m","H"), new("r","Resistance","100","Ω")],
            Compute = c => [new("Time constant τ", F(c.Num("l")/c.Num("r"),"s")), new("Settling ≈ 5τ", F(5*c.Num("l")/c.Num("r"),"s"))] },
        new() { Name = "Reactance", Category = "AC & timing", Formula = "Xc = 1/(2πfC)    XL = 2πfL",
            Inputs = [new("f","Frequency","60","Hz"), new("c","Capacitance (optional)","10u","F"), new("l","Inductance (optional)","100m","H")],
            Compute = c => { double f=c.Num("f"); var outs=new List<CalcOutput>();
                // Each reactance is listed only when its part value is positive, so leaving both
                // out returns an empty list. Defaults at 60 Hz: Xc ≈ 265.3 Ω and XL ≈ 37.70 Ω.
                if (c.NumOr("c",0)>0) outs.Add(new("Capacitive reactance Xc", F(1/(2*Math.PI*f*c.Num("c")),"Ω")));
                if (c.NumOr("l",0)>0) outs.Add(new("Inductive reactance XL", F(2*Math.PI*f*c.Num("l"),"Ω")));
                return outs; } },
        new() { Name = "Series RLC impedance", Category = "AC & timing", Formula = "Z = √(R² + (XL − Xc)²)",
            Inputs = [new("r","Resistance","100","Ω"), new("l","Inductance (0 if none)","0","H"), new("c","Capacitance (0 if none)","10u","F"), new("f","Frequency","60","Hz")],
            Compute = c => { double f=c.Num("f"), r=c.Num("r"); double xl=2*Math.PI*f*c.NumOr("l",0);
                // A capacitance of 0 means no capacitor, giving Xc = 0 rather than an infinite
                // reactance.
                double xc = c.NumOr("c",0)>0 ? 1/(2*Math.PI*f*c.NumOr("c",0)) : 0;
                // Atan2 keeps the sign of the net reactance, so the phase is negative when
                // capacitive. Defaults: x ≈ −265.3 Ω, so |Z| ≈ 283.5 Ω and the phase is about
                // −69.4°.
                double x = xl-xc; double z = Math.Sqrt(r*r+x*x); double phase = Math.Atan2(x,r)*180/Math.PI;
                // The power factor is cos(phase), which equals R/|Z|: about 0.353 with the
                // defaults.
                return [new("Impedance |Z|", F(z,"Ω")), new("Phase angle", $"{phase:0.0}° ({(x>0?"inductive":x<0?"capacitive":"resistive")})"),
                        new("Power factor", $"{Math.Cos(phase*Math.PI/180):0.000}")]; } },
        new() { Name = "RC / RL filter cutoff", Category = "AC & timing", Formula = "fc = 1/(2πRC)    fc = R/(2πL)",
            Inputs = [new("type","Filter type","0",choices:["RC","RL"]), new("r","Resistance","10k","Ω"), new("x","C or L","10n","F / H")],
            Compute = c => { double fc = c.Choice("type")==0 ? 1/(2*Math.PI*c.Num("r")*c.Num("x")) : c.Num("r")/(2*Math.PI*c.Num("x"));
                // Choice 0 treats the shared input as C and choice 1 as L. Defaults:
                // 1/(2π·10k·10n) ≈ 1.592 kHz. The attenuation row is fixed text.
                return [new("Cutoff frequency (−3 dB)", F(fc,"Hz")), new("Attenuation one decade beyond", "≈ −20 dB (first order)")]; } },
        new() { Name = "LC resonant frequency", Category = "AC & timing", Formula = "f₀ = 1 / (2π√(LC))",
            Inputs = [new("l","Inductance","100u","H"), new("c","Capacitance","100n","F")],
            Compute = c => [new("Resonant frequency", F(1/(2*Math.PI*Math.Sqrt(c.Num("l")*c.Num("c"))),"Hz"))] },
        new() { Name = "Transformer ratio", Category = "AC & timing", Formula = "Vs/Vp = Ns/Np = Ip/Is",
            Inputs = [new("vp","Primary voltage","120","V"), new("np","Primary turns","1000"), new("ns","Secondary turns","100"),
                      new("is","Secondary current (optional)","1","A")],
            Compute = c => { double ratio=c.Num("ns")/c.Num("np");
                // The ratio is Ns/Np: the defaults give 0.1, so 120 V becomes 12 V, shown as 10 :
                // 1.
                var outs=new List<CalcOutput>{ new("Secondary voltage", F(c.Num("vp")*ratio,"V")), new("Turns ratio (Np:Ns)", $"{1/ratio:0.###} : 1") };
                // An ideal transformer scales current inversely to voltage, so Ip = Is·Ns/Np = 1 A
                // × 0.1 = 0.1 A. The row is added only for a positive Is.
                if (c.NumOr("is",0)>0) outs.Add(new("Primary current (ideal)", F(c.NumOr("is",0)*ratio,"A")));
                return outs; } },
        new() { Name = "Op-amp gain", Category = "Analog", Formula = "Inverting: Av = −Rf/Rin    Non-inverting: Av = 1 + Rf/Rin",
            Inputs = [new("type","Configuration","0",choices:["Inverting","Non-inverting"]),new("rf","Feedback resistor Rf","100k","Ω"),
                      new("rin","Input resistor Rin","10k","Ω"), new("vin","Input voltage","0.1","V")],
            Compute = c => { double av = c.Choice("type")==0 ? -c.Num("rf")/c.Num("rin") : 1+c.Num("rf")/c.Num("rin");
                // Defaults (inverting): −100k/10k = −10 and an output of −1 V. The dB figure uses
                // |Av|, so it is 20 dB for either sign; non-inverting would give 11.
                return [new("Voltage gain Av", $"{av:0.###}"), new("Gain in dB", $"{20*Math.Log10(Math.Abs(av)):0.0} dB"),
                        new("Output voltage", F(av*c.Num("vin"),"V"))]; } },
        new() { Name = "RMS / peak conversion", Category = "AC & timing",
            Formula = "Sine: Vrms = Vpk/√2   Square: Vrms = Vpk   Triangle: Vrms = Vpk/√3",
            Inputs = [new("shape","Waveform","0",choices:["Sine","Square","Triangle / sawtooth"]),
                      new("given","Value given as","0",choices:["Peak","Peak-to-peak","RMS"]),new("v","Value","120","V")],
            Compute = c => { double k = c.Choice("shape")==0 ? Math.Sqrt(2) : c.Choice("shape")==1 ? 1 : Math.Sqrt(3);
                // k is the peak-to-RMS ratio of the waveform. The input is converted to peak
                // first: peak-to-peak is halved and RMS is multiplied by k. Example: 120 V peak
                // sine gives about 84.85 V RMS.
                double raw=c.Num("v"); double pk = c.Choice("given")==0 ? raw : c.Choice("given")==1 ? raw/2 : raw*k;
                // The rectified average is 2/π of peak for sine (about 76.39 V for 120 V), peak
                // for square, and half of peak for triangle.
                return [new("Peak", F(pk,"V")), new("Peak-to-peak", F(2*pk,"V")), new("RMS", F(pk/k,"V")),
                        new("Average (rectified)", F(c.Choice("shape")==0 ? pk*2/Math.PI : c.Choice("shape")==1 ? pk : pk/2,"V"))]; } },
        new() { Name = "Frequency ↔ period", Category = "AC & timing", Formula = "f = 1/T",
            Inputs = [new("v","Frequency (Hz) or period (s)","60",isText:true), new("is","The value is a","0",choices:["Frequency","Period"])],
            Compute = c => { double v=c.Num("v");
                // The same 1/v gives either direction. Only the frequency case adds ω = 2πf, about
                // 376.991 rad/s for 60 Hz.
                return c.Choice("is")==0 ? [new("Period", F(1/v,"s")), new("Angular frequency ω", $"{2*Math.PI*v:0.###} rad/s")]
                                         : [new("Frequency", F(1/v,"Hz"))]; } },
        new() { Name = "PWM duty cycle", Category = "Digital", Formula = "V_avg = V_pk × D",
            Inputs = [new("v","Pulse amplitude","12","V"), new("d","Duty cycle (%)","25"), new("f","Frequency","20k","Hz")],
            Compute = c => { double d=c.Num("d")/100; double period=1/c.Num("f");
                // The duty input is a percentage. Defaults: 12 V × 0.25 = 3 V average, with a 50
                // µs period split into 12.5 µs on and 37.5 µs off.
                return [new("Average voltage", F(c.Num("v")*d,"V")), new("On time", F(period*d,"s")),
                        new("Off time", F(period*(1-d),"s")), new("Period", F(period,"s"))]; } },
        new() { Name = "Number conversion", Category = "Digital", Help = "Prefix hex with 0x and binary with 0b, or choose the base.",
            Inputs = [new("n","Number","0x3F",isText:true), new("base","Input base","0",choices:["Auto (0x / 0b prefixes)","Decimal","Hexadecimal","Binary"])],
            Compute = c => { string t=c.Str("n").Trim().Replace("_","").Replace(" ","");
                // An explicit base choice wins. In Auto mode a 0x or 0b prefix selects the base,
                // otherwise decimal; underscores and spaces are removed first.
                int b = c.Choice("base")==1?10:c.Choice("base")==2?16:c.Choice("base")==3?2:(t.StartsWith("0x",StringComparison.OrdinalIgnoreCase)?16:t.StartsWith("0b",StringComparison.OrdinalIgnoreCase)?2:10);
                // The prefix is stripped only when it matches the chosen base, so with Decimal
                // selected, "0x10" keeps its prefix and fails to parse.
                if ((b==16 && t.StartsWith("0x",StringComparison.OrdinalIgnoreCase)) || (b==2 && t.StartsWith("0b",StringComparison.OrdinalIgnoreCase))) t=t[2..];
                // Any parse failure, including overflow of 64 bits, is rethrown as a
                // FormatException that quotes the original input. In base 16 or 2, Convert.ToInt64
                // reads 64-bit patterns as two's complement.
                long n; try { n=Convert.ToInt64(t,b); } catch { throw new FormatException($"“{c.Str("n")}” is not a valid {(b==16?"hexadecimal":b==2?"binary":"decimal")} number."); }
                // The binary string is padded to a multiple of four: 0x3F is 111111, which has
                // length 6, so it pads to 8 as 00111111.
                string bin=Convert.ToString(n,2).PadLeft((Convert.ToString(n,2).Length+3)/4*4,'0');
                // The padded string is split into four-bit groups, for example 0011 1111.
                var nibbles=Enumerable.Range(0,bin.Length/4).Select(i=>bin.Substring(i*4,4));
                // Bits needed uses the unpadded length, so 0x3F reports 6 bits alongside 63 and
                // 0x3F.
                return [new("Decimal", $"{n:#,0}"), new("Hexadecimal", $"0x{n:X}"), new("Binary", string.Join(" ",nibbles)),
                        new("Bits needed", Convert.ToString(n,2).Length.ToString())]; } },
        new() { Name = "Decibels", Category = "Analog", Formula = "dB = 20·log(V2/V1)   dB = 10·log(P2/P1)",
            Inputs = [new("type","Ratio of","0",choices:["Voltages","Powers"]),new("a","Reference (V1 or P1)","1"),new("b","Measured (V2 or P2)","10")],
            Compute = c => { double r=c.Num("b")/c.Num("a"); double db=(c.Choice("type")==0?20:10)*Math.Log10(r);
                // Voltage ratios use 20·log and power ratios 10·log. The default ratio of 10 gives
                // 20 dB or 10 dB.
                return [new("Gain / loss", $"{db:0.##} dB"), new("Ratio", $"{r:0.####}")]; } },
        new() { Name = "Battery runtime", Category = "Power", Formula = "t = (capacity × usable %) / load current",
            Inputs = [new("cap","Capacity (mAh)","2500"),new("load","Load current","250m","A"),new("use","Usable capacity (%)","80")],
            Compute = c => { double ah=c.Num("cap")/1000*c.Num("use")/100; double h=ah/c.Num("load");
                // Converts mAh to Ah and scales by the usable fraction. Defaults: 2.5 Ah × 0.8 = 2
                // Ah, and 2 Ah / 0.25 A = 8 h (480 min).
                return [new("Estimated runtime", $"{h:0.##} h ({h*60:0} min)")]; } },
        new() { Name = "Power supply efficiency", Category = "Power", Formula = "η = P_out / P_in",
            Inputs = [new("vi","Input voltage","24","V"),new("ii","Input current","0.6","A"),new("vo","Output voltage","5","V"),new("io","Output current","2.4","A")],
            Compute = c => { double pin=c.Num("vi")*c.Num("ii"), pout=c.Num("vo")*c.Num("io");
                // Defaults: 14.4 W in and 12 W out give 83.3% efficiency and 2.4 W of heat.
                return [new("Input power", F(pin,"W")), new("Output power", F(pout,"W")), new("Efficiency", $"{100*pout/pin:0.#}%"),
                        new("Heat dissipated", F(pin-pout,"W"))]; } },
        new() { Name = "Wire voltage drop", Category = "Power", Help = "Copper at 20 °C. Length is one-way; the calculation includes the return conductor.",
            Inputs = [new("awg","Wire gauge (AWG)","2",choices:Enumerable.Range(0,15).Select(i=>$"AWG {8+i*2}").ToArray()),
                      new("len","One-way length (m)","10"),new("i","Current","5","A"),new("v","Source voltage","12","V")],
            Compute = c => { int awgNo = 8+c.Choice("awg")*2; double d = 127/1e6 * Math.Pow(92, (36-awgNo)/39.0);
                // The diameter above follows the AWG formula 0.127 mm × 92^((36 − n)/39), with
                // choice i meaning AWG 8 + 2i. The resistance is ρ·(2·length)/area to include the
                // return conductor. Default AWG 12: about 2.052 mm, which gives about 0.104 Ω over
                // the 20 m loop.
                double area = Math.PI*d*d/4; double rho=1.724e-8; double r = rho/area*c.Num("len")*2;
                // Defaults: 0.104 Ω × 5 A ≈ 0.52 V, about 4.3% of 12 V, with about 2.6 W lost.
                double drop = r*c.Num("i");
                // The diameter is shown in millimetres, converted from metres.
                return [new("Conductor diameter", $"{d*1000:0.###} mm"), new("Loop resistance", F(r,"Ω")),
                        new("Voltage drop", F(drop,"V")), new("Drop as % of source", $"{100*drop/c.Num("v"):0.##}%"),
                        new("Power lost in wire", F(drop*c.Num("i"),"W"))]; } },
        new() { Name = "Measurement uncertainty", Category = "Test equipment",
            Formula = "± (% of reading + counts × resolution)",
            Inputs = [new("rd","Reading","12.00"), new("pct","Accuracy (% of reading)","0.5"),
                      new("cnt","Counts","2"), new("res","Resolution (last digit)","0.01")],
            Compute = c => { double rd=c.Num("rd"); double u=Math.Abs(rd)*c.Num("pct")/100+c.Num("cnt")*c.Num("res");
                // Taking the absolute value keeps the uncertainty positive for negative readings.
                // Defaults: 12 × 0.5% = 0.06, plus 2 × 0.01, gives ±0.08, so the true value lies
                // between 11.92 and 12.08, a relative ±0.667%.
                return [new("Uncertainty", $"± {u:0.####}"), new("True value lies between", $"{rd-u:0.####} and {rd+u:0.####}"),
                        new("Relative", $"± {100*u/Math.Abs(rd):0.###}%")]; } },
        new() { Name = "Capacitor stored energy", Category = "Safety", Formula = "E = ½ C V²",
            Inputs = [new("c","Capacitance","1000u","F"),new("v","Voltage","170","V"),new("r","Bleeder resistor (optional)","10k","Ω")],
            Compute = c => { double e=0.5*c.Num("c")*c.Num("v")*c.Num("v");
                // Defaults: ½ × 1000 µF × 170² = 14.45 J.
                var outs=new List<CalcOutput>{new("Stored energy", F(e,"J"))}; double r=c.NumOr("r",0);
                // Rows are added only for a positive bleeder. 5τ = 5 × 10k × 1000 µ = 50 s, and
                // the peak power at full voltage is 170²/10k = 2.89 W.
                if (r>0) { outs.Add(new("Bleed-down to < 1% (≈ 5τ)", F(5*r*c.Num("c"),"s"))); outs.Add(new("Peak bleeder power", F(c.Num("v")*c.Num("v")/r,"W"))); }
                // The thresholds are strict: above 10 J is dangerous, and above 0.25 J up to
                // exactly 10 J is a shock hazard. The defaults of 14.45 J land in the first band.
                outs.Add(new("Hazard note", e>10?"Dangerous – can cause serious injury":e>0.25?"Painful shock / burn hazard":"Low energy, still discharge before handling"));
                return outs; } },
        new() { Name = "Leakage current (medical)", Category = "Safety",
            Help = "Compares a measured leakage reading with common IEC 60601-1 normal-condition limits. Always follow your facility's policy and the manufacturer's procedure.",
            Inputs = [new("type","Measurement","0",choices:["Touch (enclosure) current","Patient leakage – Type B/BF","Patient leakage – Type CF"]),
                      new("i","Measured current","45u","A")],
            Compute = c => { double limit = c.Choice("type")==0 ? 100e-6 : c.Choice("type")==1 ? 100e-6 : 10e-6;
                // Touch current and Type B/BF share a 100 µA limit; Type CF uses 10 µA.
                double m=c.Num("i");
                // The comparison is inclusive, so a reading equal to the limit passes. Defaults:
                // 45 µA against 100 µA is within the limit, at 45%.
                return [new("Normal-condition limit", F(limit,"A")), new("Result", m<=limit ? "✓ Within limit" : "✗ Exceeds limit – remove from service and investigate"),
                        new("Reading as % of limit", $"{100*m/limit:0}%")]; } },
    };
}
