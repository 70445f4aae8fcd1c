/*
 * Request shape sending a serial number, MAC address and status text, and a matching response that
 * carries message and code text.
 */
namespace bradelio.Models
{
    public class SetDeviceStatusParameter
    {
        public string? SerialNumber { get; set; }
        public string? MacAddress { get; set; }
        public string? Status { get; set; }
    }

    public class SetDeviceStatusResult
    {
        public string? Msg { get; set; }
        public string? Code { get; set; }
    }
}
