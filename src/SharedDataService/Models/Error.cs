/*
 * Data shape for reporting an error's messages and stack trace.
 */
namespace Peltara.Client.SharedDataService.Models
{
    public class Error
    {
        public string DetailedMessage { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }
    }
}
