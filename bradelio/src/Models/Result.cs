/*
 * Generic response envelope with a numeric status code, a message and a typed payload.
 */
namespace bradelio.Models
{
    public class Result<T>
    {
        public int Code { get; set; }
        public string? Message { get; set; }
        public T? data { get; set; }
    }
}
