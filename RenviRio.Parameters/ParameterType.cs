/*
 * Categories of parameter data, from primitives and strings to structured bytes.
 */
namespace RenviRio.Parameters
{
    public enum ParameterType
    {
        Primitive,
        PrimitiveDouble,
        String,
        ProtoBuf,
        UserDefinedByteArray
    }
}
