using System;

namespace RenviRio.Datalogs
{
    /// <summary>
    /// Marks a property of a Deserialize&lt;T&gt; target as the column of the parameter whose id
    /// (as text) is ParamID, when the property name is not that id.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class DataLogAttribute : Attribute
    {
        public string ParamID { get; set; }
    }
}
