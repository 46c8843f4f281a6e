/*
 * Before any test runs, a module initializer points BBTT_DATA_DIR at a new temporary folder. Test
 * parallelization is turned off, so tests use the shared Core database one at a time.
 */
using System.Runtime.CompilerServices;
using BBTT.Models;
using BBTT.Services;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BBTT.Tests;

internal static class Setup
{
    /// <summary>Every run keeps its records in a fresh temporary folder.</summary>
    [ModuleInitializer]
    internal static void FreshDataFolder() =>
        Environment.SetEnvironmentVariable("BBTT_DATA_DIR", Path.Combine(Path.GetTempPath(), "bbtt-tests-" + Guid.NewGuid().ToString("N")));

    internal static long NewStudent() => Core.Db.CreateStudent("Test " + Guid.NewGuid().ToString("N")[..6]).Id;

    /// <summary>
    /// Records one Practice attempt for each result, in order, all under the key "q" at the given
    /// level.
    /// </summary>
    internal static void Attempts(long sid, string subject, string skill, int level, params bool[] results)
    {
        foreach (var ok in results)
            Core.Db.RecordAttempt(sid, new AttemptRecord { QuestionKey = "q", Subject = subject, Skill = skill, Level = level, Correct = ok, Mode = "Practice" });
    }
}
