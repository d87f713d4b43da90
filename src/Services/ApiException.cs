/*
 * Exception type that carries an integer status code alongside its message.
 */
namespace DradeTo.App.Services;

public class ApiException : System.Exception
{
    public int StatusCode { get; }
    public ApiException(int statusCode, string message) : base(message) => StatusCode = statusCode;
}
