/*
 * Picks training questions from two sources: fixed question definitions read from the content
 * repository's modules, and a list of randomized generators registered in the constructor. Callers
 * pass in a collection of recently used keys, which `Next`, `TryPick` and `PickPlacement` read to
 * avoid repeats; `Remember` ages and trims such a list between calls. Three kinds of key share
 * that collection: fixed question ids, "gen:"+skill for generated questions, and "skill:"+skill
 * markers that hold back light skills. `Next` searches outward from the requested level and then
 * falls back step by step, while `BuildSet` and `BuildPlacement` call the pickers repeatedly to
 * build whole sequences. Every random choice, including those inside the generators, draws from
 * one shared `Random`.
 */
using System.Runtime.CompilerServices;
using BBTT.Models;
namespace BBTT.Services;
public sealed class QuestionEngine
{
    /// <summary>
    /// The twelve E12 preferred-number mantissas for one decade; `Res` and several generators scale
    /// one of them by a power of ten to get realistic component values.
    /// </summary>
    private static readonly double[] E12 = {1, 1.2, 1.5, 1.8, 2.2, 2.7, 3.3, 3.9, 4.7, 5.6, 6.8, 8.2};
    /// <summary>
    /// Source of the fixed modules; every pool query walks its `Modules` again, so nothing is
    /// cached here.
    /// </summary>
    private readonly ContentRepository _content;
    /// <summary>
    /// Single random source for subject shuffles, weighted picks, choice shuffles and every
    /// generator body.
    /// </summary>
    private readonly Random _r = new();
    /// <summary>
    /// Filled once by `RegisterGenerators` during construction; its order is registration order,
    /// which `Weighted` walks.
    /// </summary>
    private readonly List<Generator> _gens = new();

    /// <summary>
    /// Registers the generators here, so every later selection call sees a non-empty `_gens`.
    /// </summary>
    public QuestionEngine(ContentRepository content)
    {
        _content = content;
        RegisterGenerators();
    }

    /// <summary>
    /// Lazily lists each generator subject once, in the order of first registration.
    /// </summary>
    public IEnumerable<string> GeneratorSubjects => _gens.Select(g => g.Subject).Distinct();

    /// <summary>
    /// Relative weights for `Weighted`; any skill not listed weighs 1. Example: with candidates
    /// ohms-law and rms, the total is 1.35, so ohms-law is picked with probability .35 / 1.35 ≈ 26
    /// %.
    /// </summary>
    private static readonly Dictionary<string, double> SkillWeights = new()
    {
        ["ohms-law"] = .35, ["power"] = .35, ["series"] = .35, ["parallel"] = .35, ["divider"] = .35,
        ["combination"] = .35, ["loading"] = .35, ["color-code"] = .35, ["tolerance"] = .35, ["power-rating"] = .35,
        ["number-systems"] = .15,
    };
    // "light" skills have a bounded number of genuinely different items, so they get a long cooldown
    public static readonly HashSet<string> LightSkills = new() { "number-systems" };
    /// <summary>
    /// Attaches a per-list age table to each recent list passed to `Remember`, keyed by the list
    /// instance itself; the weak table does not keep a list alive, and its entry goes away with the
    /// list.
    /// </summary>
    private static readonly ConditionalWeakTable<List<string>, Dictionary<string, int>> _lightAges = new();
    /// <summary>
    /// The "skill:" prefix keeps skill markers apart from question ids and "gen:" keys, and the
    /// trimming in `Remember` relies on that prefix.
    /// </summary>
    public static string SkillKey(string skill) => "skill:" + skill;
    /// <summary>
    /// A null skill, or one missing from `SkillWeights`, gets the default weight of 1.
    /// </summary>
    private static double SkillWeight(string? skill) => skill != null && SkillWeights.TryGetValue(skill, out var w) ? w : 1;

    /// <summary>
    /// Keeps a rolling history across calls. Each call first ages every tracked light-skill marker
    /// and drops any that reach `lightCooldown`, then appends the new key. It then caps "gen:" keys
    /// at 4 and all non-marker keys at 34, removing the oldest first. With the default 25, a
    /// number-systems marker set on one call survives the next 24 calls and is removed at the start
    /// of the 25th, before that call's question is added.
    /// </summary>
    public static void Remember(List<string> recent, Question q, int lightCooldown = 25)
    {
        // The first call for a given list creates an empty age table for it.
        var ages = _lightAges.GetOrCreateValue(recent);
        // Iterates over a copied key list because entries are removed from the dictionary inside
        // the loop.
        foreach (var k in ages.Keys.ToList())
            if (++ages[k] >= lightCooldown) { ages.Remove(k); recent.Remove(k); }
        // A plain `List` add, so a key that is already present is appended again; the trimming
        // loops below count these copies.
        recent.Add(q.Key);
        // Only light skills get a marker; `ages[sk] = 0` restarts the cooldown even when the
        // marker was already present.
        if (LightSkills.Contains(q.Skill))
        {
            var sk = SkillKey(q.Skill);
            if (!recent.Contains(sk)) recent.Add(sk);
            ages[sk] = 0;
        }
        while (recent.Count(k => k.StartsWith("gen:")) > 4) recent.Remove(recent.First(k => k.StartsWith("gen:")));
        while (recent.Count(k => !k.StartsWith("skill:")) > 34) recent.Remove(recent.First(k => !k.StartsWith("skill:")));
    }

    // ---------- selection ----------
    public Question Next(string subject, int level, ICollection<string> recent, IReadOnlyCollection<string>? skills = null)
    {
        // A light skill is held back while its "skill:" marker is in `recent`, unless the caller
        // named that skill in `skills`. An explicit request therefore overrides the cooldown.
        bool SkillSuppressed(string? skill) =>
            skill != null && LightSkills.Contains(skill)
            && recent.Contains(SkillKey(skill))
            && (skills == null || !skills.Contains(skill));

        // For "mixed", every subject known from modules or generators is tried in a random order,
        // and the first subject that `TryPick` can fill wins.
        if (subject == "mixed")
        {
            var subs = _content.Modules.Select(m => m.Subject).Concat(_gens.Select(g => g.Subject))
                .Distinct().OrderBy(_ => _r.Next()).ToList();
            foreach (var s in subs) { var q = TryPick(s, level, recent, skills); if (q != null) return q; }
        }
        else
        {
            var q = TryPick(subject, level, recent, skills);
            if (q != null) return q;
        }
        // This point is reached only when `TryPick` found nothing within ±4 levels. From here on
        // the fallbacks ignore level and, for generators, the "gen:" recent keys; they keep only
        // the subject and skill filters.
        var any = _gens.Where(g => (subject == "mixed" || g.Subject == subject)
                                  && (skills == null || skills.Contains(g.Skill)))
                       .ToList();
        // All fixed candidates for the subject and skills, regardless of level or recent use; the
        // later fallbacks filter this same list less and less.
        var all = FixedPool(subject, skills).ToList();
        var pool = all
            .Where(x => !SkillSuppressed(x.Def.Skill) && !recent.Contains(x.Def.Id))
            .ToList();
        var nearGens = any.Where(g => !SkillSuppressed(g.Skill)).ToList();
        // When both unseen fixed items and unsuppressed generators exist, it is a coin flip; with
        // no unseen fixed items, a generator always wins.
        if (nearGens.Count > 0 && (pool.Count == 0 || _r.NextDouble() < .5))
            return MakeGenerated(Weighted(nearGens, g => g.Skill), level);
        if (pool.Count > 0)
        {
            var d = pool[_r.Next(pool.Count)];
            return FromDef(d.Def, d.Module);
        }

        // Second fallback: fixed items may repeat recent ones, but suppressed light skills still
        // stay out.
        var fixedAny = all.Where(x => !SkillSuppressed(x.Def.Skill)).ToList();
        if (fixedAny.Count > 0)
        {
            var d = fixedAny[_r.Next(fixedAny.Count)];
            return FromDef(d.Def, d.Module);
        }
        // Third fallback drops suppression too, so a light skill can reappear only here or via an
        // explicit skill request.
        if (all.Count > 0)
        {
            var d = all[_r.Next(all.Count)];
            return FromDef(d.Def, d.Module);
        }

        // Last resort: a matching generator, or any registered generator when none match. `_gens`
        // is filled by the constructor, so this always yields a question.
        var gens = any.Count > 0 ? any : _gens;
        return MakeGenerated(gens[_r.Next(gens.Count)], level);
    }

