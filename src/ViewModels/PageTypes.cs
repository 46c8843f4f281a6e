/*
 * Declares the titled-page contract and the exam-mode and repair-case stage enumerations.
 */
namespace BBTT.ViewModels;

public interface IPage { string Title { get; } }

public enum ExamMode { Practice, Study, Challenge, Timed, Competency, Placement, Final, Targeted }

public enum CaseStage { Safety, Investigate, Repair, Verify, Done }
