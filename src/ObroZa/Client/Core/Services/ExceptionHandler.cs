/*
 * Logs any exception handed to it at error level, with the exception attached and its text as the
 * Message property.
 */
using Microsoft.Extensions.Logging;
using ObroZa.Client.Core.Services.Contracts;

namespace ObroZa.Client.Core.Services;

public class ExceptionHandler(ILogger<ExceptionHandler> logger) : IExceptionHandler
{
    public void Handle(Exception exception) => logger.LogError(exception, "{Message}", exception.Message);
}
