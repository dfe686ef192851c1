/*
 * Mutable value type tying a column index to an optional parameter ID and its display details.
 */
namespace RenviRio.Datalogs
{
    public struct ParameterMap
    {
        public int column { get; set; }
        public uint? paramID { get; set; }
        public string name { get; set; }
        public string units { get; set; }
        public decimal scale { get; set; }
    }
}
