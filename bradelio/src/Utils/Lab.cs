namespace bradelio.Utils
{
    /// <summary>
    /// CIE L*a*b* 值
    /// </summary>
    public class Lab
    {
        public float L { get; set; }
        public float A { get; set; }
        public float B { get; set; }
    }
}