    /// <summary>Best item at or near <paramref name="level"/>, searching the level ladder outward (±1, ±2, …).
    /// <paramref name="skills"/> limits the choice to those skills; returns null when nothing matches.</summary>
    private Question? TryPick(string subject, int level, ICollection<string> recent, IReadOnlyCollection<string>? skills)
    {
        // Same rule as in `Next`: a light skill on cooldown is skipped unless it was requested
        // explicitly.
        bool SkillSuppressed(string? skill) =>
            skill != null && LightSkills.Contains(skill)
            && recent.Contains(SkillKey(skill))
            && (skills == null || !skills.Contains(skill));

        // Unseen, unsuppressed fixed items at any level; the ladder below narrows them by level.
        var pool = FixedPool(subject, skills)
            .Where(x => !recent.Contains(x.Def.Id) && !SkillSuppressed(x.Def.Skill))
            .ToList();
        // A "troubleshooting" request also takes fault-isolation generators from any subject. A
        // generator is excluded when its "gen:"+skill key is recent, and that key is per skill, so
        // one recent ohms-law question blocks all three ohms-law generators.
        var gens = _gens.Where(g =>
            (g.Subject == subject || (subject == "troubleshooting" && g.Skill == "fault-isolation"))
            && (skills == null || skills.Contains(g.Skill))
            && !recent.Contains("gen:" + g.Skill)
            && !SkillSuppressed(g.Skill)
        ).ToList();
        // Widens the level window one step at a time up to ±4 and returns from the first step that
        // has any candidate.
        for (int spread = 0; spread <= 4; spread++)
        {
            // A fixed item qualifies when its level is within `spread` of the target; at spread 0
            // only exact matches count.
            var fixedAt = pool.Where(x => Math.Abs(x.Def.Level - level) <= spread).ToList();
            // A generator qualifies when its MinLevel–MaxLevel range overlaps level−spread to
            // level+spread. Example: target 5 with ohms-law (1–3) fails at spread 0 and 1, and
            // passes at spread 2 because 5 − 2 = 3 ≤ 3.
            var genAt = gens.Where(g => level + spread >= g.MinLevel && level - spread <= g.MaxLevel).ToList();
            if (fixedAt.Count == 0 && genAt.Count == 0) continue;
            // Probability of a generated question: 0 with no generators, 1 with no fixed items,
            // otherwise .4. This also guarantees that the branch taken has a non-empty list.
            double pG = genAt.Count == 0 ? 0 : (fixedAt.Count == 0 ? 1 : .4);
            if (_r.NextDouble() < pG)
                return MakeGenerated(Weighted(genAt, x => x.Skill), level);
            var d = Weighted(fixedAt, x => x.Def.Skill);
            return FromDef(d.Def, d.Module);
        }
        // Nothing at all within ±4 levels; `Next` then moves on to its fallbacks.
        return null;
    }

    /// <summary>
    /// Roulette-wheel pick by `SkillWeight`; the list must not be empty. Example: weights [.35, 1,
    /// .35] give a total of 1.7; a roll of 1.0 leaves .65 after the first item and −.35 after the
    /// second, so the second item is returned.
    /// </summary>
    private T Weighted<T>(List<T> items, Func<T, string?> skillOf)
    {
        var total = items.Sum(i => SkillWeight(skillOf(i)));
        var roll = _r.NextDouble() * total;
        foreach (var i in items) { roll -= SkillWeight(skillOf(i)); if (roll <= 0) return i; }
        // Catches rounding that can leave the roll slightly above zero after the last subtraction.
        return items[^1];
    }

    /// <summary>
    /// Turns a generator's output into a tagged question. The key "gen:"+skill is shared by every
    /// question of that skill, so recent-tracking works per skill rather than per generated item.
    /// </summary>
    private static Question MakeGenerated(Generator gen, int level)
    {
        // The generator receives the clamped level, and `Num`/`Mc` store it as the question's
        // Level.
        var q = gen.Make(Math.Clamp(level, gen.MinLevel, gen.MaxLevel));
        q.Subject = gen.Subject;
        q.Skill = gen.Skill;
        q.Generated = true;
        q.Key = "gen:" + gen.Skill;
        return q;
    }

    /// <summary>
    /// Builds a fixed-length set whose target levels rise linearly from `minLevel` to `maxLevel`.
    /// It keeps its own recent set for the whole set, with no aging or trimming, so once a light
    /// skill appears that skill is held back for the rest of the set.
    /// </summary>
    public List<Question> BuildSet(string subject, int count, int minLevel, int maxLevel)
    {
        var set = new List<Question>();
        var recent = new HashSet<string>();
        for (int i = 0; i < count; i++)
        {
            // Linear interpolation with `Math.Round`'s default round-half-to-even. Example: count
            // 5 over levels 1–3 gives offsets 0, .5, 1, 1.5, 2, which round to 0, 0, 1, 2, 2, so
            // the levels are 1, 1, 2, 3, 3. A count of 1 uses `minLevel`.
            int level = minLevel + (int)Math.Round((maxLevel - minLevel) * (count == 1 ? 0 : i / (double)(count - 1)));
            var q = Next(subject, level, recent);
            recent.Add(q.Key);
            if (LightSkills.Contains(q.Skill)) recent.Add(SkillKey(q.Skill));
            set.Add(q);
        }
        return set;
    }

    /// <summary>
    /// Builds the placement test, one question per entry of `PlacementLevels`. Every question's key
    /// goes into `used`, and its subject is tallied so that `PickPlacement` can spread questions
    /// across subjects.
    /// </summary>
    public List<Question> BuildPlacement()
    {
        var recent = new HashSet<string>();
        var subjectUse = new Dictionary<string, int>();
        var set = new List<Question>();
        foreach (int lvl in PlacementLevels)
        {
            Question? q = null;
            // Tries the exact level first, then one below, one above and two below; levels under 1
            // are skipped.
            foreach (int l in new[] { lvl, lvl - 1, lvl + 1, lvl - 2 })
            {
                if (l < 1) continue;
                if ((q = PickPlacement(l, recent, subjectUse)) is not null) break;
            }
            // Fallback when no placement-eligible item fits. This `Next` call ignores the
            // placement flag and the excluded skills.
            q ??= Next("mixed", lvl, recent);
            recent.Add(q.Key);
            // The subject tally drives the least-used-subject rule in `PickPlacement`.
            subjectUse[q.Subject] = subjectUse.GetValueOrDefault(q.Subject) + 1;
            set.Add(q);
        }
        return set;
    }

    /// <summary>
    /// Twenty slots: six at level 1, six at level 2, five at level 3 and three at level 4. The
    /// length also sets the cap on generated questions in `PickPlacement`.
    /// </summary>
    public static readonly int[] PlacementLevels = { 1, 1, 1, 1, 1, 1, 2, 2, 2, 2, 2, 2, 3, 3, 3, 3, 3, 4, 4, 4 };
    /// <summary>
    /// Skills that `PickPlacement` will not draw, for fixed or generated questions; the fallback in
    /// `BuildPlacement` does not apply this list.
    /// </summary>
    public static readonly HashSet<string> PlacementExcludedSkills = new()
    {
        "reactance", "filters", "loading", "combination", "capacitance", "op-amps",
        "stored-energy", "time-constant", "ripple", "meter-accuracy", "number-systems", "power-rating",
    };

