namespace ExceedUDP
{
	public delegate void ExceedErrorHandler  (ETEventArgs ETA);

	public delegate void ActionDisplayHandler (string msg);
	public delegate void OutputDataClassHandler(OutputDataClass data);
}
