/*
 * Pairs a content and product with a list of exam attempts. Both the wrapper and its list start
 * non-null, so callers can iterate without null checks.
 */
namespace ObroZa.Shared.Dtos.RioExam;

public class ActiveExamDetailsDto
{
    public RioContentDto? ActiveContent { get; set; }
    public RioProductDto? ActiveProduct { get; set; }
    public ExamAttemptListDto examAttemptList { get; set; } = new();
}

public class ExamAttemptListDto
{
    public List<ExamAttemptDto> ExamAttempts { get; set; } = [];
}

public class ExamAttemptDto
{
    public int Id { get; set; }
    public int EStatus { get; set; }
}
