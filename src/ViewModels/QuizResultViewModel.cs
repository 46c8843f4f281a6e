/*
 * Holds the outcome of a finished quiz for the results page. The constructor copies the score,
 * pass flag, optional certificate name, extra text and review items from the caller and derives
 * the heading and percentage from the quiz. Its commands start a fresh quiz with the same mode and
 * subject, or navigate to the test or training pages.
 */
using System.Windows.Input;
using BBTT.Infrastructure;
using BBTT.Services;
using static BBTT.Services.Core;

namespace BBTT.ViewModels;

public sealed class QuizResultViewModel : ObservableObject, IPage
{
    public string Title => "Results";
    public QuizResultViewModel(QuizViewModel quiz, int score, int total, bool passed, string? certificate, string extra, List<ReviewItem> review)
    {
        Heading = quiz.ModeName + " – " + Content.SubjectTitle(quiz.Subject);
        Score = score; Total = total;
        // A zero total gives 0 instead of dividing by zero; 17 of 20 gives 85.
        Percent = total == 0 ? 0 : 100.0 * score / total;
        // Pass or fail is shown only for formal quizzes and Challenge mode.
        ShowPass = quiz.IsFormal || quiz.Mode == ExamMode.Challenge;
        Passed = passed;
        Certificate = certificate;
        Extra = extra;
        Review = review;
        // The retry passes only mode and subject, so any other settings of the finished quiz are
        // not carried over.
        RetryCommand = new RelayCommand(() => MainViewModel.Current.Show(new QuizViewModel(quiz.Mode, quiz.Subject), "test"));
        BackCommand = new RelayCommand(() => MainViewModel.Current.Go("test"));
        TrainingCommand = new RelayCommand(() => MainViewModel.Current.Go("training"));
    }
    public string Heading { get; }
    public int Score { get; }
    public int Total { get; }
    public double Percent { get; }
    public string ScoreText => $"{Score} / {Total}   ({Percent:0}%)";
    public bool ShowPass { get; }
    public bool Passed { get; }
    /// <summary>
    /// Passed comes from the caller, not from Percent, so this fixed text does not check the
    /// threshold itself.
    /// </summary>
    public string PassText => Passed ? "✓ Passed (80% required)" : "✗ Not yet passed (80% required)";
    public string? Certificate { get; }
    public bool HasCertificate => Certificate is not null;
    /// <summary>
    /// Read only when HasCertificate is true; otherwise the name part would be empty.
    /// </summary>
    public string CertificateText => "🏅 Certificate earned: " + Certificate + ". View or print it in My Training.";
    public string Extra { get; }
    public bool HasExtra => Extra.Length > 0;
    public List<ReviewItem> Review { get; }
    public ICommand RetryCommand { get; }
    public ICommand BackCommand { get; }
    public ICommand TrainingCommand { get; }
}