    private Question? PickPlacement(int level, HashSet<string> used, Dictionary<string, int> subjectUse)
    {
        // Fixed items with no skill count as eligible.
        bool Eligible(string? skill) => skill == null || !PlacementExcludedSkills.Contains(skill);
        // Only fixed items flagged for placement, at exactly this level, unused and of an eligible
        // skill.
        var pool = FixedPool("mixed", null)
            .Where(x => x.Def.Level == level && x.Def.Placement && !used.Contains(x.Def.Id) && Eligible(x.Def.Skill))
            .ToList();
        // Generators whose range covers the level exactly, of an eligible skill and not used yet;
        // since `used` is a set, each generated skill appears at most once.
        var gens = _gens.Where(g => g.MinLevel <= level && level <= g.MaxLevel && Eligible(g.Skill) && !used.Contains("gen:" + g.Skill)).ToList();
        // Stops offering generators once 20 / 4 = 5 "gen:" keys are in `used`, and at level 4 or
        // above.
        if (used.Count(k => k.StartsWith("gen:")) >= PlacementLevels.Length / 4 || level >= 4) gens.Clear();
        var subjects = pool.Select(x => x.Module.Subject).Concat(gens.Select(g => g.Subject)).Distinct().ToList();
        if (subjects.Count == 0) return null;
        // Balances subjects by picking randomly among the least-used ones. Example: usage {dc: 2,
        // ac: 1} with candidates dc, ac and digital gives least = 0, so digital is chosen.
        int least = subjects.Min(s => subjectUse.GetValueOrDefault(s));
        var candidates = subjects.Where(s => subjectUse.GetValueOrDefault(s) == least).ToList();
        var subject = candidates[_r.Next(candidates.Count)];
        var subFixed = pool.Where(x => x.Module.Subject == subject).ToList();
        var subGens = gens.Where(x => x.Subject == subject).ToList();
        // Within the chosen subject, a generated question is used 25 % of the time when fixed
        // items exist, and always when none do.
        if (subGens.Count > 0 && (subFixed.Count == 0 || _r.NextDouble() < .25))
        {
            var g = MakeGenerated(Weighted(subGens, x => x.Skill), level);
            // Stamps the placement level requested here on the generated question.
            g.Level = level;
            return g;
        }
        // Reached only when the subject has fixed items, because the subject came from the union
        // of both lists and `subGens` was empty or lost the roll.
        var d = Weighted(subFixed, x => x.Def.Skill);
        return FromDef(d.Def, d.Module);
    }

    // ---------- fixed question pool ----------
    public int FixedQuestionCount => _content.Modules.Sum(m => m.Questions.Count);
    /// <summary>
    /// Counts generators, not the distinct skills or subjects they cover.
    /// </summary>
    public int GeneratorCount => _gens.Count;

    /// <summary>
    /// Lazily yields `reps` samples for every level of every generator's range. It calls `Make`
    /// directly, so the samples lack the Subject, Skill and Key that `MakeGenerated` sets; the
    /// tuple carries subject and skill instead.
    /// </summary>
    public IEnumerable<(string Subject, string Skill, int Level, Question Sample)> SampleGenerators(int reps)
    {
        foreach (var g in _gens)
            for (int lvl = g.MinLevel; lvl <= g.MaxLevel; lvl++)
                for (int i = 0; i < reps; i++)
                    yield return (g.Subject, g.Skill, lvl, g.Make(lvl));
    }

    /// <summary>
    /// Lazy filter over all modules. "mixed" keeps everything, a subject keeps its own modules, and
    /// "troubleshooting" scans every module but keeps only fault-isolation questions.
    /// </summary>
    private IEnumerable<(QuestionDef Def, TrainingModule Module)> FixedPool(string subject, IReadOnlyCollection<string>? skills)
    {
        foreach (var m in _content.Modules)
        {
            // "troubleshooting" passes this test for every module, so fault-isolation questions
            // filed under any subject are found.
            if (subject != "mixed" && m.Subject != subject && subject != "troubleshooting") continue;
            foreach (var q in m.Questions)
            {
                if (subject == "troubleshooting" && q.Skill != "fault-isolation") continue;
                // When a skill filter is given, questions with no skill are dropped.
                if (skills != null && (q.Skill == null || !skills.Contains(q.Skill))) continue;
                yield return (q, m);
            }
        }
    }

    /// <summary>
    /// Converts a content definition into a playable question. The type string is compared
    /// case-insensitively, and an unrecognized type becomes multiple choice. Skill falls back to
    /// the module's subject, and a missing explanation becomes an empty string.
    /// </summary>
    public Question FromDef(QuestionDef d, TrainingModule m)
    {
        var q = new Question
        {
            Key = d.Id, Subject = m.Subject, Skill = d.Skill ?? m.Subject, Level = d.Level,
            Prompt = d.Prompt, Explanation = d.Explanation ?? "", Hint = d.Hint,
            Formula = d.Formula, Figure = d.Figure,
        };
        switch (d.Type.ToLowerInvariant())
        {
            case "tf":
                q.Type = QuestionType.TrueFalse;
                q.Choices = new() { "True", "False" };
                // Only a JSON `true` answer selects "True" (index 0); false, a string or a missing
                // answer all select "False".
                q.CorrectIndex = d.Answer.ValueKind == System.Text.Json.JsonValueKind.True ? 0 : 1;
                break;
            case "numeric":
                q.Type = QuestionType.Numeric;
                // An explicit `Value` takes precedence, then a numeric JSON answer, and otherwise
                // 0.
                q.NumericAnswer = d.Value ?? (d.Answer.ValueKind == System.Text.Json.JsonValueKind.Number ? d.Answer.GetDouble() : 0);
                q.BaseUnit = d.Unit ?? "";
                q.DisplayUnit = d.DisplayUnit ?? q.BaseUnit;
                // Without an explicit tolerance the definition gets 0.02, the same default that
                // `Num` uses.
                q.Tolerance = d.Tolerance ?? .02;
                break;
            case "sequence":
                q.Type = QuestionType.Sequence;
                q.SequenceCorrect = d.Items ?? new();
                break;
            case "match":
                q.Type = QuestionType.Match;
                // Each pair must have at least two entries; shorter ones are dropped and entries
                // past the second are ignored.
                q.Pairs = (d.Pairs ?? new()).Where(p => p.Count >= 2).Select(p => (p[0], p[1])).ToList();
                break;
            default:
                q.Type = QuestionType.MultipleChoice;
                var choices = d.Choices ?? new();
                // The source's correct choice index; a non-numeric answer defaults to the first
                // choice.
                int sourceCorrect = d.Answer.ValueKind == System.Text.Json.JsonValueKind.Number ? d.Answer.GetInt32() : 0;
                // A random permutation in which `order[k]` is the source index shown at position
                // k.
                var order = Enumerable.Range(0, choices.Count).OrderBy(_ => _r.Next()).ToList();
                // keep meta-choices ("All of the above", "None of the above") last, as written
                if (choices.Any(c => c.StartsWith("All of", StringComparison.OrdinalIgnoreCase) ||
                                     c.StartsWith("None of", StringComparison.OrdinalIgnoreCase)))
                    order = Enumerable.Range(0, choices.Count).ToList();
                // Applies the permutation. Example: order [2, 0, 1] shows choices c2, c0, c1, so
                // source answer 0 lands at CorrectIndex 1.
                q.Choices = order.Select(i => choices[i]).ToList();
                // The position where the source's correct index ended up, or −1 if that index is
                // not present in `order`.
                q.CorrectIndex = order.IndexOf(sourceCorrect);
                break;
        }
        return q;
    }

    // ---------- generator helpers ----------
    private double Res(int minExp = 2, int maxExp = 4) => E12[_r.Next(E12.Length)] * Math.Pow(10, _r.Next(minExp, maxExp + 1));
    /// <summary>
    /// Twelve common supply voltages; `Next(12)` covers every entry.
    /// </summary>
    private int Volts() => new[] { 5, 6, 9, 10, 12, 15, 18, 20, 24, 30, 36, 48 }[_r.Next(12)];
    private static string R(double v) => Eng.Format(v, "Ω", 3);
    private static string V(double v) => Eng.Format(v, "V", 4);
    private static string A(double v) => Eng.Format(v, "A", 4);

    // numeric answers stand on their own in the learner's expected unit, so show that unit and scale
    private static string DisplayFor(double value, string unit)
    {
        var scaled = Eng.Format(value, unit, 4);
        int split = scaled.LastIndexOf(' ');
        return split < 0 ? unit : scaled[(split + 1)..];
    }

    /// <summary>
    /// Builds a numeric question; when `display` is not given, the expected unit comes from the
    /// answer's own scale via `DisplayFor`.
    /// </summary>
    private static Question Num(int level, string prompt, double answer, string unit, string expl,
        string? formula = null, Figure? fig = null, double tol = .02, string? display = null, string? hint = null) => new()
        {
            Type = QuestionType.Numeric, Level = level, Prompt = prompt, NumericAnswer = answer,
            BaseUnit = unit, DisplayUnit = display ?? DisplayFor(answer, unit), Explanation = expl,
            Formula = formula, Figure = fig, Tolerance = tol, Hint = hint
        };

