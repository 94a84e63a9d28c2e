using System;

namespace BrinoRo
{
	public delegate void EventCallback();

	public delegate void ErrorCallback(Exception error);

	public delegate void DataCallback<T>(T data);

	/// <summary>
	/// Ends a request: data on success, error on failure.
	/// </summary>
	internal delegate void ResponseCallback(object data, Exception error);
}
