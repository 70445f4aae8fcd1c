/*
 * Plain data holder with two optional text properties, type and name.
 */
namespace bradelio.Models
{

    public class BrandItem
    {
        public string? Type { get; set; }
        public string? Name { get; set; }
    }

}
