namespace IBM.Data.Prireria
{
	/// <summary>
	/// A class whose variables the tracer dumps when an instance is a traced argument.
	/// </summary>
	internal interface IInternalTrace
	{
		void TraceMe();
	}
}
