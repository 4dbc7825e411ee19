/*
 * Mutable property bag for one over-time status; DotDatabase fills instances through object
 * initializers.
 */
namespace RentaRia.Data
{
    public class DotDefinition
    {
        public string StatusIdHex { get; set; } = "";
        public string Name { get; set; } = "";
        public int Potency { get; set; }
        public bool IsHot { get; set; }
        public bool IsGroundEffect { get; set; }
        public bool DetonatesOnExpiry { get; set; }
    }
}
