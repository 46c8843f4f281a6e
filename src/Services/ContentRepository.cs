using System.IO;
using System.Text.Json;
using BBTT.Models;

namespace BBTT.Services;

/// <summary>
/// The training content: every *.json file of the shipped Content folder, then of the content
/// packs folder. Each file holds any of "modules" (with their lessons and questions),
/// "reference" and "cases".
/// </summary>
public sealed class ContentRepository
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public List<TrainingModule> Modules { get; }
    public List<ReferenceEntry> Reference { get; } = new();
    public List<TroubleshootingCase> Cases { get; } = new();
    public IEnumerable<Lesson> AllLessons => Modules.SelectMany(m => m.Lessons);

    public ContentRepository(string contentDir, string? packsDir = null)
    {
        var modules = new List<TrainingModule>();
        foreach (var dir in new[] { contentDir, packsDir })
        {
            if (dir is null || !Directory.Exists(dir)) continue;
            foreach (var file in Directory.EnumerateFiles(dir, "*.json", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
            {
                var part = JsonSerializer.Deserialize<ContentFile>(File.ReadAllText(file), Options)
                           ?? throw new InvalidDataException("Empty content file: " + file);
                modules.AddRange(part.Modules);
                Reference.AddRange(part.Reference);
                Cases.AddRange(part.Cases);
            }
        }
        foreach (var m in modules)
            foreach (var l in m.Lessons) l.ModuleId = m.Id;
        Modules = modules.OrderBy(m => m.Number).ToList();
    }

    public TrainingModule? ModuleById(string id) => Modules.FirstOrDefault(m => m.Id == id);
    public TrainingModule? ModuleBySubject(string subject) => Modules.FirstOrDefault(m => m.Subject == subject);
    public Lesson? LessonById(string id) => AllLessons.FirstOrDefault(l => l.Id == id);

    public string SubjectTitle(string subject) => subject switch
    {
        "mixed" => "All subjects",
        "troubleshooting" => "Troubleshooting",
        _ => ModuleBySubject(subject)?.Title ?? subject,
    };

    private sealed class ContentFile
    {
        public List<TrainingModule> Modules { get; set; } = new();
        public List<ReferenceEntry> Reference { get; set; } = new();
        public List<TroubleshootingCase> Cases { get; set; } = new();
    }
}
