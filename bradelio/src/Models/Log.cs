/*
 * One log entry held as three strings: time, text and colour.
 */
namespace bradelio.Models
{
    public class Log
    {
        public string? Time { get; set; }
        public string? Text { get; set; }
        public string? Color { get; set; }
    }
}
