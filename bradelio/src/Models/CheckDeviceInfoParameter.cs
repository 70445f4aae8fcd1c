/*
 * Request shape carrying a serial number, and a response shape with message, date and code text.
 */
namespace bradelio.Models
{
    public class CheckDeviceInfoParameter
    {
        public string? SerialNumber { get; set; }
    }

    public class CheckDeviceInfoResult
    {
        public string? Msg { get; set; }
        public string? Date { get; set; }
        public string? Code { get; set; }
    }
}