    /// <summary>
    /// Removes distractors equal to the correct answer and duplicates, keeps the first three,
    /// appends the correct answer and shuffles, which gives between one and four choices. `IndexOf`
    /// then finds the single correct entry.
    /// </summary>
    private Question Mc(int level, string prompt, string correct, IEnumerable<string> distractors, string expl, string? formula = null, Figure? fig = null, string? hint = null)
    {
        var ch = distractors.Where(d => d != correct).Distinct().Take(3).Append(correct).OrderBy(_ => _r.Next()).ToList();
        return new Question
        {
            Type = QuestionType.MultipleChoice, Level = level, Prompt = prompt,
            Choices = ch, CorrectIndex = ch.IndexOf(correct), Explanation = expl, Formula = formula, Figure = fig, Hint = hint
        };
    }

    /// <summary>
    /// Adds one generator for a subject and skill over an inclusive level range; `make` receives
    /// the level to build at.
    /// </summary>
    private void Add(string subject, string skill, int min, int max, Func<int, Question> make) =>
        _gens.Add(new Generator(subject, skill, min, max, make));

    /// <summary>
    /// Registers every randomized question template. Several generators may share one skill; they
    /// then also share a single "gen:" key and one weight.
    /// </summary>
    private void RegisterGenerators()
    {
        // ---- DC fundamentals / Ohm's law ----
        Add("dc", "ohms-law", 1, 3, lvl =>
        {
            // The int voltage divided by the double resistance gives a double current. Example: 12
            // V across 1.5 kΩ gives 8 mA.
            int v = Volts(); double rr = Res(); double i = v / rr;
            return Num(lvl, $"A {v} V DC source is connected across a {R(rr)} resistor. How much current flows?", i, "A",
                $"I = V ÷ R = {v} V ÷ {R(rr)} = {A(i)}.", "I = V / R", hint: "Divide voltage by resistance. Watch the k (×1000) prefix.");
        });
        Add("dc", "ohms-law", 1, 3, lvl =>
        {
            // Current is 1 to 49 mA and resistance is 100 Ω to 8.2 kΩ.
            double i = _r.Next(1, 50) * .001; double rr = Res(2, 3); double v = i * rr;
            return Num(lvl, $"{Eng.Format(i, "A")} flows through a {R(rr)} resistor. What is the voltage drop across it?", v, "V",
                $"V = I × R = {A(i)} × {R(rr)} = {V(v)}.", "V = I × R", hint: "Convert mA to A (or kΩ to Ω) before multiplying.");
        });
        Add("dc", "ohms-law", 2, 3, lvl =>
        {
            int v = Volts();
            // The resistance is drawn first and the current derived from it, so the expected
            // answer is always an E12 value.
            double rr = Res(2, 4); double i = v / rr;
            return Num(lvl, $"A load draws {A(i)} from a {v} V supply. What is the load resistance?", rr, "Ω",
                $"R = V ÷ I = {v} V ÷ {A(i)} = {R(rr)}.", "R = V / I");
        });

        // ---- power ----
        Add("dc", "power", 2, 3, lvl =>
        {
            // All three forms share one current of v / rr, so V·I, I²R and V²/R all give the same
            // power p.
            int form = _r.Next(3); int v = Volts(); double rr = Res(1, 3); double i = v / rr;
            double p = v * i;
            return form switch
            {
                0 => Num(lvl, $"A device draws {A(i)} from a {v} V supply. How much power does it consume?", p, "W", $"P = V × I = {v} V × {A(i)} = {Eng.Format(p, "W")}.", "P = V × I"),
                1 => Num(lvl, $"{A(i)} flows through a {R(rr)} resistor. How much power does the resistor dissipate?", p, "W", $"P = I² × R = ({A(i)})² × {R(rr)} = {Eng.Format(p, "W")}.", "P = I² × R"),
                _ => Num(lvl, $"{v} V is applied across a {R(rr)} resistor. How much power does it dissipate?", p, "W", $"P = V² ÷ R = ({v} V)² ÷ {R(rr)} = {Eng.Format(p, "W")}.", "P = V² / R"),
            };
        });

        // ---- series circuits ----
        Add("dc", "series", 2, 3, lvl =>
        {
            // Level 3 asks about three resistors, lower levels about two.
            int n = lvl >= 3 ? 3 : 2;
            int v = Volts();
            var rs = Enumerable.Range(0, n).Select(_ => Res(2, 3)).ToArray();
            double total = rs.Sum();
            // Passes −1 as the test-point index for this total-current figure.
            var fig = SeriesFigure(v, rs, -1);
            return Num(lvl, $"Find the total current in this series circuit ({v} V source, {string.Join(", ", rs.Select((x, k) => $"R{k + 1} = {R(x)}"))}).",
                v / total, "A", $"R_total = {string.Join(" + ", rs.Select(R))} = {R(total)}. I = {v} V ÷ {R(total)} = {A(v / total)}.",
                "I = V / (R1 + R2 + …)", fig);
        });
        Add("dc", "series", 3, 4, lvl =>
        {
            int n = lvl >= 4 ? 4 : 3;
            int v = Volts();
            var rs = Enumerable.Range(0, n).Select(_ => Res(2, 3)).ToArray();
            double total = rs.Sum();
            // Picks a node between two resistors, from 1 to n−1. Example: 12 V across 1 kΩ, 2 kΩ
            // and 3 kΩ at node 1 leaves 5 kΩ below, so 12 × 5/6 = 10 V.
            int node = _r.Next(1, n); // node between R[node-1] and R[node]
            double below = rs.Skip(node).Sum();
            double volts = v * below / total;
            return Num(lvl, $"What is the voltage at TP{node} measured relative to ground?", volts, "V",
                $"R_total = {R(total)}, I = {v} V ÷ {R(total)} = {A(v / total)}. TP{node} sits above {R(below)} of resistance, so V = I × {R(below)} = {V(volts)}.",
                "V_TP = V_S × R_below / R_total", SeriesFigure(v, rs, node), .02, "V",
                "Find the circuit current first, then multiply by the resistance between the test point and ground.");
        });

        // ---- parallel circuits ----
        Add("dc", "parallel", 2, 3, lvl =>
        {
            int n = lvl >= 3 ? 3 : 2;
            int v = Volts();
            var rs = Enumerable.Range(0, n).Select(_ => Res(2, 3)).ToArray();
            // Reciprocal of the sum of reciprocals.
            double req = 1 / rs.Sum(x => 1 / x);
            return Num(lvl, "What is the equivalent resistance of " + string.Join(", ", rs.Select((x, k) => $"R{k + 1} = {R(x)}")) + " connected in parallel?",
                req, "Ω", $"1/R_eq = {string.Join(" + ", rs.Select(x => "1/" + R(x)))} → R_eq = {R(req)}. It is always smaller than the smallest branch.",
                n == 2 ? "R_eq = (R1 × R2) / (R1 + R2)" : "1/R_eq = 1/R1 + 1/R2 + 1/R3", ParallelFigure(v, rs));
        });
        Add("dc", "parallel", 3, 4, lvl =>
        {
            int v = Volts();
            var rs = Enumerable.Range(0, 3).Select(_ => Res(2, 3)).ToArray();
            // Each branch draws v / R on its own, and the branch currents add up to the total.
            double total = rs.Sum(x => v / x);
            return Num(lvl, $"What total current does the {v} V source supply to this parallel circuit?", total, "A",
                $"Each branch sees the full {v} V: {string.Join(" + ", rs.Select(x => A(v / x)))} = {A(total)} (Kirchhoff's current law).",
                "I_T = I1 + I2 + I3", ParallelFigure(v, rs));
        });

        // ---- voltage dividers ----
        Add("dc", "divider", 2, 3, lvl =>
        {
            int v = Volts();
            double r1 = Res(3, 4); double r2 = Res(3, 4);
            // The output is taken across R2, the lower resistor.
            double vo = v * r2 / (r1 + r2);
            return Num(lvl, "Calculate the unloaded output voltage (Vout) of this divider.", vo, "V",
                $"Vout = Vin × R2 / (R1 + R2) = {v} × {R(r2)} / ({R(r1)} + {R(r2)}) = {V(vo)}.",
                "Vout = Vin × R2 / (R1 + R2)", SeriesFigure(v, new[] { r1, r2 }, 1, "Vout"), .02, "V");
        });
        Add("dc", "loading", 4, 5, lvl =>
        {
            int v = Volts();
            double r1 = Res(3, 4), r2 = Res(3, 4), rl = Res(3, 4);
            // The load parallels R2 before the division. Example: 12 V with R1 = R2 = RL = 10 kΩ
            // gives R2 ∥ RL = 5 kΩ, so Vout = 12 × 5/15 = 4 V, against 6 V unloaded.
            double rp = r2 * rl / (r2 + rl);
            double vo = v * rp / (r1 + rp);
            return Num(lvl, $"The divider below (Vin = {v} V, R1 = {R(r1)}, R2 = {R(r2)}) is connected to a {R(rl)} load. What is the actual (loaded) output voltage?",
                vo, "V", $"R2 ∥ RL = {R(rp)}. Vout = {v} × {R(rp)} / ({R(r1)} + {R(rp)}) = {V(vo)} (unloaded it would be {V(v * r2 / (r1 + r2))}).",
                "Vout = Vin × (R2∥RL) / (R1 + R2∥RL)", SeriesFigure(v, new[] { r1, r2 }, 1, "Vout"), .02, "V",
                "The load is in parallel with R2. Combine them first.");
        });

        // ---- combination series-parallel ----
        Add("dc", "combination", 4, 5, lvl =>
        {
            int v = Volts();
            double r1 = Res(2, 3), r2 = Res(2, 3), r3 = Res(2, 3);
            // Product-over-sum of R2 and R3, then R1 in series.
            double pair = r2 * r3 / (r2 + r3);
            double total = r1 + pair;
            double i = v / total;
            return Num(lvl, $"R1 = {R(r1)} is in series with the parallel pair R2 = {R(r2)} and R3 = {R(r3)}, fed from {v} V. What is the total circuit current?",
                i, "A", $"R2 ∥ R3 = {R(pair)}. R_total = {R(r1)} + {R(pair)} = {R(total)}. I = {v} ÷ {R(total)} = {A(i)}.",
                "R_T = R1 + (R2∥R3)");
        });

        // ---- Kirchhoff ----
        Add("dc", "kirchhoff", 3, 4, lvl =>
        {
            int v = Volts();
            // V1 is drawn from 20–50 % of the source and V2 from 10–40 %, each rounded to 2
            // decimals, so V3 stays positive at roughly 10–70 % of the source.
            double v1 = Math.Round(v * (.2 + _r.NextDouble() * .3), 2), v2 = Math.Round(v * (.1 + _r.NextDouble() * .3), 2);
            double v3 = v - v1 - v2;
            return Num(lvl, $"A {v} V source feeds three series resistors. The drops across R1 and R2 measure {V(v1)} and {V(v2)}. What is the drop across R3?",
                v3, "V", $"KVL: the drops around the loop sum to the source. V_R3 = {v} − {v1} − {v2} = {V(v3)}.",
                "ΣV_drops = V_source", null, .02, "V");
        });

        // ---- fault isolation (conceptual) ----
        Add("troubleshooting", "fault-isolation", 3, 5, lvl =>
        {
            int v = Volts();
            // Three resistors of 1 kΩ to 8.2 kΩ.
            var rs = new[] { Res(3, 3), Res(3, 3), Res(3, 3) };
            // The readings each fault would produce, with TP1 between R1 and R2 and TP2 between R2
            // and R3. Example: with R1 shorted, TP1 reads the full source and TP2 reads
            // v·R3/(R2+R3).
            var faults = new List<(string Fault, double Tp1, double Tp2)>
            {
                ("R1 open", 0, 0),
                ("R2 open", v, 0),
                ("R3 open", v, v),
                ("R1 shorted", v, v * rs[2] / (rs[1] + rs[2])),
                ("R2 shorted", v * rs[2] / (rs[0] + rs[2]), v * rs[2] / (rs[0] + rs[2])),
                ("R3 shorted", v * rs[1] / (rs[0] + rs[1]), 0),
            };
            var pick = faults[_r.Next(faults.Count)];
            double total = rs.Sum();
            double healthy1 = v * (rs[1] + rs[2]) / total, healthy2 = v * rs[2] / total;
            // All six fault names are offered as distractors; `Mc` removes the correct one and
            // keeps three, for four choices.
            return Mc(lvl, $"Normally TP1 = {V(healthy1)} and TP2 = {V(healthy2)}. You measure TP1 = {V(pick.Tp1)} and TP2 = {V(pick.Tp2)} (to ground). Which fault is most likely?",
                pick.Fault, faults.Select(f => f.Fault).OrderBy(_ => _r.Next()),
                "An open component drops the full source voltage across itself (no current, so no drop anywhere else). A shorted component drops 0 V and the remaining resistors share the source voltage.",
                null, SeriesFigure(v, rs, 1, null, 2), "Ask: where did the voltage go? An open part has all of it; a shorted part has none.");
        });

        // ---- oscilloscopes ----
        Add("oscilloscopes", "scope-frequency", 2, 4, lvl =>
        {
            double[] bases = { 10e-6, 20e-6, 50e-6, 100e-6, 200e-6, 500e-6, 1e-3, 2e-3, 5e-3 };
            double tbase = bases[_r.Next(bases.Length)];
            double cycles = new[] { 1, 2, 2.5, 4, 5 }[_r.Next(5)];
            // The time for one cycle. Example: at 1 ms/div with 2.5 cycles on screen, 10 × 1 ms /
            // 2.5 = 4 ms, which gives 250 Hz.
            double span = 10 * tbase / cycles; // 10 horizontal divisions
            double f = 1 / span;
            var fig = new Figure { Kind = "scope", Name = _r.Next(2) == 0 ? "sine" : "square", Values = new[] { cycles, 3 },
                Labels = new[] { Eng.Format(tbase, "s") + "/div", "2 V/div" } };
            return Mc(lvl, "The timebase is " + Eng.Format(tbase, "s") + "/div across 10 horizontal divisions. What is the frequency of this waveform?",
                F(f), new[] { F(f * 2), F(f / 2), F(1 / tbase), F(f * 10), F(f / 10) },
                $"{cycles} cycles span 10 divisions, so one cycle = {10 / cycles:0.##} div × {Eng.Format(tbase, "s")} = {Eng.Format(span, "s")}. f = 1 / T = {F(f)}.",
                "f = 1 / T", fig, "Count divisions for one full cycle, multiply by time/div to get the period.");
        });
        Add("oscilloscopes", "scope-amplitude", 2, 4, lvl =>
        {
            double[] divs = { .5, 1, 2, 5, 10 };
            double div = divs[_r.Next(divs.Length)];
            double spanDiv = new[] { 1, 1.5, 2, 2.5, 3, 3.5 }[_r.Next(6)]; // top-to-bottom divisions
            // Peak-to-peak equals 2 × spanDiv × V/div, and the explanation uses that same 2 ×
            // spanDiv division count. Example: spanDiv 1.5 at 2 V/div gives 6 V.
            double p2p = 2 * spanDiv * div;
            var fig = new Figure { Kind = "scope", Name = "sine", Values = new[] { 2, spanDiv }, Labels = new[] { "1 ms/div", Eng.Format(div, "V") + "/div" } };
            return Num(lvl, "Vertical scale is " + Eng.Format(div, "V") + "/div. What is the peak-to-peak voltage of this sine wave?",
                p2p, "V", $"The waveform spans {2 * spanDiv} divisions top to bottom: {2 * spanDiv} × {Eng.Format(div, "V")} = {V(p2p)} p-p.",
                "Vpp = divisions × V/div", fig, .02, "V");
        });

        // ---- AC basics ----
        Add("ac", "rms", 1, 3, lvl =>
        {
            // Peak values run from 2 to 199 V.
            int pk = _r.Next(2, 200);
            switch (_r.Next(3))
            {
                case 0:
                    return Num(lvl, $"A sine wave has a peak voltage of {pk} V. What is its RMS voltage?", pk / Math.Sqrt(2), "V",
                        $"V_RMS = V_peak × 0.707 = {pk} × 0.707 = {V(pk / Math.Sqrt(2))}.", "V_RMS = V_pk / √2", null, .02, "V");
                case 1:
                    return Num(lvl, $"A sine wave measures {pk} V RMS. What is its peak voltage?", pk * Math.Sqrt(2), "V",
                        $"V_peak = V_RMS × 1.414 = {V(pk * Math.Sqrt(2))}.", "V_pk = V_RMS × √2", null, .02, "V");
                default:
                    // The peak-to-peak form states 2 × pk, so the expected RMS matches the peak
                    // form.
                    return Num(lvl, $"A sine wave measures {2 * pk} V peak-to-peak. What is its RMS voltage?", pk / Math.Sqrt(2), "V",
                        $"V_peak = {2 * pk} ÷ 2 = {pk} V. V_RMS = {pk} × 0.707 = {V(pk / Math.Sqrt(2))}.", "V_RMS = (V_pp / 2) / √2", null, .02, "V");
            }
        });
        Add("ac", "frequency", 1, 2, lvl =>
        {
            double[] fs = { 50, 60, 100, 400, 1000, 2500, 10000, 50000 };
            double f = fs[_r.Next(fs.Length)];
            // One of two directions is chosen at random: period to frequency, or frequency to
            // period.
            return _r.Next(2) != 0
                ? Num(lvl, "A waveform has a period of " + Eng.Format(1 / f, "s") + ". What is its frequency?", f, "Hz",
                    "f = 1 / T = " + Eng.Format(f, "Hz") + ".", "f = 1 / T")
                : Num(lvl, "What is the period of a " + Eng.Format(f, "Hz") + " signal?", 1 / f, "s",
                    $"T = 1 / f = 1 / {Eng.Format(f, "Hz")} = {Eng.Format(1 / f, "s")}.", "T = 1 / f");
        });

        // ---- reactance ----
        Add("ac", "reactance", 3, 4, lvl =>
        {
            double f = new[] { 60, 100, 1000, 10000 }[_r.Next(4)];
            if (_r.Next(2) == 0)
            {
                // Capacitance runs from 10 nF to 8.2 µF, and the answer accepts 3 %.
                double cval = E12[_r.Next(E12.Length)] * Math.Pow(10, -_r.Next(6, 9)); // nF realm
                double xc = 1 / (2 * Math.PI * f * cval);
                return Num(lvl, $"What is the capacitive reactance of a {Eng.Format(cval, "F")} capacitor at {Eng.Format(f, "Hz")}?", xc, "Ω",
                    $"Xc = 1 / (2πfC) = 1 / (2π × {f} × {Eng.Format(cval, "F")}) = {R(xc)}.", "Xc = 1 / (2πfC)", null, .03);
            }
            // Inductance runs from 100 µH to 82 mH.
            double lval = E12[_r.Next(E12.Length)] * Math.Pow(10, -_r.Next(2, 5));
            double xl = 2 * Math.PI * f * lval;
            return Num(lvl, $"What is the inductive reactance of a {Eng.Format(lval, "H")} inductor at {Eng.Format(f, "Hz")}?", xl, "Ω",
                $"XL = 2πfL = 2π × {f} × {Eng.Format(lval, "H")} = {R(xl)}.", "XL = 2πfL", null, .03);
        });

        // ---- time constants ----
        Add("ac", "time-constant", 3, 4, lvl =>
        {
            double rr = Res(3, 5);
            // Capacitance runs from 100 nF to 82 µF with a resistance of 1 kΩ to 820 kΩ; the "full
            // charge" variant asks for 5τ.
            double cc = E12[_r.Next(E12.Length)] * Math.Pow(10, -_r.Next(5, 8)); // uF realm
            double tau = rr * cc;
            if (_r.Next(2) != 0)
                return Num(lvl, $"Approximately how long does a capacitor take to fully charge (5τ) through {R(rr)} if C = {Eng.Format(cc, "F")}?", 5 * tau, "s",
                    $"τ = {Eng.Format(tau, "s")}; 5τ = {Eng.Format(5 * tau, "s")} (≈ 99.3 % charged).", "t_full ≈ 5RC");
            return Num(lvl, $"What is the RC time constant of {R(rr)} and {Eng.Format(cc, "F")}?", tau, "s",
                $"τ = R × C = {R(rr)} × {Eng.Format(cc, "F")} = {Eng.Format(tau, "s")}.", "τ = R × C");
        });

        // ---- transformers ----
        Add("ac", "transformer", 2, 3, lvl =>
        {
            int vp = new[] { 120, 240, 208 }[_r.Next(3)];
            double ratio = new[] { 2.0, 4, 5, 8, 10, .5 }[_r.Next(6)];
            double vs = vp / ratio;
            // Ratios below 1 are shown inverted, so .5 reads as "1:2". Example: 240 V at 8:1 gives
            // 30 V.
            string ratioText = ratio >= 1 ? $"{ratio}:1" : $"1:{1 / ratio}";
            return Num(lvl, $"A transformer with a {ratioText} turns ratio (primary:secondary) has {vp} V AC on the primary. What is the secondary voltage?",
                vs, "V", $"Vs = Vp × Ns / Np = {vp} ÷ {ratio} = {V(vs)}. {(ratio >= 1 ? "Step-down" : "Step-up")} transformer.",
                "Vs / Vp = Ns / Np", null, .02, "V");
        });

        // ---- digital logic ----
        Add("digital", "logic-gates", 1, 3, lvl =>
        {
            string[] gates = { "AND", "OR", "NAND", "NOR", "XOR", "XNOR" };
            // At level 1 only AND and OR are drawn.
            string g = gates[_r.Next(lvl <= 1 ? 2 : gates.Length)];
            int a = _r.Next(2), b = _r.Next(2);
            int outv = Gate(g, a, b);
            // The single opposite-value distractor leaves a two-choice question.
            return Mc(lvl, $"What is the output of this {g} gate when A = {a} and B = {b}?",
                outv == 1 ? "1 (HIGH)" : "0 (LOW)", new[] { outv == 1 ? "0 (LOW)" : "1 (HIGH)" },
                $"{g}: {GateRule(g)} With A = {a}, B = {b} the output is {outv}.",
                null, new Figure { Kind = "gate", Name = g, Values = new double[] { a, b } });
        });
        Add("digital", "number-systems", 1, 3, lvl =>
        {
            // Level 1 draws 4 to 15 and higher levels draw 16 to 255. This is the light skill,
            // with the lowest weight and a cooldown.
            int n = _r.Next(lvl <= 1 ? 4 : 16, lvl <= 1 ? 16 : 256);
            switch (_r.Next(3))
            {
                case 0:
                    // Base-10 integer answers: the unit is empty, the tolerance is 0 and the
                    // display unit is empty.
                    return Num(lvl, "Convert binary " + Convert.ToString(n, 2) + " to decimal.", n, "", $"{Convert.ToString(n, 2)}₂ = {n}₁₀ (add the place values of each 1 bit).", null, null, 0, "", null);
                case 1:
                    return Num(lvl, $"Convert hexadecimal 0x{n:X} to decimal.", n, "", $"0x{n:X} = {n / 16} × 16 + {n % 16} = {n}.", null, null, 0, "", null);
                default:
                    // `Mc` keeps the first three distinct wrong values, which are n+1, n+16 and
                    // n−1.
                    return Mc(lvl, $"What is decimal {n} in hexadecimal?", $"0x{n:X}",
                        new[] { $"0x{n + 1:X}", $"0x{n + 16:X}", $"0x{Math.Max(1, n - 1):X}", $"0x{n:D}" }, $"{n} ÷ 16 = {n / 16} remainder {n % 16} → 0x{n:X}.", null);
            }
        });

        // ---- components ----
        Add("components", "color-code", 1, 3, lvl =>
        {
            // The first digit is 1–9, the second 0–9, and the multiplier band runs black through
            // green (×10⁰ to ×10⁵). Example: brown, black, red gives 10 × 100 = 1 kΩ.
            int d1 = _r.Next(1, 10), d2 = _r.Next(0, 10), mCode = _r.Next(0, 6);
            double value = (d1 * 10 + d2) * Math.Pow(10, mCode);
            var names = new[] { "black", "brown", "red", "orange", "yellow", "green", "blue", "violet", "grey", "white" };
            var fig = new Figure { Kind = "colorbands", Labels = new[] { names[d1], names[d2], names[mCode], "gold" } };
            // Distractors shift the decade up and down, swap the digits and change the tolerance.
            // When both digits match, the swapped value equals the correct one and `Mc` drops it.
            return Mc(lvl, $"Read this 4-band resistor: {names[d1]}, {names[d2]}, {names[mCode]}, gold.", R(value) + " ±5%",
                new[] { R(value * 10) + " ±5%", R(value / 10) + " ±5%", R((d2 * 10 + d1) * Math.Pow(10, mCode)) + " ±5%", R(value) + " ±10%" },
                $"Digits {d1} and {d2}, multiplier ×10^{mCode} → {R(value)}. Gold = ±5 %.", null, null,
                "Black 0, brown 1, red 2, orange 3, yellow 4, green 5, blue 6, violet 7, grey 8, white 9.");
        });
        Add("components", "led-resistor", 2, 3, lvl =>
        {
            int vs = new[] { 5, 9, 12, 24 }[_r.Next(4)];
            var (led, vf) = new[] { ("red", 2.0), ("green", 2.2), ("blue", 3.1), ("white", 3.2) }[_r.Next(4)];
            double iF = new[] { 10, 15, 20 }[_r.Next(3)] * .001;
            // Example: 5 V with a red LED at 20 mA gives (5 − 2) / 0.02 = 150 Ω.
            double rr = (vs - vf) / iF;
            return Num(lvl, $"A {led} LED (Vf = {vf} V) should run at {Eng.Format(iF, "A")} from a {vs} V supply. What series resistance is required?", rr, "Ω",
                $"R = (Vs − Vf) / I = ({vs} − {vf}) / {Eng.Format(iF, "A")} = {R(rr)}. Choose the next higher standard value.",
                "R = (Vs − Vf) / I_F", null, .03);
        });
        Add("components", "tolerance", 2, 3, lvl =>
        {
            double nominal = Res(2, 4); int tol = new[] { 1, 2, 5, 10 }[_r.Next(4)];
            bool high = _r.Next(2) == 0;
            // Applies the tolerance upward or downward. The answer's own tolerance of .005 is
            // tighter than the default.
            double limit = nominal * (1 + (high ? tol : -tol) / 100.0);
            return Num(lvl, $"What is the {(high ? "maximum" : "minimum")} acceptable resistance of a {R(nominal)} ±{tol}% resistor?", limit,
                "Ω", $"{R(nominal)} × (1 {(high ? "+" : "−")} {tol / 100.0}) = {R(limit)}.", null, null, .005);
        });
        Add("components", "power-rating", 3, 4, lvl =>
        {
            int v = Volts(); double rr = Res(2, 3);
            double p = v * v / rr;
            var ratings = new double[] { .125, .25, .5, 1, 2, 5, 10, 25 };
            // The `FirstOrDefault` overload returns 50 when no listed rating reaches 2 × p.
            // Example: 48 V across 100 Ω gives 23.04 W, doubled to 46.08 W, so 50 W.
            double pick = ratings.FirstOrDefault(x => x >= 2 * p, 50);
            return Mc(lvl, $"A {R(rr)} resistor has {v} V across it. Using a 2× safety margin, what is the smallest standard power rating to use?",
                W(pick), ratings.Where(x => x != pick).OrderBy(x => Math.Abs(x - pick)).Take(3).Select(W),
                $"P = V²/R = {Eng.Format(p, "W")}. Doubling for margin gives {Eng.Format(2 * p, "W")}, so use {W(pick)}.",
                "P = V² / R");
        });

        // ---- capacitor combos ----
        Add("components", "capacitance", 3, 4, lvl =>
        {
            // Each capacitor ranges from 1 µF to 820 µF.
            double c1 = E12[_r.Next(E12.Length)] * 1e-6 * Math.Pow(10, _r.Next(0, 3));
            double c2 = E12[_r.Next(E12.Length)] * 1e-6 * Math.Pow(10, _r.Next(0, 3));
            bool series = _r.Next(2) == 0;
            double total = series ? c1 * c2 / (c1 + c2) : c1 + c2;
            return Num(lvl, $"What is the total capacitance of {Eng.Format(c1, "F")} and {Eng.Format(c2, "F")} connected in {(series ? "series" : "parallel")}?",
                total, "F", series
                    ? "Series capacitors combine like parallel resistors: (C1 × C2)/(C1 + C2) = " + Eng.Format(total, "F") + "."
                    : "Parallel capacitors simply add: " + Eng.Format(total, "F") + ".",
                series ? "C_T = C1·C2 / (C1 + C2)" : "C_T = C1 + C2");
        });

        // ---- units / prefixes ----
        Add("fundamentals", "prefixes", 1, 2, lvl =>
        {
            // Each entry holds a value in base units, its unit and the target prefixed unit; one
            // entry is drawn per question.
            var pairs = new[]
            {
                (E12[_r.Next(E12.Length)] * 1000 * Math.Pow(10, _r.Next(0, 3)), "Ω", "kΩ"),
                (_r.Next(1, 999) * .001, "A", "mA"),
                (_r.Next(1, 999) * 1e-6, "F", "µF"),
                (_r.Next(1, 999) * 1000.0, "Hz", "kHz"),
                (_r.Next(1, 999) * 1e-3, "s", "ms"),
                (E12[_r.Next(E12.Length)] * 1e6, "Ω", "MΩ"),
                (_r.Next(1, 999) * 1e-9, "F", "nF"),
            };
            var (value, unit, display) = pairs[_r.Next(pairs.Length)];
            string prompt = Eng.Sig(value, 6) + " " + unit;
            // The display unit is set explicitly and the tolerance is .001.
            return Num(lvl, $"Express {prompt} in {display}.", value, unit, $"{prompt} = {Eng.FormatIn(value, display, unit, 6)}.", null, null, .001, display,
                "k = 10³, M = 10⁶, m = 10⁻³, µ = 10⁻⁶, n = 10⁻⁹, p = 10⁻¹².");
        });

        // ---- energy ----
        Add("fundamentals", "energy", 2, 3, lvl =>
        {
            int p = new[] { 5, 10, 25, 60, 100, 250, 1500 }[_r.Next(7)];
            int h = _r.Next(1, 24);
            // Energy is an integer watt-hour product; the explanation also shows it in kWh.
            return Num(lvl, $"A {p} W device runs for {h} hours. How much energy does it use, in watt-hours?", p * h, "Wh",
                $"E = P × t = {p} W × {h} h = {p * h} Wh ({p * h / 1000.0:0.###} kWh).", "E = P × t", null, .02, "Wh");
        });

        // ---- safety ----
        Add("safety", "stored-energy", 3, 4, lvl =>
        {
            double cval = new[] { .0001, .00047, .001, .0022, .000032 }[_r.Next(5)];
            int v = new[] { 50, 170, 340, 400, 2000 }[_r.Next(5)];
            // Example: 1 mF charged to 400 V gives 0.5 × 0.001 × 160000 = 80 J.
            double e = .5 * cval * v * v;
            return Num(lvl, $"How much energy is stored in a {Eng.Format(cval, "F")} capacitor charged to {v} V?", e, "J",
                $"E = ½CV² = 0.5 × {Eng.Format(cval, "F")} × {v}² = {Eng.Format(e, "J")}. Always discharge and verify 0 V before handling.",
                "E = ½ C V²", null, .02, "J");
        });

        // ---- meters ----
        Add("multimeters", "meter-accuracy", 3, 5, lvl =>
        {
            // Readings run from 1.00 to 39.99 V, in 0.01 V steps within the 40 V range.
            double reading = Math.Round(_r.Next(100, 4000) / 100.0, 2);
            double pct = new[] { .05, .1, .5, 1 }[_r.Next(4)];
            int counts = _r.Next(1, 6);
            // Example: 12.00 V at 0.5 % plus 3 counts gives 0.06 + 0.03 = 0.09 V.
            double uncert = reading * pct / 100 + counts * .01;
            return Num(lvl, $"A DMM on its 40 V range (0.01 V resolution) reads {reading:0.00} V. Its spec is ±({pct}% of reading + {counts} counts). What is the uncertainty (±)?",
                uncert, "V", $"{pct}% × {reading} = {reading * pct / 100:0.####} V, plus {counts} counts × 0.01 V = {counts * .01:0.00} V → ±{uncert:0.###} V.",
                "± (% × reading + counts × resolution)", null, .03, "V");
        });

        // ---- op-amps ----
        Add("analog", "op-amps", 2, 4, lvl =>
        {
            double rin = Res(3, 3), rf = Res(3, 5);
            // Input is 0.05–0.50 V. The inverting case has negative gain, so the expected Vout is
            // negative.
            double vin = Math.Round(.05 + _r.NextDouble() * .45, 2);
            bool inv = _r.Next(2) == 0;
            double gain = inv ? -rf / rin : 1 + rf / rin;
            return Num(lvl, $"An {(inv ? "inverting" : "non-inverting")} op-amp has Rin = {R(rin)} and Rf = {R(rf)}. With {vin} V in, what is Vout (ignore saturation)?",
                gain * vin, "V", $"Gain = {(inv ? "−Rf/Rin" : "1 + Rf/Rin")} = {gain:0.###}. Vout = {gain:0.###} × {vin} = {V(gain * vin)}.",
                inv ? "Av = −Rf / Rin" : "Av = 1 + Rf / Rin", null, .02, "V");
        });

        // ---- filters ----
        Add("analog", "filters", 3, 4, lvl =>
        {
            double rr = Res(3, 4);
            // Capacitance runs from 1 nF to 820 nF with a resistance of 1 kΩ to 82 kΩ; the answer
            // accepts 3 %.
            double cc = E12[_r.Next(E12.Length)] * Math.Pow(10, -_r.Next(7, 10));
            double fc = 1 / (2 * Math.PI * rr * cc);
            return Num(lvl, $"What is the −3 dB cutoff frequency of an RC filter with R = {R(rr)} and C = {Eng.Format(cc, "F")}?", fc,
                "Hz", $"fc = 1 / (2πRC) = {Eng.Format(fc, "Hz")}.", "fc = 1 / (2πRC)", null, .03);
        });

        // ---- ripple ----
        Add("power-supplies", "ripple", 3, 4, lvl =>
        {
            double iLoad = new[] { .1, .25, .5, 1.0, 2.0 }[_r.Next(5)];
            double cf = new[] { .001, .0022, .0047, .00047 }[_r.Next(4)];
            // The 120 Hz ripple frequency comes from full-wave rectification of 60 Hz. Example: 1
            // A with 4.7 mF gives 1 / 0.564 ≈ 1.77 V.
            double vr = iLoad / (120 * cf);
            return Num(lvl, $"A full-wave rectifier on 60 Hz mains feeds a {Eng.Format(cf, "F")} filter capacitor and a {iLoad} A load. Estimate the peak-to-peak ripple.",
                vr, "V", $"Vr ≈ I / (f_ripple × C) = {iLoad} / (120 × {Eng.Format(cf, "F")}) = {V(vr)}. Full-wave ripple frequency is 2 × 60 = 120 Hz.",
                "Vr ≈ I / (f × C)", null, .03, "V", "Full-wave rectification doubles the ripple frequency.");
        });

        // ---- batteries ----
        Add("batteries", "battery-runtime", 1, 3, lvl =>
        {
            int mah = new[] { 1000, 2000, 2500, 3000, 5000, 7000 }[_r.Next(6)];
            int load = new[] { 50, 100, 200, 250, 500 }[_r.Next(5)]; // mA
            // Example: 2000 mAh × 0.8 / 200 mA = 8 h.
            double hours = mah * 0.8 / load; // 80% usable
            return Num(lvl, $"A {mah} mAh battery powers a {load} mA load. Allowing 80% usable capacity, how many hours will it run?", hours, "h",
                $"t = (capacity × 0.8) / load = ({mah} × 0.8) / {load} = {hours:0.##} h.", "t = C_usable / I", null, .03, "h");
        });
    }

