/*
 * Checks the rules the services rely on: unit parsing and formatting in Eng, how FromDef reads
 * each question type, how Next keeps to a skill filter and falls back, the skill cooldown set by
 * Remember, and the error messages from CalcContext. Parse turns a failed parse into NaN, and Def
 * builds a question definition whose answer is parsed as JSON.
 */
using System.Text.Json;
using BBTT.Models;
using BBTT.Services;
using Xunit;

namespace BBTT.Tests;

/// <summary>The rules the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// A failed parse returns NaN, so comparing it to any expected number fails.
    /// </summary>
    private static double Parse(string text, string unit, string? display = null) =>
        Eng.TryParse(text, unit, display, out double v) ? v : double.NaN;

    [Fact]
    public void Eng_parses_prefixes_aliases_and_bare_numbers_and_formats_with_prefixes()
    {
        Assert.Equal(4700, Parse("4.7k", "Ω"), 9);
        Assert.Equal(1e-7, Parse("100n", "F"), 15);
        Assert.Equal(1e6, Parse("1meg", "Ω"), 9);
        Assert.Equal(2000, Parse("2KHz", "Hz"), 9);
        Assert.Equal(4700, Parse("4.7 kOhms", "Ω"), 9);
        Assert.Equal(5, Parse("5seconds", "s"), 9);
        // A trailing R is accepted as ohms, but "1kR", which has both a prefix and R, is rejected.
        Assert.Equal(330, Parse("330R", "Ω"), 9);
        Assert.False(Eng.TryParse("1kR", "Ω", null, out _));
        // The comma is read as a thousands separator, so "1,000" gives 1000.
        Assert.Equal(1000, Parse("1,000", "V"), 9);
        // A bare number is scaled by the display unit: 4.7 in kΩ gives 4700 Ω.
        Assert.Equal(4700, Parse("4.7", "Ω", "kΩ"), 9);
        Assert.Equal(0.005, Parse("5", "A", "mA"), 12);
        Assert.False(Eng.TryParse("five", "V", null, out _));
        Assert.True(Eng.TryParseAny("12mA", out double any) && Math.Abs(any - 0.012) < 1e-12);

        Assert.Equal("75 kW", Eng.Format(75000, "W"));
        // 999.7 W is expected to be shown as 0.9997 kW.
        Assert.Equal("0.9997 kW", Eng.Format(999.7, "W"));
        Assert.Equal("0.05 pF", Eng.Format(5e-14, "F"));
        Assert.Equal("0 V", Eng.Format(0, "V"));
        Assert.Equal("2 kV", Eng.FormatIn(2000, "kV", "V"));
        Assert.Equal("123,456", Eng.Sig(123456));
        // Matches compares relative to the expected value: 4800 is about 2.1 % away from 4700 and
        // passes at 0.05, while 5000 is about 6.4 % away and fails.
        Assert.True(Eng.Matches(4800, 4700, 0.05));
        Assert.False(Eng.Matches(5000, 4700, 0.05));
    }

    /// <summary>
    /// A question built with this module takes dc as its skill when none is given.
    /// </summary>
    private static readonly TrainingModule Dc = new() { Id = "m03", Subject = "dc", Title = "DC" };

    private static QuestionDef Def(string type, string answer) =>
        new() { Id = "t-" + type, Type = type, Answer = JsonDocument.Parse(answer).RootElement };

    [Fact]
    public void FromDef_reads_each_question_type()
    {
        var engine = new QuestionEngine(Core.Content);

        var tf = engine.FromDef(Def("TF", "true"), Dc);
        Assert.Equal((QuestionType.TrueFalse, 0, "dc"), (tf.Type, tf.CorrectIndex, tf.Skill));
        // Type names are matched without regard to case; a JSON true gives index 0, while the
        // string "true" gives index 1.
        Assert.Equal(1, engine.FromDef(Def("tf", "\"true\""), Dc).CorrectIndex);

        var num = Def("numeric", "4700");
        num.Unit = "Ω";
        var n = engine.FromDef(num, Dc);
        // A numeric definition gets a default tolerance of 0.02 and takes its display unit from
        // Unit.
        Assert.Equal((QuestionType.Numeric, 4700.0, 0.02, "Ω"), (n.Type, n.NumericAnswer, n.Tolerance, n.DisplayUnit));

        var match = Def("match", "0");
        // Pairs with fewer than two items are dropped, and items beyond the second are ignored.
        match.Pairs = new() { new() { "R", "Ω" }, new() { "lone" }, new() { "C", "F", "extra" } };
        Assert.Equal(new[] { ("R", "Ω"), ("C", "F") }, engine.FromDef(match, Dc).Pairs);

        var seq = Def("sequence", "0");
        seq.Items = new() { "Unplug", "Discharge", "Verify 0 V" };
        Assert.Equal(seq.Items, engine.FromDef(seq, Dc).SequenceCorrect);

        // Choices that include "All of the above" stay in their written order across ten builds.
        var mc = Def("mc", "3");
        mc.Choices = new() { "Gloves", "Glasses", "Isolation", "All of the above" };
        for (int i = 0; i < 10; i++)
        {
            var q = engine.FromDef(mc, Dc);
            Assert.Equal(mc.Choices, q.Choices);
            Assert.Equal(3, q.CorrectIndex);
        }
        // Plain choices may be shuffled, but CorrectIndex still points at "d".
        mc.Choices = new() { "a", "b", "c", "d" };
        var shuffled = engine.FromDef(mc, Dc);
        Assert.Equal("d", shuffled.Choices[shuffled.CorrectIndex]);
    }

    [Fact]
    public void Next_keeps_to_the_given_skills_and_falls_back_when_nothing_is_fresh()
    {
        var engine = new QuestionEngine(Core.Content);
        // With a skill filter, all thirty draws stay on "series".
        for (int i = 0; i < 30; i++)
            Assert.Equal("series", engine.Next("dc", 2, new List<string>(), new[] { "series" }).Skill);

        // Every authored prefixes item and the prefixes generator already seen: still a prefixes question.
        var seen = Core.Content.Modules.SelectMany(m => m.Questions).Where(q => q.Skill == "prefixes").Select(q => q.Id)
            .Append("gen:prefixes").ToList();
        // Once every prefixes item has been seen, Next still returns a prefixes question rather
        // than switching skills.
        for (int i = 0; i < 10; i++)
            Assert.Equal("prefixes", engine.Next("fundamentals", 1, seen, new[] { "prefixes" }).Skill);
    }

    [Fact]
    public void Remember_suppresses_a_light_skill_for_its_cooldown()
    {
        var engine = new QuestionEngine(Core.Content);
        var recent = new List<string>();
        // Remembering a question with a gen: key adds a skill:number-systems marker to the recent
        // list.
        QuestionEngine.Remember(recent, new Question { Key = "gen:number-systems", Skill = "number-systems" }, 3);
        Assert.Contains("skill:number-systems", recent);
        for (int i = 0; i < 20; i++)
            Assert.NotEqual("number-systems", engine.Next("digital", 1, recent).Skill);
        Assert.Equal("number-systems", engine.Next("digital", 1, recent, new[] { "number-systems" }).Skill);

        // With a limit of 3, the marker survives two more entries and is gone after the third.
        QuestionEngine.Remember(recent, new Question { Key = "a", Skill = "logic-gates" }, 3);
        QuestionEngine.Remember(recent, new Question { Key = "b", Skill = "logic-gates" }, 3);
        Assert.Contains("skill:number-systems", recent);
        QuestionEngine.Remember(recent, new Question { Key = "c", Skill = "logic-gates" }, 3);
        Assert.DoesNotContain("skill:number-systems", recent);
    }

    [Fact]
    public void CalcContext_names_the_field_it_cannot_read()
    {
        var c = new CalcContext(new() { ["R"] = "abc", ["list"] = "1k, x", ["blank"] = "" });
        // The parse error quotes the field name for Num and the bad list item for List. A blank
        // field falls back to the NumOr default, and a missing Choice reads as 0.
        Assert.Contains("“R”", Assert.Throws<FormatException>(() => c.Num("R")).Message);
        Assert.Contains("“x”", Assert.Throws<FormatException>(() => c.List("list")).Message);
        Assert.Equal(7, c.NumOr("blank", 7));
        Assert.Equal(0, c.Choice("missing"));
    }
}
