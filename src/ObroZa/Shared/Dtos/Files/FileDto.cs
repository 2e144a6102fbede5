/*
 * Holds the path of a file the file picker returned.
 */
namespace ObroZa.Shared.Dtos.Files;

public class FileDto
{
    public string? FilePath { get; set; }
}