    /// <summary>
    /// Computes the gate on single-bit integers (0 or 1); an unknown gate name gives 0.
    /// </summary>
    private static int Gate(string g, int a, int b) => g switch
    {
        "AND" => a & b,
        "OR" => a | b,
        "NAND" => 1 - (a & b),
        "NOR" => 1 - (a | b),
        "XOR" => a ^ b,
        "XNOR" => 1 - (a ^ b),
        _ => 0,
    };
    /// <summary>
    /// Explanation text for each gate; the result is inserted after the gate name in the
    /// generator's explanation.
    /// </summary>
    private static string GateRule(string g) => g switch
    {
        "AND" => "output is 1 only when all inputs are 1.",
        "OR" => "output is 1 when any input is 1.",
        "NAND" => "inverted AND: output is 0 only when all inputs are 1.",
        "NOR" => "inverted OR: output is 1 only when all inputs are 0.",
        "XOR" => "output is 1 when the inputs differ.",
        "XNOR" => "output is 1 when the inputs are the same.",
        _ => "",
    };

    /// <summary>
    /// Values holds the source voltage followed by each resistor. TP labels TP1 to TP(n−1) are
    /// produced only when `tpCount` is greater than 1.
    /// </summary>
    public static Figure SeriesFigure(double vs, double[] rs, int tp, string? tpLabel = null, int tpCount = 1) => new()
    {
        Kind = "series",
        Values = new[] { vs }.Concat(rs).ToArray(),
        Index = tp, Text = tpLabel,
        Labels = tpCount > 1 ? Enumerable.Range(1, rs.Length - 1).Select(i => $"TP{i}").ToArray() : Array.Empty<string>(),
    };
    /// <summary>
    /// Same value layout as `SeriesFigure`, with no test-point data.
    /// </summary>
    public static Figure ParallelFigure(double vs, double[] rs) => new()
    {
        Kind = "parallel",
        Values = new[] { vs }.Concat(rs).ToArray(),
    };

