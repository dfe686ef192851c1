namespace PriraRen.Parser
{
	/// <summary>
	/// Integer widths a legacy parameter's type attribute may name, for example type="Uint16" or
	/// type="Int32". The values equal the integer members of RenviRio.Protocol.ParameterType
	/// (Uint8 is Unsigned8Bit, Int64 is Signed64Bit), and no name is shared with ParameterType, so
	/// the parser's ParameterType-first lookup never takes these.
	/// </summary>
	public enum NumericParameterType
	{
		Uint8 = 0,
		Uint16 = 1,
		Uint32 = 2,
		Uint64 = 3,
		Int8 = 4,
		Int16 = 5,
		Int32 = 6,
		Int64 = 7,
	}
}
