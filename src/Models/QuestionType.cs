/*
 * Lists the five question formats a quiz item can use.
 */
namespace BBTT.Models;

public enum QuestionType { MultipleChoice, TrueFalse, Numeric, Sequence, Match }