    // ---------- skill metadata ----------
    public sealed record SkillInfo(string Name, string LessonId);
    /// <summary>
    /// Maps a skill id to a readable name and a lesson id; every generator skill registered above
    /// has an entry.
    /// </summary>
    public static readonly Dictionary<string, SkillInfo> Skills = new()
    {
        ["ohms-law"] = new("Ohm's Law", "m03-ohms-watts"),
        ["power"] = new("Watt's Law / power", "m03-ohms-watts"),
        ["series"] = new("Series circuits", "m03-series"),
        ["parallel"] = new("Parallel resistance", "m03-parallel"),
        ["combination"] = new("Series-parallel circuits", "m03-combination"),
        ["divider"] = new("Voltage dividers", "m03-dividers"),
        ["loading"] = new("Loading effects", "m03-thevenin-loading"),
        ["kirchhoff"] = new("Kirchhoff's laws", "m03-kirchhoff"),
        ["fault-isolation"] = new("Fault isolation", "m12-signal-tracing"),
        ["scope-frequency"] = new("Waveform frequency on a scope", "m07-measurements"),
        ["scope-amplitude"] = new("Waveform amplitude on a scope", "m07-measurements"),
        ["rms"] = new("Peak / RMS conversion", "m04-amplitude-rms"),
        ["frequency"] = new("Frequency and period", "m04-ac-basics"),
        ["reactance"] = new("Reactance", "m04-reactance-impedance"),
        ["time-constant"] = new("RC time constants", "m04-rc-rl-rlc"),
        ["transformer"] = new("Transformer ratios", "m04-transformers-power"),
        ["logic-gates"] = new("Logic gates", "m10-logic-gates"),
        ["number-systems"] = new("Binary and hexadecimal", "m10-number-systems"),
        ["color-code"] = new("Resistor color code", "m05-resistors"),
        ["led-resistor"] = new("LED current limiting", "m05-diodes"),
        ["tolerance"] = new("Component tolerance", "m05-resistors"),
        ["power-rating"] = new("Resistor power ratings", "m05-resistors"),
        ["capacitance"] = new("Series/parallel capacitance", "m05-capacitors"),
        ["prefixes"] = new("Unit prefixes", "m01-units-prefixes"),
        ["energy"] = new("Energy and watt-hours", "m01-power-energy"),
        ["meter-accuracy"] = new("Meter accuracy", "m06-accuracy-specs"),
        ["stored-energy"] = new("Stored energy", "m02-stored-energy-esd"),
        ["op-amps"] = new("Op-amp gain", "m09-opamps"),
        ["filters"] = new("Filter cutoff frequency", "m09-filters"),
        ["battery-runtime"] = new("Battery runtime", "m15-capacity-resistance"),
        ["ripple"] = new("Ripple and filtering", "m08-linear-supply"),
    };

    /// <summary>
    /// Formats a frequency; the scope generator uses it for the correct answer and every
    /// distractor.
    /// </summary>
    private static string F(double x) => Eng.Format(x, "Hz", 3);
    /// <summary>
    /// Ratings below 1 W keep their default decimal text, such as "0.125 W"; larger ones are shown
    /// with no decimals.
    /// </summary>
    private static string W(double x) => x < 1 ? $"{x} W" : $"{x:0} W";

    /// <summary>
    /// `Make` receives a level within MinLevel–MaxLevel, either clamped by `MakeGenerated` or
    /// iterated by `SampleGenerators`.
    /// </summary>
    private sealed record Generator(string Subject, string Skill, int MinLevel, int MaxLevel, Func<int, Question> Make);
}
